// Stand-in for Windows.Media.Ocr.OcrEngine: recognises text with Tesseract, using the tessdata folder next to the add-in.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Tesseract;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        private readonly string _tessDataDirectory;
        private readonly string _tessLanguage;

        private OcrEngine(string tessDataDirectory, string tessLanguage)
        {
            _tessDataDirectory = tessDataDirectory;
            _tessLanguage = tessLanguage;
        }

        /// <summary>Null when the language is unknown or its traineddata file is not in tessdata.</summary>
        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            string code;
            try
            {
                code = new CultureInfo(language.LanguageTag).ThreeLetterISOLanguageName;
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
            string tessData = Path.Combine(Path.GetDirectoryName(typeof(OcrEngine).Assembly.Location), "tessdata");
            return File.Exists(Path.Combine(tessData, code + ".traineddata")) ? new OcrEngine(tessData, code) : null;
        }

        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            // Only the current UI culture is tried, while the WinRT method goes through the
            // languages of the user profile.
            return TryCreateFromLanguage(new Language(CultureInfo.CurrentUICulture.Name));
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return new TaskAsyncOperation<OcrResult>(Task.Run(() => Recognize(bitmap)));
        }

        private OcrResult Recognize(SoftwareBitmap bitmap)
        {
            var lines = new List<OcrLine>();
            List<OcrWord> words = null;
            using (var engine = new TesseractEngine(_tessDataDirectory, _tessLanguage, EngineMode.Default))
            using (Page page = engine.Process(bitmap.Pix))
            using (ResultIterator iterator = page.GetIterator())
            {
                iterator.Begin();
                do
                {
                    if (words == null || iterator.IsAtBeginningOf(PageIteratorLevel.TextLine))
                    {
                        words = new List<OcrWord>();
                        lines.Add(new OcrLine(words));
                    }
                    string text = iterator.GetText(PageIteratorLevel.Word)?.Trim();
                    if (string.IsNullOrEmpty(text) || !iterator.TryGetBoundingBox(PageIteratorLevel.Word, out Tesseract.Rect box))
                        continue;
                    words.Add(new OcrWord(text, new Windows.Foundation.Rect(box.X1, box.Y1, box.Width, box.Height)));
                } while (iterator.Next(PageIteratorLevel.Word));
            }
            lines.RemoveAll(line => line.Words.Count == 0);
            return new OcrResult(lines);
        }
    }
}
