using System;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;
using Xunit;
namespace EVNERIA.Tests.Figures
{
    public class ZzDebug
    {
        [Fact]
        public void Dbg()
        {
            Console.Error.WriteLine("DBG cv");
            using (var m = new OpenCvSharp.Mat(5, 5, OpenCvSharp.MatType.CV_8UC3)) { }
            Console.Error.WriteLine("DBG form");
            using (new Answerer())
            using (var d = new EVNERIA.UI.InsetFigureOptionsForm())
                d.ShowDialog();
            Console.Error.WriteLine("DBG done");
        }
    }
}
