/*
 * Captures a PowerPoint shape's 3D format (orientation, camera, perspective, depth, bevels,
 * contour, material and lighting) together with its 2D rotation, fill and line into plain
 * properties, and writes the 3D parts back to another shape. TryCapture reads everything through
 * late-bound COM calls and returns null if any required read fails. TryApplyTo is the combined
 * path: it first prepares the target geometry, then applies view, bevel geometry and
 * material/lighting in that order, and all three steps always run. TryApplyViewTo,
 * TryApplyMaterialAndLightingTo and TryApplyBevelGeometryTo apply one group each and stop at their
 * first unguarded failing write.
 */
using System;
using System.Reflection;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 3D 格式的捕获/应用层。
    /// 记录视角、深度与棱台几何、轮廓，以及材质、光照、填充和线条状态。
    /// </summary>
    internal sealed class Shape3DFormatSnapshot
    {
        /// <summary>
        /// True when the captured ThreeD.Visible was nonzero; Office reports true as -1, so
        /// TryApplyViewTo writes -1 or 0 back.
        /// </summary>
        internal bool Visible { get; set; }

        internal float RotationX { get; set; }

        internal float RotationY { get; set; }

        internal float RotationZ { get; set; }

        /// <summary>
        /// Also read by LooksLikeSphereGeometry: a depth at or near zero is one of its three
        /// conditions.
        /// </summary>
        internal float Depth { get; set; }

        internal float Z { get; set; }

        internal float Perspective { get; set; }

        /// <summary>
        /// Raw enumeration value as an int; 0 when the property could not be read, because
        /// TryReadInt swallows errors.
        /// </summary>
        internal int PresetCamera { get; set; }

        internal int BevelTopType { get; set; }

        internal int BevelBottomType { get; set; }

        internal float BevelTopDepth { get; set; }

        internal float BevelBottomDepth { get; set; }

        internal float BevelTopInset { get; set; }

        internal float BevelBottomInset { get; set; }

        internal float ContourWidth { get; set; }

        /// <summary>
        /// Stored raw; lighting is mapped through Shape3DPptNativeCatalog.ResolveLightRigForApply
        /// before being written in TryApplyMaterialAndLightingTo, material is written unchanged.
        /// </summary>
        internal int PresetMaterial { get; set; }

        internal int PresetLighting { get; set; }

        internal float LightAngle { get; set; }

        internal float AmbientIntensity { get; set; }

        /// <summary>
        /// The shape's own 2D rotation, not part of ThreeD; it is written after the 3D orientation
        /// when a view is applied.
        /// </summary>
        internal float ShapeRotation { get; set; }

        internal int FillOleRgb { get; set; }

        internal float FillTransparency { get; set; }

        /// <summary>
        /// Line colour and weight come from the out parameters of
        /// ShapeThreeDFormatHelper.TryReadVisibleLineStyle.
        /// </summary>
        internal int LineOleRgb { get; set; }

        internal float LineWeightPt { get; set; }

        /// <summary>
        /// Returns null for a null shape or when any directly cast read throws; the properties read
        /// through TryReadFloat, TryReadInt and TryReadComInt fall back to 0 instead of failing the
        /// whole capture.
        /// </summary>
        internal static Shape3DFormatSnapshot TryCapture(Shape shape)
        {
            if (shape == null)
            {
                return null;
            }

            dynamic threeD;
            int lineRgb;
            float lineWeight;

            try
            {
                threeD = shape.ThreeD;
                // The direct casts (rotations, Depth, Z, bevel depths and insets) throw if the
                // property is missing or not numeric, which sends control to the catch and
                // discards the snapshot.
                var snapshot = new Shape3DFormatSnapshot
                {
                    Visible = (int)threeD.Visible != 0,
                    RotationX = (float)threeD.RotationX,
                    RotationY = (float)threeD.RotationY,
                    RotationZ = (float)threeD.RotationZ,
                    Depth = (float)threeD.Depth,
                    Z = (float)threeD.Z,
                    Perspective = TryReadFloat(threeD, "Perspective"),
                    PresetCamera = TryReadInt(threeD, "PresetCamera"),
                    BevelTopType = TryReadInt(threeD, "BevelTopType"),
                    BevelBottomType = TryReadInt(threeD, "BevelBottomType"),
                    BevelTopDepth = (float)threeD.BevelTopDepth,
                    BevelBottomDepth = (float)threeD.BevelBottomDepth,
                    BevelTopInset = (float)threeD.BevelTopInset,
                    BevelBottomInset = (float)threeD.BevelBottomInset,
                    ContourWidth = TryReadFloat(threeD, "ContourWidth"),
                    PresetMaterial = TryReadComInt(threeD, "PresetMaterial"),
                    PresetLighting = TryReadComInt(threeD, "PresetLighting"),
                    LightAngle = TryReadFloat(threeD, "LightAngle"),
                    AmbientIntensity = TryReadFloat(threeD, "AmbientIntensity")
                };

                // Fill and line reads come after all ThreeD reads, so they only run once the 3D
                // state was captured.
                snapshot.ShapeRotation = shape.Rotation;
                snapshot.FillOleRgb = ShapeThreeDFormatHelper.TryReadFillRgb(shape);
                snapshot.FillTransparency = TryReadFillTransparency(shape);
                ShapeThreeDFormatHelper.TryReadVisibleLineStyle(shape, out lineRgb, out lineWeight);
                snapshot.LineOleRgb = lineRgb;
                snapshot.LineWeightPt = lineWeight;
                return snapshot;
            }
            catch
            {
                // Any failure, including in the fill or line helpers, drops the partly filled
                // snapshot rather than returning it.
                return null;
            }
        }

        internal bool TryApplyTo(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            // Runs before the view and bevel writes so a sphere-like target already has a solid
            // fill and zero depth when the captured bevels are applied.
            TryPrepareTargetGeometry(shape);

            // All three results are stored in locals before the || so every step runs even when an
            // earlier one already succeeded.
            bool appliedView = TryApplyViewToForPaste(shape);
            bool appliedBevelRich = TryApplyBevelGeometryResilient(shape);
            bool appliedLook = TryApplyMaterialAndLightingTo(shape);
            // True if any step changed something; a target that rejects only some writes still
            // reports success.
            return appliedLook || appliedBevelRich || appliedView;
        }

        private void TryPrepareTargetGeometry(Shape shape)
        {
            if (shape == null)
            {
                return;
            }

            // Non-sphere snapshots only need 3D switched on on the target.
            if (!LooksLikeSphereGeometry())
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                return;
            }

            try
            {
                ShapeThreeDFormatHelper.EnsureSolidFill(shape);
                // The circle is normalised only when the target is not already 3D, so an existing
                // 3D shape keeps its current outline geometry.
                if (!Shape3DSelectionHelper.TryIsThreeDVisible(shape))
                {
                    ShapeThreeDFormatHelper.NormalizeCircleForSphere(shape);
                }

                dynamic td = shape.ThreeD;
                // -1 is the Office value for true; depth is zeroed so the bevels alone give the
                // rounded form.
                td.Visible = -1;
                td.Depth = 0f;
                Shape3DSceneMaterialStyleHelper.TryClearOutlineStyle(shape);
            }
            catch
            {
                // If any sphere preparation step throws, the target still gets 3D turned on as in
                // the non-sphere case.
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
            }
        }

        /// <summary>
        /// Sphere-like means no extrusion but both bevels deep: Depth 0 with top and bottom bevel
        /// depths of 36 gives true; Depth 10 or a top bevel of 0.5 gives false.
        /// </summary>
        private bool LooksLikeSphereGeometry()
        {
            return Depth <= 0.01f
                && BevelTopDepth > 0.5f
                && BevelBottomDepth > 0.5f;
        }

        /// <summary>
        /// Unlike TryApplyViewTo, this forces visibility on and wraps the later writes separately,
        /// so a rejected camera, perspective or 2D rotation does not fail the whole view step.
        /// </summary>
        private bool TryApplyViewToForPaste(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            bool touchedView = false;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);

                dynamic threeD = shape.ThreeD;
                threeD.Visible = -1;
                // From here the result is already true; the remaining writes can only add to it.
                touchedView = true;

                if (TryApplyPresetCamera(threeD, PresetCamera))
                {
                    touchedView = true;
                }

                if (TryWriteFloatValue(threeD, "Perspective", Perspective))
                {
                    touchedView = true;
                }

                // Perspective is written again after the orientation call, inside its own empty
                // catch, so the captured value is the last one set.
                Shape3DLocalRotationHelper.ApplyThreeDOrientationOnly(shape, RotationX, RotationY, RotationZ);
                try
                {
                    threeD.Perspective = (float)Perspective;
                }
                catch
                {
                }

                try
                {
                    shape.Rotation = (float)ShapeRotation;
                    touchedView = true;
                }
                catch
                {
                }
            }
            catch
            {
                // A throw from EnsureThreeDVisible, the ThreeD access, the Visible write or the
                // orientation helper returns false even if earlier writes already took effect.
                return false;
            }

            return touchedView;
        }

        /// <summary>
        /// Each bevel property is written through its own guarded call, so one value the target
        /// rejects does not stop the rest; the result is true if at least one write succeeded.
        /// </summary>
        private bool TryApplyBevelGeometryResilient(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            bool changed = false;

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);

                dynamic threeD = shape.ThreeD;
                if (TryWriteBevelProperty(threeD, DepthProperty.Depth))
                {
                    changed = true;
                }

                if (TryWriteBevelProperty(threeD, DepthProperty.Z))
                {
                    changed = true;
                }

                if (TryWriteBevelProperty(threeD, DepthProperty.BevelTopType))
                {
                    changed = true;
                }

                if (TryWriteBevelProperty(threeD, DepthProperty.BevelBottomType))
                {
                    changed = true;
                }

                if (TryWriteBevelProperty(threeD, DepthProperty.BevelTopDepth))
                {
                    changed = true;
                }

                if (TryWriteBevelProperty(threeD, DepthProperty.BevelBottomDepth))
                {
                    changed = true;
                }

                if (TryWriteBevelProperty(threeD, DepthProperty.BevelTopInset))
                {
                    changed = true;
                }

                if (TryWriteBevelProperty(threeD, DepthProperty.BevelBottomInset))
                {
                    changed = true;
                }

                if (TryWriteFloatValue(threeD, "ContourWidth", ContourWidth))
                {
                    changed = true;
                }
            }
            catch
            {
                // Only the code outside TryWriteBevelProperty can reach this, and it keeps
                // whatever was already reported as changed.
                return changed;
            }

            return changed;
        }

        /// <summary>
        /// Returns true when the setter for the chosen property did not throw; the switch covers
        /// every DepthProperty value.
        /// </summary>
        private bool TryWriteBevelProperty(dynamic threeD, DepthProperty property)
        {
            try
            {
                switch (property)
                {
                    case DepthProperty.Depth:
                        threeD.Depth = Depth;
                        break;
                    case DepthProperty.Z:
                        threeD.Z = Z;
                        break;
                    case DepthProperty.BevelTopType:
                        threeD.BevelTopType = BevelTopType;
                        break;
                    case DepthProperty.BevelBottomType:
                        threeD.BevelBottomType = BevelBottomType;
                        break;
                    case DepthProperty.BevelTopDepth:
                        threeD.BevelTopDepth = BevelTopDepth;
                        break;
                    case DepthProperty.BevelBottomDepth:
                        threeD.BevelBottomDepth = BevelBottomDepth;
                        break;
                    case DepthProperty.BevelTopInset:
                        threeD.BevelTopInset = BevelTopInset;
                        break;
                    case DepthProperty.BevelBottomInset:
                        threeD.BevelBottomInset = BevelBottomInset;
                        break;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the SetPresetCamera method first and falls back to assigning the PresetCamera
        /// property; false only when both throw.
        /// </summary>
        private static bool TryApplyPresetCamera(dynamic threeD, int camera)
        {
            try
            {
                threeD.SetPresetCamera(camera);
                return true;
            }
            catch
            {
                try
                {
                    threeD.PresetCamera = camera;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets the property by name through reflection, which for a COM object goes through late
        /// binding by name, and reports whether the call succeeded.
        /// </summary>
        private static bool TryWriteFloatValue(dynamic obj, string name, float value)
        {
            try
            {
                ((object)obj).GetType().InvokeMember(
                    name,
                    BindingFlags.SetProperty,
                    null,
                    (object)obj,
                    new object[] { value });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Restores the captured Visible value, so the shape can end up with 3D off even though
        /// EnsureThreeDVisible ran first; any failure in the unwrapped writes returns false with
        /// earlier writes left in place.
        /// </summary>
        internal bool TryApplyViewTo(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);

                dynamic threeD = shape.ThreeD;
                threeD.Visible = Visible ? -1 : 0;
                TryApplyPresetCamera(threeD, PresetCamera);
                // Perspective is set once by name with errors ignored and again directly after
                // orientation, where a throw does fail the method.
                TryWriteFloat(threeD, "Perspective", Perspective);
                Shape3DLocalRotationHelper.ApplyThreeDOrientationOnly(shape, RotationX, RotationY, RotationZ);
                threeD.Perspective = (float)Perspective;
                shape.Rotation = (float)ShapeRotation;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the outline style, then applies material and the resolved light rig, each by
        /// method call with a property assignment as fallback; returns false if a fallback also
        /// throws.
        /// </summary>
        internal bool TryApplyMaterialAndLightingTo(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                Shape3DSceneMaterialStyleHelper.TryClearOutlineStyle(shape);

                dynamic threeD = shape.ThreeD;
                // The captured lighting value is mapped before use rather than written as
                // captured.
                int rigResolved = Shape3DPptNativeCatalog.ResolveLightRigForApply(PresetLighting);

                try
                {
                    ((dynamic)threeD).SetPresetMaterial(PresetMaterial);
                }
                catch
                {
                    threeD.PresetMaterial = PresetMaterial;
                }

                try
                {
                    ((dynamic)threeD).SetPresetLighting(rigResolved);
                }
                catch
                {
                    threeD.PresetLighting = rigResolved;
                }

                // Light angle and ambient intensity are optional: failures here are ignored and
                // the method still returns true.
                TryWriteFloat(threeD, "LightAngle", LightAngle);
                TryWriteFloat(threeD, "AmbientIntensity", AmbientIntensity);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does not switch 3D on first, and writes the properties in a fixed order, so the first
        /// rejected value stops the later ones and returns false.
        /// </summary>
        internal bool TryApplyBevelGeometryTo(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                dynamic threeD = shape.ThreeD;
                threeD.Depth = Depth;
                threeD.Z = Z;
                threeD.BevelTopType = BevelTopType;
                threeD.BevelBottomType = BevelBottomType;
                threeD.BevelTopDepth = BevelTopDepth;
                threeD.BevelBottomDepth = BevelBottomDepth;
                threeD.BevelTopInset = BevelTopInset;
                threeD.BevelBottomInset = BevelBottomInset;
                TryWriteFloat(threeD, "ContourWidth", ContourWidth);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the captured lighting value unmapped, trying the method then the property; every
        /// failure is swallowed.
        /// </summary>
        private void TryWriteLighting(dynamic threeD)
        {
            try
            {
                ((dynamic)threeD).SetPresetLighting(PresetLighting);
            }
            catch
            {
                try
                {
                    threeD.PresetLighting = PresetLighting;
                }
                catch
                {
                }
            }

            TryWriteFloat(threeD, "LightAngle", LightAngle);
            TryWriteFloat(threeD, "AmbientIntensity", AmbientIntensity);
        }

        /// <summary>
        /// A null property value converts to 0, and a value Convert.ToSingle cannot handle also
        /// gives 0.
        /// </summary>
        private static float TryReadFloat(dynamic obj, string name)
        {
            try
            {
                return Convert.ToSingle(TryGetComProperty(obj, name));
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Same behaviour as TryReadComInt: unreadable or non-numeric values give 0.
        /// </summary>
        private static int TryReadInt(dynamic obj, string name)
        {
            return TryReadComInt(obj, name);
        }

        private static int TryReadComInt(dynamic obj, string name)
        {
            try
            {
                return Convert.ToInt32(TryGetComProperty(obj, name));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads a property by name, first through reflection, then through the dynamic indexer;
        /// returns null for a null object, an empty name or when both attempts throw.
        /// </summary>
        private static object TryGetComProperty(dynamic obj, string name)
        {
            if (obj == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            object result;
            try
            {
                result = obj.GetType().InvokeMember(
                    name,
                    BindingFlags.GetProperty,
                    null,
                    obj,
                    null);
            }
            catch
            {
                try
                {
                    result = obj[name];
                }
                catch
                {
                    result = null;
                }
            }

            return result;
        }

        /// <summary>
        /// The shape is treated as dynamic for late-bound access to Fill; transparency is read only
        /// when the fill is visible, and a hidden fill or any error gives 0.
        /// </summary>
        private static float TryReadFillTransparency(Shape shape)
        {
            try
            {
                dynamic fill = shape;
                if ((int)fill.Fill.Visible != 0)
                {
                    return (float)fill.Fill.Transparency;
                }
            }
            catch
            {
            }

            return 0f;
        }

        /// <summary>
        /// Same reflection write as TryWriteFloatValue, but failures are silent and nothing is
        /// reported.
        /// </summary>
        private static void TryWriteFloat(dynamic obj, string name, float value)
        {
            try
            {
                ((object)obj).GetType().InvokeMember(
                    name,
                    BindingFlags.SetProperty,
                    null,
                    (object)obj,
                    new object[] { value });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes through the dynamic indexer rather than reflection and ignores any failure.
        /// </summary>
        private static void TryWriteInt(dynamic obj, string name, int value)
        {
            try
            {
                obj[name] = value;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Selects which captured value TryWriteBevelProperty writes, so each bevel field can be
        /// attempted in isolation.
        /// </summary>
        private enum DepthProperty
        {
            Depth,
            Z,
            BevelTopType,
            BevelBottomType,
            BevelTopDepth,
            BevelBottomDepth,
            BevelTopInset,
            BevelBottomInset
        }
    }
}
