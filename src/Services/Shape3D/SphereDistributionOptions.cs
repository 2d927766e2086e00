/*
 * Holds the sphere-distribution settings and converts them to and from the stored
 * Shape3DArrayOptions. FromStored maps the stored integers to enums and fills gaps with fallbacks.
 * SaveTo writes them back and also overwrites the shared DepthPt and Scale fields with the radius
 * and the count.
 */
using System;

namespace EVNERIA.Services.Shape3D
{
    internal sealed class SphereDistributionOptions
    {
        internal SphereDistributionMode Mode { get; set; }
        internal float RadiusPt { get; set; } = 50f;
        internal int Count { get; set; } = 20;
        internal bool AutoRotate { get; set; } = true;
        internal SphereDistributionAxis Axis { get; set; } = SphereDistributionAxis.Z;
        internal bool GroupAfter { get; set; } = true;
        internal bool BindHub { get; set; } = true;
        /// <summary>
        /// This default is only for new instances; FromStored replaces it with the stored field
        /// options.
        /// </summary>
        internal ShapeFieldDomainOptions Field { get; set; } = new ShapeFieldDomainOptions
        {
            Kind = RandomizeDomainKind.None,
            Clamp = true,
            ClampExtents = true,
            DrawGuide = true
        };

        /// <summary>
        /// A null store is read as a fresh Shape3DArrayOptions. Mode 1 means Distribute and any
        /// other value means Copy. A stored radius of 0 or less falls back to max(20, DepthPt), so
        /// DepthPt 12 gives 20. Count is raised to at least 2, and axis codes other than 0 or 1
        /// become Z.
        /// </summary>
        internal static SphereDistributionOptions FromStored(Shape3DArrayOptions stored)
        {
            stored = stored ?? new Shape3DArrayOptions();
            var o = new SphereDistributionOptions
            {
                Mode = stored.SphereDistribMode == 1
                    ? SphereDistributionMode.Distribute
                    : SphereDistributionMode.Copy,
                RadiusPt = stored.SphereDistribRadiusPt > 0 ? stored.SphereDistribRadiusPt : Math.Max(20f, stored.DepthPt),
                Count = Math.Max(2, stored.SphereDistribCount),
                AutoRotate = stored.SphereAutoRotate,
                Axis = stored.SphereDistribAxis switch
                {
                    0 => SphereDistributionAxis.X,
                    1 => SphereDistributionAxis.Y,
                    _ => SphereDistributionAxis.Z
                },
                GroupAfter = stored.SphereGroupAfter,
                BindHub = stored.SphereBindHub,
                Field = stored.ToFieldOptions()
            };
            return o;
        }

        /// <summary>
        /// A null store is ignored. Axis codes are written as X 0, Y 1 and anything else 2, which
        /// matches FromStored. DepthPt gets the radius, so a later read that falls back to DepthPt
        /// gets this radius back.
        /// </summary>
        internal void SaveTo(Shape3DArrayOptions stored)
        {
            if (stored == null)
            {
                return;
            }

            stored.SphereDistribMode = Mode == SphereDistributionMode.Distribute ? 1 : 0;
            stored.SphereDistribRadiusPt = RadiusPt;
            stored.SphereDistribCount = Count;
            stored.SphereAutoRotate = AutoRotate;
            stored.SphereDistribAxis = Axis switch
            {
                SphereDistributionAxis.X => 0,
                SphereDistributionAxis.Y => 1,
                _ => 2
            };
            stored.SphereGroupAfter = GroupAfter;
            stored.SphereBindHub = BindHub;
            stored.DepthPt = RadiusPt;
            stored.Scale = Count;
            stored.FromFieldOptions(Field);
        }
    }
}
