// Stand-in of PowerPoint's object model (type PpSaveAsFileType).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpSaveAsFileType
    {
        ppSaveAsPresentation = 1,
        ppSaveAsDefault = 11,
        ppSaveAsPNG = 18,
        ppSaveAsOpenXMLPresentation = 24,
        ppSaveAsPDF = 32,
    }
}
