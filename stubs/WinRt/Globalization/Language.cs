// Stand-in for Windows.Globalization.Language: a language named by its BCP-47 tag.
namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag)
        {
            LanguageTag = languageTag;
        }

        public string LanguageTag { get; }
    }
}
