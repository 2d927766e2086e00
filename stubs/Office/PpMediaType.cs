// Stand-in of PowerPoint's object model (type PpMediaType).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpMediaType
    {
        ppMediaTypeMixed = -2,
        ppMediaTypeOther = 1,
        ppMediaTypeSound = 2,
        ppMediaTypeMovie = 3,
    }
}
