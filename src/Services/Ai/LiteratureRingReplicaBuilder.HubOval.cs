using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureRingReplicaBuilder
    {
        /// <summary>
        /// Adds a circle of radius r centred on (cx, cy) and returns 1 on success, or 0 if creating
        /// or styling it throws.
        /// </summary>
        private static int AddHubOval(dynamic slideDyn, float cx, float cy, float r, string fill)
        {
            try
            {
                // The bounding box is derived from the centre, so cx=100 and r=20 give left 80 and
                // width 40.
                Shape ovalHub = slideDyn.Shapes.AddShape(
                    MsoShapeOval,
                    cx - r,
                    cy - r,
                    r * 2f,
                    r * 2f);
                dynamic ovalHubObj = ovalHub;
                int fc;
                // An unparsable fill leaves the shape's default fill in place.
                if (TryParseHtmlColor(fill, out fc))
                {
                    // -1 is msoTrue for Office interop properties.
                    ovalHubObj.Fill.Visible = -1;
                    ovalHubObj.Fill.Solid();
                    ovalHubObj.Fill.ForeColor.RGB = fc;
                    ovalHubObj.Fill.Transparency = 0f;
                }
                ovalHubObj.Line.Visible = -1;
                ovalHubObj.Line.Weight = 1.5f;
                // Packs red, green and blue 255 as R | G<<8 | B<<16, giving a white outline.
                ovalHubObj.Line.ForeColor.RGB = (255 | (255 << 8) | (255 << 16));
                // Naming or tagging failures are swallowed, so the shape still counts as added.
                try
                {
                    ovalHub.Name = "EVNERIA_Ring_Hub";
                    ovalHub.Tags.Add("EVNERIA_RING_HUB", "1");
                }
                catch
                {
                }

                return 1;
            }
            catch
            {
                return 0;
            }
        }
    }
}
