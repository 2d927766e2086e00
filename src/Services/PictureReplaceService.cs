/*
 * Replaces one selected picture on the active PowerPoint slide with an image file while keeping
 * the old shape's position, size, rotation, name and stacking place.
 * TryReplaceSelectedPictureFromDialog checks the selection and asks for a file, then hands the
 * work to ReplacePictureKeepingLayout. That method inserts the new picture first and copies the
 * old properties onto it. It then moves tag references and vault records from the old shape id to
 * the new one, and deletes the old shape last. A failure before that delete removes the new
 * picture again.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 单图替换：原位置替换 + Z 序，沿用旧形状的位置、尺寸与旋转（无裁切、无额外排版）。
    /// </summary>
    internal static class PictureReplaceService
    {
        /// <summary>
        /// Office shape type value for a group, compared against the parent's Type in
        /// EnsureReplaceableTopLevelPicture.
        /// </summary>
        private const int MsoGroupType = 6;

        /// <summary>
        /// Returns false when the user cancels or picks no file, and true after a replacement. A
        /// missing slide throws, and so does a selection that does not yield exactly one target
        /// picture.
        /// </summary>
        public static bool TryReplaceSelectedPictureFromDialog(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException(UiLanguageStore.UiText("请先打开幻灯片。", "Open a slide first."));

            var targets = ShapePictureHelper.CollectSelectedTargetPictures(app);
            if (targets.Count != 1)
                throw new InvalidOperationException(UiLanguageStore.UiText("请选中恰好一张图片。", "Select exactly one picture."));

            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = UiLanguageStore.UiText("替换图片", "Replace picture");
                // Reuses the picture import filter, so both features offer the same file types.
                dlg.Filter = PictureImportService.GetOpenFileFilter();
                dlg.Multiselect = false;
                dlg.CheckFileExists = true;
                if (dlg.ShowDialog() != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.FileName))
                    return false;

                ReplacePictureKeepingLayout(app, targets[0], dlg.FileName.Trim());
                return true;
            }
        }

        /// <summary>
        /// 在 <paramref name="oldPic"/> 原位置按旧形状尺寸插入新图，再删除旧形状。
        /// 组合内的图片不支持替换，请先取消组合。调用方负责 Undo 分组。
        /// </summary>
        public static Shape ReplacePictureKeepingLayout(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Shape oldPic,
            string imagePath)
        {
            if (app == null)
                throw new ArgumentNullException("app");
            if (oldPic == null)
                throw new ArgumentNullException("oldPic");
            // Checked before the slide is touched, so a bad path changes nothing.
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                throw new InvalidOperationException(UiLanguageStore.UiText("找不到要导入的图片文件。", "Image file not found."));

            // Refuses grouped pictures before anything is read or inserted.
            EnsureReplaceableTopLevelPicture(oldPic);

            // The new picture goes on the slide shown in the active window, so oldPic must lie on
            // that slide.
            var slide = (Slide)app.ActiveWindow.View.Slide;
            // Id and geometry are read up front because the old shape is deleted later and its id
            // is still needed for rebinding.
            var oldId = oldPic.Id;
            var left = oldPic.Left;
            var top = oldPic.Top;
            var width = oldPic.Width;
            var height = oldPic.Height;
            var rotation = oldPic.Rotation;

            // Zero stays when the position cannot be read; the new picture then stays on top.
            var zPos = 0;
            try
            {
                zPos = ((dynamic)oldPic).ZOrderPosition;
            }
            catch
            {
                // 形状无 ZOrderPosition 时不致命，仅不还原图层序。
            }

            string oldName = null;
            try
            {
                oldName = oldPic.Name;
            }
            catch
            {
                // ignore
            }

            Shape pic;
            try
            {
                // The image is not linked and is saved with the document, since 0 and -1 are
                // Office's false and true. Passing the old width and height sizes the image to the
                // old box.
                pic = (Shape)((dynamic)slide).Shapes.AddPicture(
                    imagePath,
                    0,
                    -1,
                    left,
                    top,
                    width,
                    height);
            }
            catch (Exception ex)
            {
                // Nothing on the slide has changed yet, so wrapping the error is enough.
                throw new InvalidOperationException(
                    UiLanguageStore.UiText("插入替换图片失败：", "Failed to insert replacement picture: ")
                    + ex.Message,
                    ex);
            }

            var oldDeleted = false;
            try
            {
                try
                {
                    // Set after insertion because AddPicture takes no rotation.
                    pic.Rotation = rotation;
                }
                catch
                {
                    // 个别格式不支持写旋转时仍保留新图尺寸与位置。
                }

                if (!string.IsNullOrEmpty(oldName))
                {
                    try
                    {
                        pic.Name = oldName;
                    }
                    catch
                    {
                        // Name 重复等情况可忽略。
                    }
                }

                // ZOrderPosition is read-only: the new picture steps back until it takes the old
                // one's place.
                ShapeThreeDFormatHelper.TryMatchZOrder(pic, zPos);

                // Slide tags that refer to the old shape id are pointed at the new id.
                SemShapeTagRebindHelper.RebindEvneriaPictureIdReferences(slide, oldId, pic.Id);

                var pres = slide.Parent as Presentation;
                if (pres != null)
                {
                    string vaultKey;
                    // The result of the ingest is not checked; whatever key comes out is passed on
                    // to the rebind.
                    PictureVaultStore.TryIngestImportedFile(pres, slide, pic, imagePath, out vaultKey);
                    PictureVaultStore.RebindShapeAfterReplace(pres, slide, oldId, pic.Id, vaultKey);
                }

                // Deleted only after every earlier step succeeded; from here the catch below no
                // longer applies.
                oldPic.Delete();
                oldDeleted = true;
                // Runs after the delete, so the sync sees only the new picture.
                QuickScaleBarService.SyncQuickScaleBarsToPictures(slide);
                try
                {
                    ((dynamic)pic).Select();
                }
                catch
                {
                    // 部分视图可能拒绝选中形状，不影响替换结果。
                }

                return pic;
            }
            catch when (!oldDeleted)
            {
                // Removes the half-built replacement on a failure before the old picture is
                // deleted, then rethrows so the caller sees the original error. Once the old one
                // is gone the new one stays, so the slide never loses the picture.
                try
                {
                    pic.Delete();
                }
                catch
                {
                    // ignore
                }

                throw;
            }
        }

        /// <summary>
        /// Throws only when the parent reports the group type. Any other failure while reading the
        /// parent is swallowed, and the replacement is still tried.
        /// </summary>
        private static void EnsureReplaceableTopLevelPicture(Shape pic)
        {
            try
            {
                object parentObj = pic.Parent;
                if (parentObj != null && (int)((dynamic)parentObj).Type == MsoGroupType)
                    throw new InvalidOperationException(
                        UiLanguageStore.UiText(
                            "组合内的图片暂不支持直接替换，请先取消组合。",
                            "Replace is not supported for grouped pictures; ungroup first."));
            }
            catch (InvalidOperationException)
            {
                // Lets the group error through, which the general catch below would otherwise
                // swallow.
                throw;
            }
            catch
            {
                // 查询组合失败时仍尝试替换
            }
        }
    }
}
