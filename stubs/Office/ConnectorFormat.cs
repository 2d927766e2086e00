// Stand-in of PowerPoint's object model (type ConnectorFormat).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class ConnectorFormat : ComObject
    {
        Shape Line => (Shape)Owner;

        public dynamic Parent => Owner;
        public MsoConnectorType Type { get => Get(MsoConnectorType.msoConnectorStraight); set => Set(value); }
        Shape begin, end;
        int beginSite, endSite;

        public MsoTriState BeginConnected => begin != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public MsoTriState EndConnected => end != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public Shape BeginConnectedShape => begin;
        public Shape EndConnectedShape => end;
        public int BeginConnectionSite => beginSite;
        public int EndConnectionSite => endSite;

        public void BeginConnect(Shape ConnectedShape, int ConnectionSite) => Connect(ConnectedShape, ConnectionSite, true);
        public void EndConnect(Shape ConnectedShape, int ConnectionSite) => Connect(ConnectedShape, ConnectionSite, false);
        public void BeginDisconnect() => begin = null;
        public void EndDisconnect() => end = null;

        // Sites go counterclockwise from the top of the shape's box (or ellipse); the end moves onto the site.
        void Connect(Shape s, int site, bool begin)
        {
            if (begin) { this.begin = s; beginSite = site; } else { end = s; endSite = site; }
            double a = System.Math.PI / 2 + (site - 1) * 2 * System.Math.PI / s.ConnectionSiteCount;
            double dx = System.Math.Cos(a), dy = -System.Math.Sin(a);
            double k = s.ConnectionSiteCount == 8 ? 1 : 1 / System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy));
            float x = s.left + s.width / 2 * (1 + (float)(dx * k)), y = s.top + s.height / 2 * (1 + (float)(dy * k));
            var l = Line;
            float bx = l.hflip ? l.left + l.width : l.left, by = l.vflip ? l.top + l.height : l.top;
            float ex = l.hflip ? l.left : l.left + l.width, ey = l.vflip ? l.top : l.top + l.height;
            if (begin) { bx = x; by = y; } else { ex = x; ey = y; }
            l.hflip = ex < bx;
            l.vflip = ey < by;
            l.SetFrame(System.Math.Min(bx, ex), System.Math.Min(by, ey), System.Math.Abs(ex - bx), System.Math.Abs(ey - by));
        }
    }
}
