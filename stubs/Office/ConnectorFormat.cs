// Stand-in of PowerPoint's object model (type ConnectorFormat).
using System;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class ConnectorFormat : ComObject
    {
        public dynamic Parent => Owner;
        public MsoConnectorType Type { get => Get(MsoConnectorType.msoConnectorStraight); set => Set(value); }

        public void BeginConnect(Shape ConnectedShape, int ConnectionSite) => Connect(ConnectedShape, ConnectionSite, true);
        public void EndConnect(Shape ConnectedShape, int ConnectionSite) => Connect(ConnectedShape, ConnectionSite, false);

        // Sites go counterclockwise from the top of the shape's box (or ellipse); the line's end moves onto the site.
        void Connect(Shape s, int site, bool begin)
        {
            // Sites are spaced evenly here and the line's end moves only once, while PowerPoint
            // places sites per shape type and keeps the line attached as the shape moves.
            double a = Math.PI / 2 + (site - 1) * 2 * Math.PI / s.ConnectionSiteCount;
            double dx = Math.Cos(a), dy = -Math.Sin(a);
            double k = s.ConnectionSiteCount == 8 ? 1 : 1 / Math.Max(Math.Abs(dx), Math.Abs(dy));
            float x = s.left + s.width / 2 * (1 + (float)(dx * k)), y = s.top + s.height / 2 * (1 + (float)(dy * k));
            var l = (Shape)Owner;
            float bx = l.hflip ? l.left + l.width : l.left, by = l.vflip ? l.top + l.height : l.top;
            float ex = l.hflip ? l.left : l.left + l.width, ey = l.vflip ? l.top : l.top + l.height;
            if (begin) { bx = x; by = y; } else { ex = x; ey = y; }
            l.hflip = ex < bx;
            l.vflip = ey < by;
            l.SetFrame(Math.Min(bx, ex), Math.Min(by, ey), Math.Abs(ex - bx), Math.Abs(ey - by));
        }
    }
}
