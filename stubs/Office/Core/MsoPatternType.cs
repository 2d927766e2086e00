// Stand-in of PowerPoint's object model (type MsoPatternType).
namespace Microsoft.Office.Core
{
    /// <summary>
    /// Office defines many more patterns than these seven percentage ones.
    /// </summary>
    public enum MsoPatternType
    {
        msoPatternMixed = -2,
        msoPattern10Percent = 2,
        msoPattern20Percent = 3,
        msoPattern25Percent = 4,
        msoPattern30Percent = 5,
        msoPattern40Percent = 6,
        msoPattern50Percent = 7,
        msoPattern5Percent = 1,
    }
}
