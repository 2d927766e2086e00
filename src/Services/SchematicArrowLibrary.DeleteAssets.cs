using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PowerPointShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PowerPointSlide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services {
    public static partial class SchematicArrowLibrary {
        // 일괄 삭제 — 주어진 shape 인덱스(1-based) 들을 라이브러리 슬라이드에서 모두 제거하고
        // 더 이상 참조되지 않는 에셋을 회수한다. Save 는 1회만.
        // shapeIndices 가 null 이거나 비어 있으면 아무 것도 하지 않는다.
        // 반환: 실제 삭제된 shape 수. 0 이면 호출자는 캐시를 그대로 유지해도 됨.
        public static int DeleteAssets(Microsoft.Office.Interop.PowerPoint.Application app, string categoryId, IEnumerable<int> shapeIndices) {
            if (app == null || shapeIndices == null) return 0;
            // Indices are 1-based, so values below 1 are dropped; duplicates are removed and the
            // rest sorted high to low so deleting one shape never shifts the index of a shape
            // still to be deleted.
            var toDel = shapeIndices.Where(i => i >= 1).Distinct().OrderByDescending(i => i).ToList();
            if (toDel.Count == 0) return 0;
            EnsureUserLibrary(app);
            string path = ResolveCategoryPath(categoryId);
            if (string.IsNullOrEmpty(path)) return 0;

            dynamic pres = null;
            var removed = new List<string>();
            int removedCount = 0;
            try {
                pres = app.Presentations.Open(path, 0, 0, 0); // ReadOnly=0, Untitled=0, WithWindow=0
                int total = pres.Slides[1].Shapes.Count;
                foreach (int idx in toDel) {
                    // An index past the current count is skipped rather than failing the whole
                    // batch.
                    if (idx > total) continue; // stale 인덱스 방어
                    try {
                        // 삭제 후에는 id 를 읽을 수 없으므로 먼저 asset id 를 캡처해 둔다
                        string aid = Schematic3DAssetStateService.ReadAssetId((PowerPointShape)pres.Slides[1].Shapes[idx]);
                        if (!string.IsNullOrEmpty(aid)) removed.Add(aid);
                        pres.Slides[1].Shapes[idx].Delete();
                        removedCount++;
                        // Keeps the bound in step with the shrinking shape count; descending order
                        // means later indices stay valid.
                        total--;
                    } catch { }
                }
                if (removedCount > 0) {
                    // Saved once for the whole batch, and only when something was actually
                    // deleted.
                    pres.Save();
                    // 저장 후, 슬라이드에서 더 이상 참조되지 않는 에셋만 회수
                    foreach (string aid in removed.Distinct(StringComparer.OrdinalIgnoreCase))
                        Schematic3DAssetStateService.RemoveIfUnreferenced(categoryId, aid, (PowerPointSlide)pres.Slides[1]);
                }
            } catch { return removedCount; } finally { TryCloseWithoutSave(pres); }

            if (removedCount > 0) {
                InvalidateCache(categoryId);
                ClearCategoryThumbnails(categoryId);
            }
            return removedCount;
        }

        // 카테고리 전체 썸네일 PNG 삭제 — 라이브러리 구성이 바뀌면 stale 방지
        public static void ClearCategoryThumbnails(string categoryId) {
            if (string.IsNullOrEmpty(categoryId)) return;
            try {
                string dir = ResolveThumbCacheDir();
                if (!Directory.Exists(dir)) return;
                // Only PNGs prefixed with this category id and an underscore are deleted; one
                // locked file does not stop the rest.
                foreach (string f in Directory.GetFiles(dir, categoryId + "_*.png"))
                    { try { System.IO.File.Delete(f); } catch { } }
            } catch { }
        }
    }
}
