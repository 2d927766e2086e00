using System.Windows.Forms;

namespace EVNERIA.Services.Shape3D
{
    internal sealed class MaterialLibraryForm : Form
    {
        internal MaterialLibraryForm(Microsoft.Office.Interop.PowerPoint.Application app) { }
        internal void BindApplication(Microsoft.Office.Interop.PowerPoint.Application app) { }
        internal void RefreshLibrary() { }
    }
}
