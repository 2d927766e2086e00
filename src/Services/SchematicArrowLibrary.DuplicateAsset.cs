/*
 * Duplicates one asset inside a category's template presentation. It opens the category file,
 * copies the shape at a 1-based index on the first slide and pastes it onto that same slide. The
 * copy's colors are then rewritten, the library state is carried over, and it gets a suffixed
 * title and name. Finally the file is saved and the category cache is invalidated.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Office.Interop.PowerPoint;
using MsApp = Microsoft.Office.Interop.PowerPoint.Application;
using MsPresentation = Microsoft.Office.Interop.PowerPoint.Presentation;
using MsShape = Microsoft.Office.Interop.PowerPoint.Shape;
using MsSlide = Microsoft.Office.Interop.PowerPoint.Slide;
using MsShapeRange = Microsoft.Office.Interop.PowerPoint.ShapeRange;

namespace EVNERIA.Services
{
    /// <summary>
    /// 示意图箭头库：读取分类与 pptx 模板
    /// </summary>
    public static partial class SchematicArrowLibrary
    {
        public static bool DuplicateAsset(MsApp app, string categoryId, int shapeIndex)
        {
            // PowerPoint collections are 1-based, so an index below 1 can never match a shape.
            if (app == null || shapeIndex < 1) {
                return false;
            }
            EnsureUserLibrary(app);
            var categoryPath = ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(categoryPath)) {
                return false;
            }

            dynamic sourcePresentation = null;

            try {
                dynamic application = app;
                // Zero is msoFalse for ReadOnly, Untitled and WithWindow, so the file opens
                // editable and windowless, and Save writes back to the category path.
                sourcePresentation = application.Presentations.Open(categoryPath, 0, 0, 0);
                var sourceSlide = sourcePresentation.Slides[1];
                var sourceShape = sourceSlide.Shapes[shapeIndex];

                var sourceTitle = TryReadAssetTitle(sourceShape);

                sourceShape.Copy();
                var pastedRange = sourceSlide.Shapes.Paste();
                if (pastedRange != null && (int)pastedRange.Count >= 1) {
                    var pastedShape = pastedRange[1];
                    ForceShapeColorsToAbsoluteRgb(pastedShape);
                    Schematic3DAssetStateService.CopyLibraryState(categoryId, (MsShape)sourceShape, (MsShape)pastedShape);

                    // 在粘贴的副本上写入带"副本"后缀的名称并落盘
                    if (!string.IsNullOrWhiteSpace(sourceTitle)) {
                        // For the title "Arrow", the display title becomes "Arrow 副本" and the name
                        // comes from sanitizing "Arrow副本", which has no space.
                        TryWriteAssetTitle(pastedShape, sourceTitle + " 副本");
                        try {
                            var assetCode = SanitizeShapeName(sourceTitle + "副本");
                            pastedShape.Name = assetCode;
                        } catch {
                            // 忽略自定义 Shape.Name 设置失败
                        }
                    }
                }

                // Save runs even when the paste returned no shapes.
                sourcePresentation.Save();
                // Cached category data is dropped so that later reads see the new shape.
                InvalidateCache(categoryId);
                return true;
            } catch {
                // An exception before Save leaves the file unsaved. The presentation is still
                // closed in finally.
                return false;
            } finally {
                TryClose(sourcePresentation);
            }
        }
    }
}
