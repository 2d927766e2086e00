/*
 * Turns a flat set of PowerPoint shapes into a 3D ball-and-stick model, where ovals become spheres
 * and lines or long, thin autoshapes become cylinders. TryBuild passes each shape to TryReadSphere
 * and then to TryReadRod, collecting specs and a running bounding box through Expand. It then
 * centres the geometry on that box, scales slide units by 0.05 and flips Y. Spheres and rods each
 * get one Helix MeshBuilder per colour, and each non-empty builder becomes one GeometryModel3D
 * whose front and back faces both use the material from MakeMaterial.
 */
namespace EVNERIA.Services.Shape3D.Glb
{
    internal static class PlanarBallStickMeshBuilder
    {
        /// <summary>
        /// These constants are compared with the Type and AutoShapeType values read dynamically
        /// from the shape. MsoLine and MsoShapeOval share the value 9, but each is tested against a
        /// different property.
        /// </summary>
        private const int MsoAutoShape = 1;
        private const int MsoLine = 9;
        private const int MsoShapeOval = 9;

        /// <summary>
        /// Returns false with a null model and zeroed outputs when the list is null or empty, when
        /// no shape qualifies, or when no mesh is produced. The bounds outputs are in slide units,
        /// not model units.
        /// </summary>
        internal static bool TryBuild(
            System.Collections.Generic.IList<Microsoft.Office.Interop.PowerPoint.Shape> leaves,
            out System.Windows.Media.Media3D.Model3DGroup model,
            out float boundsLeft,
            out float boundsTop,
            out float boundsWidth,
            out float boundsHeight,
            out int sphereCount,
            out int rodCount)
        {
            model = null;
            boundsLeft = boundsTop = boundsWidth = boundsHeight = 0f;
            sphereCount = rodCount = 0;
            if (leaves == null || leaves.Count == 0) return false;

            var sphereList = new System.Collections.Generic.List<SphereSpec>();
            var rodList = new System.Collections.Generic.List<RodSpec>();
            // The extremes start inverted so the first Expand call replaces all four values.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;

            foreach (var shape in leaves)
            {
                if (shape == null) continue;

                float x, y, radius;
                System.Windows.Media.Color color;
                // The sphere test runs first, so an oval is never also read as a rod.
                if (TryReadSphere(shape, out x, out y, out radius, out color))
                {
                    sphereList.Add(new SphereSpec
                    {
                        X = x, Y = y, Radius = radius, Color = color
                    });
                    Expand(ref minX, ref minY, ref maxX, ref maxY, x - radius, y - radius, x + radius, y + radius);
                    continue;
                }

                float x1, y1, x2, y2;
                if (TryReadRod(shape, out x1, out y1, out x2, out y2, out radius, out color))
                {
                    rodList.Add(new RodSpec
                    {
                        X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Radius = radius, Color = color
                    });
                    // Only rod endpoints widen the box, so a rod's thickness is not part of the
                    // bounds.
                    Expand(ref minX, ref minY, ref maxX, ref maxY, x1, y1, x2, y2);
                }
            }

            if (sphereList.Count == 0 && rodList.Count == 0) return false;

            boundsLeft = minX;
            boundsTop = minY;
            // Widths and heights are floored at 8. For example, a single horizontal line spans 0
            // vertically, so boundsHeight becomes 8.
            boundsWidth = System.Math.Max(8f, maxX - minX);
            boundsHeight = System.Math.Max(8f, maxY - minY);

            // The bounds centre becomes the model origin, so the mesh is centred on zero.
            double cx = (minX + maxX) * 0.5;
            double cy = (minY + maxY) * 0.5;

            var group = new System.Windows.Media.Media3D.Model3DGroup();
            // Builders are keyed by colour, so every sphere of one colour merges into a single
            // mesh and model.
            var builders = new System.Collections.Generic.Dictionary<System.Windows.Media.Color, HelixToolkit.Wpf.MeshBuilder>();

            foreach (var sphere in sphereList)
            {
                HelixToolkit.Wpf.MeshBuilder mb;
                if (!builders.TryGetValue(sphere.Color, out mb))
                {
                    mb = new HelixToolkit.Wpf.MeshBuilder(true, false, false);
                    builders[sphere.Color] = mb;
                }

                // Worked example: with cx = 100 and sphere X = 140, the model x is 2.0. With cy =
                // 100 and Y = 80, the model y is +1.0. Y is negated because slide Y grows
                // downward.
                var center = new System.Windows.Media.Media3D.Point3D(
                    (sphere.X - cx) * 0.05,
                    -(sphere.Y - cy) * 0.05,
                    0);
                // The radius is floored at 0.08 model units, so any slide radius below 1.6 is
                // drawn at that size. Each sphere uses 16 by 16 divisions.
                mb.AddSphere(center, System.Math.Max(0.08, sphere.Radius * 0.05), 16, 16);
            }

            // Rods have their own dictionary, so a rod never shares a mesh with a sphere of the
            // same colour.
            var rodBuilders = new System.Collections.Generic.Dictionary<System.Windows.Media.Color, HelixToolkit.Wpf.MeshBuilder>();
            foreach (var rod in rodList)
            {
                HelixToolkit.Wpf.MeshBuilder mb;
                if (!rodBuilders.TryGetValue(rod.Color, out mb))
                {
                    mb = new HelixToolkit.Wpf.MeshBuilder(true, false, false);
                    rodBuilders[rod.Color] = mb;
                }

                var p1 = new System.Windows.Media.Media3D.Point3D((rod.X1 - cx) * 0.05, -(rod.Y1 - cy) * 0.05, 0);
                var p2 = new System.Windows.Media.Media3D.Point3D((rod.X2 - cx) * 0.05, -(rod.Y2 - cy) * 0.05, 0);
                // The cylinder radius is floored at 0.03 model units, which matches a slide radius
                // of 0.6, and uses 12 segments.
                mb.AddCylinder(p1, p2, System.Math.Max(0.03, rod.Radius * 0.05), 12);
            }

            foreach (var kv in builders)
            {
                // Builders with no positions are skipped so that no empty GeometryModel3D is
                // added.
                if (kv.Value.Positions.Count == 0) continue;
                var material = MakeMaterial(kv.Key);
                // BackMaterial is set to the same material so faces look the same from either
                // side.
                group.Children.Add(new System.Windows.Media.Media3D.GeometryModel3D
                {
                    Geometry = kv.Value.ToMesh(true),
                    Material = material,
                    BackMaterial = material
                });
            }
            foreach (var kv in rodBuilders)
            {
                if (kv.Value.Positions.Count == 0) continue;
                var material = MakeMaterial(kv.Key);
                group.Children.Add(new System.Windows.Media.Media3D.GeometryModel3D
                {
                    Geometry = kv.Value.ToMesh(true),
                    Material = material,
                    BackMaterial = material
                });
            }

            // Any model that reaches this point has at least one child, since every stored spec
            // added geometry.
            if (group.Children.Count == 0) return false;
            model = group;
            sphereCount = sphereList.Count;
            rodCount = rodList.Count;
            return true;
        }

        /// <summary>
        /// Holds a sphere centre and radius in slide units, together with its colour.
        /// </summary>
        private struct SphereSpec
        {
            internal float X;
            internal float Y;
            internal float Radius;
            internal System.Windows.Media.Color Color;
        }

        /// <summary>
        /// Holds rod endpoints and a half-thickness in slide units, together with its colour.
        /// </summary>
        private struct RodSpec
        {
            internal float X1;
            internal float Y1;
            internal float X2;
            internal float Y2;
            internal float Radius;
            internal System.Windows.Media.Color Color;
        }

        /// <summary>
        /// Combines a diffuse layer in the given colour with a light grey specular highlight of
        /// power 28. Only the diffuse brush is frozen.
        /// </summary>
        private static System.Windows.Media.Media3D.Material MakeMaterial(System.Windows.Media.Color color)
        {
            var brush = new System.Windows.Media.SolidColorBrush(color);
            brush.Freeze();
            return new System.Windows.Media.Media3D.MaterialGroup
            {
                Children =
                {
                    new System.Windows.Media.Media3D.DiffuseMaterial(brush),
                    new System.Windows.Media.Media3D.SpecularMaterial(
                        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 240, 240)), 28)
                }
            };
        }

        /// <summary>
        /// Accepts only autoshapes of the oval type. Any exception during the read returns false.
        /// </summary>
        private static bool TryReadSphere(Microsoft.Office.Interop.PowerPoint.Shape shape, out float x, out float y, out float radius, out System.Windows.Media.Color color)
        {
            x = y = radius = 0f;
            // This default blue is kept when the fill colour cannot be read or the fill is hidden.
            color = System.Windows.Media.Color.FromRgb(68, 114, 196);
            try
            {
                if ((int)((dynamic)shape).Type != MsoAutoShape) return false;
                if ((int)((dynamic)shape).AutoShapeType != MsoShapeOval) return false;

                // Example: with Left 10, Top 20, Width 30 and Height 20, the centre is (25, 30).
                // The radius is 15, the larger half-dimension, so an ellipse becomes the circle
                // that encloses it.
                x = shape.Left + shape.Width * 0.5f;
                y = shape.Top + shape.Height * 0.5f;
                radius = System.Math.Max(shape.Width, shape.Height) * 0.5f;
                color = ReadFillColor(shape, color);
                // Ovals with a radius below 0.5 are rejected.
                return radius >= 0.5f;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads two kinds of rod: line shapes, and autoshapes that are long along one axis. Any
        /// exception outside the inner fallbacks returns false.
        /// </summary>
        private static bool TryReadRod(Microsoft.Office.Interop.PowerPoint.Shape shape, out float x1, out float y1, out float x2, out float y2, out float radius, out System.Windows.Media.Color color)
        {
            x1 = y1 = x2 = y2 = radius = 0f;
            color = System.Windows.Media.Color.FromRgb(90, 90, 90);
            try
            {
                var t = (int)((dynamic)shape).Type;
                if (t == MsoLine)
                {
                    dynamic dynShape = shape;
                    try
                    {
                        // The Begin and End values are added to Left and Top to give slide
                        // coordinates.
                        x1 = shape.Left + (float)dynShape.Line.BeginX;
                        y1 = shape.Top + (float)dynShape.Line.BeginY;
                        x2 = shape.Left + (float)dynShape.Line.EndX;
                        y2 = shape.Top + (float)dynShape.Line.EndY;
                    }
                    catch
                    {
                        // If the endpoints cannot be read, the bounding box diagonal from top-left
                        // to bottom-right is used instead.
                        x1 = shape.Left;
                        y1 = shape.Top;
                        x2 = shape.Left + shape.Width;
                        y2 = shape.Top + shape.Height;
                    }

                    var weight = 2f;
                    // The weight defaults to 2 when unreadable and is floored at 1.
                    try { weight = System.Math.Max(1f, (float)dynShape.Line.Weight); } catch { }
                    // Example: a weight of 2 gives max(1.2, 1.1) = 1.2, and a weight of 4 gives
                    // 2.2.
                    radius = System.Math.Max(1.2f, weight * 0.55f);
                    color = ReadLineColor(shape, color);
                    // Lines shorter than 0.5 are rejected.
                    return System.Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) >= 0.5;
                }

                if (t == MsoAutoShape)
                {
                    var w = shape.Width;
                    var h = shape.Height;
                    // The long side must be at least 3.2 times the short side. For example, 100 by
                    // 20 passes because 100 ≥ 64, but 50 by 20 is rejected.
                    if (System.Math.Max(w, h) < System.Math.Min(w, h) * 3.2f) return false;

                    // The rod runs along the longer axis through the middle of the box, and its
                    // radius is half the shorter side.
                    if (w >= h)
                    {
                        x1 = shape.Left;
                        y1 = shape.Top + h * 0.5f;
                        x2 = shape.Left + w;
                        y2 = y1;
                        radius = h * 0.5f;
                    }
                    else
                    {
                        x1 = shape.Left + w * 0.5f;
                        y1 = shape.Top;
                        x2 = x1;
                        y2 = shape.Top + h;
                        radius = w * 0.5f;
                    }

                    color = ReadFillColor(shape, color);
                    // Unlike lines, autoshape rods have no minimum-length check.
                    return true;
                }

                return false;
            }
            catch { return false; }
        }

        private static System.Windows.Media.Color ReadFillColor(Microsoft.Office.Interop.PowerPoint.Shape shape, System.Windows.Media.Color fallback)
        {
            try
            {
                dynamic fill = shape.Fill;
                // A hidden fill returns the fallback colour rather than an unseen colour.
                if ((int)fill.Visible == 0) return fallback;
                // The packed value holds red in the low byte, green in the next byte and blue in
                // the third, so each channel is taken out by shifting and masking.
                int rgb = (int)fill.ForeColor.RGB;
                return System.Windows.Media.Color.FromRgb(
                    (byte)(rgb & 0xFF),
                    (byte)((rgb >> 8) & 0xFF),
                    (byte)((rgb >> 16) & 0xFF));
            }
            catch { return fallback; }
        }

        private static System.Windows.Media.Color ReadLineColor(Microsoft.Office.Interop.PowerPoint.Shape shape, System.Windows.Media.Color fallback)
        {
            try
            {
                dynamic line = shape.Line;
                // Line visibility is not tested here, so a hidden line still gives its colour.
                int rgb = (int)line.ForeColor.RGB;
                return System.Windows.Media.Color.FromRgb(
                    (byte)(rgb & 0xFF),
                    (byte)((rgb >> 8) & 0xFF),
                    (byte)((rgb >> 16) & 0xFF));
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Each axis uses the min and max of both points, so the order in which corners are passed
        /// does not matter.
        /// </summary>
        private static void Expand(ref float minX, ref float minY, ref float maxX, ref float maxY, float x1, float y1, float x2, float y2)
        {
            minX = System.Math.Min(minX, System.Math.Min(x1, x2));
            minY = System.Math.Min(minY, System.Math.Min(y1, y2));
            maxX = System.Math.Max(maxX, System.Math.Max(x1, x2));
            maxY = System.Math.Max(maxY, System.Math.Max(y1, y2));
        }
    }
}
