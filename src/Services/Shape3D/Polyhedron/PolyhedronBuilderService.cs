/*
 * Runs the polyhedron dialog and holds its serializable option types. RunWithDialog needs an open
 * window with a current slide and loads the stored options. On OK it saves them, opens a new undo
 * entry and finds the slide centre, then builds either a regular polygon or an assembled
 * polyhedron there and selects the result. BuildAssembledPolyhedron clamps its options and chooses
 * between a ball-and-stick mesh and a solid bevel build. Each option class clones deeply, putting
 * defaults in place of null nested objects, and its Normalize clamps numbers into fixed ranges in
 * place.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI;

namespace EVNERIA.Services.Shape3D.Polyhedron
{
    internal static class PolyhedronBuilderService
    {
        public static void RunWithDialog(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null)
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");

            var window = ShapePictureHelper.TryGetUiDocumentWindow(app);
            var slide = window?.View?.Slide;
            if (window == null || slide == null)
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");

            var initial = PolyhedronStyleStore.LoadDialogOrDefault();
            using (var dlg = new PolyhedronDialogForm(initial, app))
            {
                // Anything but OK, including closing the dialog, leaves the stored options and the
                // slide untouched.
                if (OfficeModalHelper.ShowDialog(dlg, null) != System.Windows.Forms.DialogResult.OK)
                    return;

                var opts = dlg.UserOptions;
                // Options are stored before building, so they persist even if generation then
                // fails.
                PolyhedronStyleStore.SaveDialog(opts);
                // The undo entry is opened after the dialog closes and before any shape is
                // created.
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

                Slide typedSlide = (Slide)slide;
                float centerX;
                float centerY;
                try
                {
                    // The centre comes from the master's page size; for a 960×540 pt page it is
                    // (480, 270).
                    float width = typedSlide.Master.Width;
                    float height = typedSlide.Master.Height;
                    centerX = width / 2f;
                    centerY = height / 2f;
                }
                catch
                {
                    // The fallback is the centre of a 720×540 pt page.
                    centerX = 360f;
                    centerY = 270f;
                }

                Shape shape;
                // Every generate kind other than RegularPolygon builds a polyhedron.
                if (dlg.GenerateKind == PolyhedronDialogGenerateKind.RegularPolygon)
                    shape = RegularPolygonBuilder.Build(typedSlide, centerX, centerY, opts.Polygon);
                else
                    shape = BuildAssembledPolyhedron(typedSlide, centerX, centerY, opts.Polyhedron);

                // A null result from either builder becomes an exception.
                if (shape == null)
                    throw new InvalidOperationException("未能生成形状，请检查参数。");

                ShapeThreeDFormatHelper.TrySelectShape(shape);
            }
        }

        internal static Shape BuildAssembledPolyhedron(Slide slide, float centerX, float centerY, AssembledPolyhedronOptions options)
        {
            if (slide == null || options == null)
                return null;

            // Normalize changes the caller's options in place; for example, an edge length of 800
            // becomes 600.
            options.Normalize();
            if (options.BallStick)
            {
                // PolyhedronGeometry.Build scales EdgeLengthPt by 0.45 for vertex coordinates, so
                // a 100 pt setting gives a cube with 90 pt edges.
                var mesh = PolyhedronGeometry.Build(options.Kind, options.EdgeLengthPt);
                return PolyhedronBallStickBuilder.Build(
                    slide,
                    mesh,
                    centerX,
                    centerY,
                    options.BallStickStyle);
            }

            return PolyhedronSolidBevelBuilder.Build(slide, options.Kind, centerX, centerY, options.EdgeLengthPt);
        }
    }

    [DataContract]
    internal sealed class BallStickStyle
    {
        [DataMember]
        public float SphereDiameterPt { get; set; } = 28f;

        [DataMember]
        public float RodDiameterPt { get; set; } = 8f;

        /// <summary>
        /// Colours are not clamped by Normalize and are copied as is by Clone.
        /// </summary>
        [DataMember]
        public int SphereOleRgb { get; set; } = 0xFF0000;

        [DataMember]
        public int RodOleRgb { get; set; } = 0x404040;

        internal BallStickStyle Clone()
        {
            return new BallStickStyle
            {
                SphereDiameterPt = SphereDiameterPt,
                RodDiameterPt = RodDiameterPt,
                SphereOleRgb = SphereOleRgb,
                RodOleRgb = RodOleRgb
            };
        }

        internal void Normalize()
        {
            // Clamps the sphere diameter to 2..120 pt, so 150 becomes 120 and 0.5 becomes 2; the
            // rod diameter is kept in 1..40 pt.
            SphereDiameterPt = Math.Max(2f, Math.Min(120f, SphereDiameterPt));
            RodDiameterPt = Math.Max(1f, Math.Min(40f, RodDiameterPt));
        }
    }

    [DataContract]
    internal sealed class RegularPolygonOptions
    {
        [DataMember]
        public int Sides { get; set; } = 3;

        [DataMember]
        public float SideLengthPt { get; set; } = 100f;

        [DataMember]
        public bool RotationCenterCompensate { get; set; } = false;

        [DataMember]
        public bool BallStick { get; set; }

        [DataMember]
        public BallStickStyle BallStickStyle { get; set; } = new BallStickStyle();

        [DataMember]
        public int FillOleRgb { get; set; } = 0x4472C4;

        internal RegularPolygonOptions Clone()
        {
            // The nested style is cloned too, and a null style is replaced by a default, so the
            // copy never shares or lacks one.
            return new RegularPolygonOptions
            {
                Sides = Sides,
                SideLengthPt = SideLengthPt,
                RotationCenterCompensate = RotationCenterCompensate,
                BallStick = BallStick,
                BallStickStyle = BallStickStyle?.Clone() ?? new BallStickStyle(),
                FillOleRgb = FillOleRgb
            };
        }

        internal void Normalize()
        {
            // Sides are kept in 3..64 and side length in 10..600 pt, so 2 sides become 3; a null
            // style is skipped.
            Sides = Math.Max(3, Math.Min(64, Sides));
            SideLengthPt = Math.Max(10f, Math.Min(600f, SideLengthPt));
            BallStickStyle?.Normalize();
        }
    }

    [DataContract]
    internal sealed class AssembledPolyhedronOptions
    {
        [DataMember]
        public Shape3DGeneratorService.PolyhedronKind Kind { get; set; } = Shape3DGeneratorService.PolyhedronKind.Cube;

        [DataMember]
        public float EdgeLengthPt { get; set; } = 100f;

        [DataMember]
        public bool BallStick { get; set; }

        [DataMember]
        public BallStickStyle BallStickStyle { get; set; } = new BallStickStyle();

        internal AssembledPolyhedronOptions Clone()
        {
            return new AssembledPolyhedronOptions
            {
                Kind = Kind,
                EdgeLengthPt = EdgeLengthPt,
                BallStick = BallStick,
                BallStickStyle = BallStickStyle?.Clone() ?? new BallStickStyle()
            };
        }

        internal void Normalize()
        {
            // Uses the same 10..600 pt range as the polygon side length.
            EdgeLengthPt = Math.Max(10f, Math.Min(600f, EdgeLengthPt));
            BallStickStyle?.Normalize();
        }
    }

    [DataContract]
    internal sealed class PolyhedronDialogOptions
    {
        [DataMember]
        public PolyhedronDisplayMode DisplayMode { get; set; }

        [DataMember]
        public RegularPolygonOptions Polygon { get; set; } = new RegularPolygonOptions();

        [DataMember]
        public AssembledPolyhedronOptions Polyhedron { get; set; } = new AssembledPolyhedronOptions();

        internal PolyhedronDialogOptions Clone()
        {
            // Deep copy: both nested option sets are cloned, or replaced by defaults when null.
            return new PolyhedronDialogOptions
            {
                DisplayMode = DisplayMode,
                Polygon = Polygon?.Clone() ?? new RegularPolygonOptions(),
                Polyhedron = Polyhedron?.Clone() ?? new AssembledPolyhedronOptions()
            };
        }

        internal void Normalize()
        {
            // Null members are skipped rather than replaced.
            Polygon?.Normalize();
            Polyhedron?.Normalize();
        }
    }
}
