/*
 * Keeps image files in a content-addressed vault and, for each presentation, a JSON manifest that
 * lists its assets, its shape bindings and an event log. Ingest hashes a source file with SHA-256
 * and copies it once to blobs/<first two hex chars>/<hash>.<ext> under the vault root. It then
 * loads the manifest, adds the asset and binding, appends an event, saves, and optionally tags the
 * shape. Listing, usage lookup and enrichment read manifests back for the UI, while repair,
 * delete, relocation and garbage collection rewrite manifests or remove blob files. Every path is
 * rebuilt from GetEffectiveVaultRoot on each call, so a changed setting redirects all later reads
 * and writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services;

/// <summary>
/// 底片库：内容寻址存储 blobs/{前两位}/{sha256}.{ext} + 按演示文稿的 JSON manifest。
/// </summary>
internal static class PictureVaultStore
{
    /// <summary>
    /// LoadManifest stamps this value onto every manifest it returns, so the next save writes it
    /// whatever version the file held before.
    /// </summary>
    private const int CurrentSchemaVersion = 1;

    /// <summary>设置内显式指定的库根优先，否则使用本机默认目录（与「备份开关」无关）。</summary>
    public static string GetEffectiveVaultRoot()
    {
        // Settings are reloaded on every call, so a root changed by TryRelocateVaultRoot takes
        // effect at the next path lookup.
        var file = PictureVaultSettingsStore.Load();
        if (!string.IsNullOrWhiteSpace(file.BackupRootPath))
        {
            try
            {
                // The trimmed value is both created and returned, so surrounding whitespace in the
                // setting does not produce a separate directory.
                var p = file.BackupRootPath.Trim();
                // CreateDirectory succeeds when the folder already exists, so only an unusable
                // path (invalid, denied) reaches the catch and falls back to the default root.
                Directory.CreateDirectory(p);
                return p;
            }
            catch
            {
                // 用户库路径不可用时回退默认库，避免原图捕获整体失败。
            }
        }

        // The default root is created outside any try, so a failure here propagates to the caller.
        var dir = PictureVaultSettingsStore.GetDefaultVaultRoot();
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>将已在磁盘上的原图文件纳库并绑定到形状。</summary>
    public static bool TryIngestImportedFile(Presentation presentation, Slide slide, Shape shape, string sourceFilePath, out string assetId)
        => TryIngestFile(presentation, slide, shape, sourceFilePath, "import", sourceFilePath, setAsOriginAsset: true, setAsPrecalAsset: false,
            forceBackup: false, out assetId);

    /// <summary>仅入库、不绑定形状（原图助手等场景）。</summary>
    public static bool TryIngestFileToVault(Presentation presentation, string sourceFilePath, string originKind, string originalSourcePath, out string assetId)
        => TryIngestFile(presentation, null, null, sourceFilePath, originKind, originalSourcePath, setAsOriginAsset: false,
            setAsPrecalAsset: false, forceBackup: false, out assetId);

    /// <summary>
    /// 智能示意图等「程序生成」的光栅：不受备份开关限制，纳入底片库并绑定到形状；
    /// 仅当形状尚无原图资产 ID 时才写入，不写标定前资产 ID。
    /// </summary>
    public static bool TryIngestSchematicRaster(Presentation presentation, Slide slide, Shape shape, string pngPath, out string assetId)
        => TryIngestFile(presentation, slide, shape, pngPath, "schematic", null, setAsOriginAsset: shape != null && string.IsNullOrWhiteSpace(PictureVaultTags.TryGetAssetId(shape)),
            setAsPrecalAsset: false, forceBackup: true, out assetId);

    /// <summary>将新产生的多个形状关联到已有底片（不指定原图画幅）。</summary>
    public static void BindAssetToShapes(Presentation presentation, Slide slide, IReadOnlyList<Shape> shapes, string assetId, string emfImportMode, string eventDetail)
        => BindAssetToShapes(presentation, slide, shapes, assetId, emfImportMode, eventDetail, originLayout: null);

    /// <summary>将新产生的多个形状关联到已有底片（保留原图记录与捕获时的画幅坐标）。</summary>
    public static void BindAssetToShapes(
        Presentation presentation,
        Slide slide,
        IReadOnlyList<Shape> shapes,
        string assetId,
        string emfImportMode,
        string eventDetail,
        PictureVaultOriginLayout originLayout)
    {
        // An empty shape list or a blank asset id returns before the manifest is touched and
        // before any tags are written.
        if (presentation == null || slide == null || shapes == null || shapes.Count == 0 || string.IsNullOrWhiteSpace(assetId))
        {
            return;
        }

        try
        {
            var docGuid = PictureDocumentVaultHelper.GetOrCreateDocumentGuid(presentation);
            // LoadManifest throws when an existing manifest cannot be parsed; the catch below then
            // skips the save, so the file keeps its old content.
            var manifest = LoadManifest(docGuid, presentation);
            for (var i = 0; i < shapes.Count; i++)
            {
                var s = shapes[i];
                if (s == null)
                {
                    continue;
                }

                // Bindings are keyed by (slide index, shape id), so a shape that was already bound
                // is retargeted to this asset instead of being duplicated.
                UpsertBinding(manifest, slide.SlideIndex, s.Id, assetId);
            }

            // One bind event is logged for the whole batch, not one per shape.
            AppendEvent(manifest, "bind", assetId, eventDetail);
            // The manifest is saved before the shape tags are applied, so a tag failure leaves the
            // manifest bound while the shapes carry no tags.
            SaveManifest(manifest, docGuid);

            // The capture-time frame is written only when the layout reports itself valid;
            // otherwise the tags carry just the asset id and import mode.
            if (originLayout != null && originLayout.IsValid)
            {
                PictureVaultTags.ApplyEmfVaultTags(shapes, assetId, emfImportMode, originLayout.LeftPt, originLayout.TopPt, originLayout.WidthPt, originLayout.HeightPt);
            }
            else
            {
                PictureVaultTags.ApplyEmfVaultTags(shapes, assetId, emfImportMode);
            }
        }
        catch
        {
            // 库写入失败不影响主流程
        }
    }

    /// <summary>以当前形状渲染快照作为「标定前」底片。</summary>
    public static bool TryIngestPrecalSnapshot(Presentation presentation, Slide slide, Shape shape, out string assetId)
    {
        // The GUID in "N" form (32 hex digits) gives every snapshot its own temp file, so
        // concurrent snapshots do not overwrite each other.
        var tempPath = Path.Combine(Path.GetTempPath(), "evneria-vault-precal-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            ((dynamic)shape).Export(tempPath, PpShapeFormat.ppShapeFormatPNG);
            // Export can return without throwing yet produce no file, so the file's existence is
            // the success test.
            if (!File.Exists(tempPath))
            {
                assetId = null;
                return false;
            }

            // Without an originalSourcePath, the asset's SourcePath is recorded as this temp path.
            // Only the precal tag is set, so the shape's origin asset id stays as it was.
            return TryIngestFile(presentation, slide, shape, tempPath, "precal", null,
                setAsOriginAsset: false, setAsPrecalAsset: true, forceBackup: false, out assetId);
        }
        catch
        {
            assetId = null;
            return false;
        }
        finally
        {
            // The temp file is removed in every outcome; the vault keeps its own copy made by
            // TryIngestFile.
            TryDeleteFile(tempPath);
        }
    }

    /// <summary>
    /// 当原图助手开关关闭时，仍将捕获导出的文件纳入「原图」链（origin 导出路径）。
    /// </summary>
    public static void TryEnsureOriginAssetFromExport(Presentation presentation, Slide slide, Shape shape, string exportedFilePath)
    {
        // A missing export file makes this a silent no-op, because there is nothing to hash.
        if (shape == null || string.IsNullOrWhiteSpace(exportedFilePath) || !File.Exists(exportedFilePath))
        {
            return;
        }

        // A shape that already carries an origin asset id keeps it, so a later capture never
        // replaces an earlier origin.
        if (!string.IsNullOrWhiteSpace(PictureVaultTags.TryGetAssetId(shape)))
        {
            return;
        }

        // forceBackup is false, so nothing is ingested while the backup switch is off; the result
        // is discarded because callers only need the side effects.
        TryIngestFile(presentation, slide, shape, exportedFilePath, "capture", null,
            setAsOriginAsset: true, setAsPrecalAsset: false, forceBackup: false, out _);
    }

    /// <summary>
    /// Decides by extension only and ignores case, so "a.PNG" is true and a path with no extension
    /// is false. Vector formats such as .emf and .wmf are excluded, unlike the list
    /// TryResolveBlobPath probes.
    /// </summary>
    public static bool IsRasterImagePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // GetExtension includes the leading dot and returns an empty string when there is none,
        // which matches no case below.
        var ext = Path.GetExtension(path)?.ToLowerInvariant();
        return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".tif" || ext == ".tiff"
               || ext == ".bmp" || ext == ".gif" || ext == ".webp";
    }

    // ===== 底片架（UI 用） =====

    public static IReadOnlyList<PictureVaultAssetView> ListAssetsForPresentation(Presentation presentation)
    {
        // Callers always receive a list, never null, even when the presentation is absent or
        // loading fails.
        var list = new List<PictureVaultAssetView>();
        if (presentation == null)
        {
            return list;
        }

        // A failure in LoadManifest yields an empty list; a failure partway through the loop
        // returns the views built so far.
        try
        {
            var docGuid = PictureDocumentVaultHelper.GetOrCreateDocumentGuid(presentation);
            var manifest = LoadManifest(docGuid, presentation);
            foreach (var a in manifest.Assets)
            {
                if (a == null || string.IsNullOrWhiteSpace(a.AssetId))
                {
                    continue;
                }

                // The return value is ignored: when no blob exists, abs stays null, and
                // EnrichViews later marks that view as FileMissing.
                TryResolveBlobPath(a.AssetId, out var abs);
                // BindingCount on the view counts bindings in this presentation's manifest only.
                list.Add(ToView(a, abs, docGuid, manifest));
            }
        }
        catch
        {
            // ignore
        }

        return list;
    }

    /// <summary>
    /// Reads every manifest file directly instead of through LoadManifest, so no fields are
    /// normalized or overwritten and nothing is saved back.
    /// </summary>
    public static IReadOnlyList<PictureVaultAssetView> ListAllAssets()
    {
        var list = new List<PictureVaultAssetView>();
        // Dedup uses "document|asset" ignoring case: the same asset in two documents gives two
        // views, and a repeated entry within one manifest gives one.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // GetEffectiveVaultRoot may create the root folder as a side effect, even though this
        // method only reads.
        var manifestsDir = Path.Combine(GetEffectiveVaultRoot(), "manifests");
        if (!Directory.Exists(manifestsDir))
        {
            return list;
        }

        foreach (var file in Directory.EnumerateFiles(manifestsDir, "*.json"))
        {
            PictureVaultManifest manifest;
            try
            {
                var json = File.ReadAllText(file, Encoding.UTF8);
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
                manifest = (PictureVaultManifest)new DataContractJsonSerializer(typeof(PictureVaultManifest)).ReadObject(ms);
            }
            catch
            {
                // A manifest that cannot be read or parsed is skipped, so its assets simply do not
                // appear.
                continue;
            }

            if (manifest?.Assets == null)
            {
                continue;
            }

            // If the manifest lacks a DocumentGuid, the file name stands in; for example,
            // "abc.json" gives "abc".
            var docGuid = manifest.DocumentGuid ?? Path.GetFileNameWithoutExtension(file);
            foreach (var a in manifest.Assets)
            {
                if (a == null || string.IsNullOrWhiteSpace(a.AssetId))
                {
                    continue;
                }

                var key = docGuid + "|" + a.AssetId;
                if (!seen.Add(key))
                {
                    continue;
                }

                TryResolveBlobPath(a.AssetId, out var abs);
                list.Add(ToView(a, abs, docGuid, manifest));
            }
        }

        return list;
    }

    /// <summary>在全库 manifests 中查询某个 assetId 被哪些演示文稿引用过。</summary>
    public static List<PictureVaultPresentationUsage> FindPresentationUsages(string assetId)
    {
        // Scans every manifest on each call; EnrichViews caches the result per asset id to avoid
        // repeated scans.
        var result = new List<PictureVaultPresentationUsage>();
        if (string.IsNullOrWhiteSpace(assetId))
        {
            return result;
        }

        var manifestsDir = Path.Combine(GetEffectiveVaultRoot(), "manifests");
        if (!Directory.Exists(manifestsDir))
        {
            return result;
        }

        foreach (var file in Directory.EnumerateFiles(manifestsDir, "*.json"))
        {
            PictureVaultManifest manifest;
            try
            {
                var json = File.ReadAllText(file, Encoding.UTF8);
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
                manifest = (PictureVaultManifest)new DataContractJsonSerializer(typeof(PictureVaultManifest)).ReadObject(ms);
            }
            catch
            {
                continue;
            }

            if (manifest == null)
            {
                continue;
            }

            // An asset counts as referenced through either its asset entry or its bindings; both
            // are matched ignoring case.
            var referenced = manifest.Assets != null && manifest.Assets.Any(a =>
                a != null && string.Equals(a.AssetId, assetId, StringComparison.OrdinalIgnoreCase));

            var bindings = manifest.Bindings == null
                ? new List<PictureVaultBindingEntry>()
                : manifest.Bindings.Where(b => b != null && string.Equals(b.AssetId, assetId, StringComparison.OrdinalIgnoreCase)).ToList();

            // A manifest is reported if it lists the asset or binds it at least once.
            if (!referenced && bindings.Count == 0)
            {
                continue;
            }

            // Keeps positive, distinct slide indices in ascending order; bindings on slides 3, 1,
            // 3 and 0 give [1, 3].
            var slides = bindings.Select(b => b.SlideIndex).Where(i => i > 0).Distinct().OrderBy(i => i).ToList();
            var presentationPath = manifest.PresentationPath;
            // BindingCount falls back to 1 when the asset is listed but never bound, so
            // listed-only documents still show one use.
            result.Add(new PictureVaultPresentationUsage
            {
                DocumentGuid = manifest.DocumentGuid ?? Path.GetFileNameWithoutExtension(file),
                PresentationPath = presentationPath,
                BindingCount = bindings.Count > 0 ? bindings.Count : (referenced ? 1 : 0),
                SlideIndices = slides,
                PathExists = !string.IsNullOrWhiteSpace(presentationPath) && File.Exists(presentationPath)
            });
        }

        // Documents whose file exists come first (descending sorts true before false), then they
        // are ordered by path, or by guid when the path is null, ignoring case.
        return result.OrderByDescending(u => u.PathExists).ThenBy(u => u.PresentationPath ?? u.DocumentGuid ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// 批量增补 UI 视图：当前页使用情况、多簿多处引用、收藏/标签/备注、完整性校验。
    /// </summary>
    public static void EnrichViews(IList<PictureVaultAssetView> views, Slide currentSlide)
    {
        // Fills each view in place; views that are null or have no asset id are left untouched.
        if (views == null || views.Count == 0)
        {
            return;
        }

        // Metadata is loaded once for the whole batch, not per view.
        var metaMap = PictureVaultMetaStore.LoadMap();

        HashSet<string> onCurrentSlideIds = null;
        if (currentSlide != null)
        {
            // The current slide's asset ids are gathered once; with no slide, every view gets
            // OnCurrentSlide = false.
            onCurrentSlideIds = CollectAssetIdsOnSlide(currentSlide);
        }

        // 多簿多处：按 assetId 缓存查询结果，避免重复扫描 manifests
        var bookIndex = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<PictureVaultPresentationUsage>>(System.StringComparer.OrdinalIgnoreCase);

        foreach (var v in views)
        {
            if (v == null || string.IsNullOrWhiteSpace(v.AssetId))
            {
                continue;
            }

            // Metadata overwrites Starred, Tags and Note only when an entry exists; otherwise the
            // view keeps whatever values it already had.
            if (metaMap.TryGetValue(v.AssetId, out var meta) && meta != null)
            {
                v.Starred = meta.Starred;
                v.Tags = meta.Tags;
                v.Note = meta.Note;
            }

            v.ChainRole = DescribeChainRole(v.OriginKind);
            v.OnCurrentSlide = onCurrentSlideIds != null && onCurrentSlideIds.Contains(v.AssetId);

            // Without this cache, N views of the same asset would cost N full scans of the
            // manifests folder.
            if (!bookIndex.TryGetValue(v.AssetId, out var usages))
            {
                usages = FindPresentationUsages(v.AssetId);
                bookIndex[v.AssetId] = usages;
            }

            v.PresentationUsages = usages ?? new System.Collections.Generic.List<PictureVaultPresentationUsage>();

            // A blank path or a missing file marks the view both missing and failing integrity,
            // without hashing.
            if (string.IsNullOrEmpty(v.AbsolutePath) || !File.Exists(v.AbsolutePath))
            {
                v.FileMissing = true;
                v.IntegrityOk = false;
            }
            else
            {
                v.FileMissing = false;
                // Hashes the whole blob on every enrich call, so the cost grows with the total
                // size of the listed files.
                v.IntegrityOk = VerifyBlobIntegrity(v.AssetId, v.AbsolutePath);
            }
        }
    }

    /// <summary>汇总幻灯片上各形状引用的底片 id（原图/标定前/示意原图），用于「当前页」判定。</summary>
    public static HashSet<string> CollectAssetIdsOnSlide(Slide slide)
    {
        // Ids are compared ignoring case, matching how the other lookups treat asset ids.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (slide?.Shapes == null)
        {
            return result;
        }

        // PowerPoint shape collections are 1-based, so the loop runs from 1 to Count inclusive.
        for (var i = 1; i <= slide.Shapes.Count; i++)
        {
            // Each shape has its own try, so a shape whose tags cannot be read is skipped without
            // losing the rest of the slide.
            try
            {
                var shape = slide.Shapes[i];
                AddId(result, PictureVaultTags.TryGetAssetId(shape));
                AddId(result, PictureVaultTags.TryGetPrecalAssetId(shape));
                AddId(result, PictureVaultTags.TryGetSchematicOriginAssetId(shape));
            }
            catch
            {
            }
        }

        return result;
    }

    /// <summary>
    /// 移除 manifest 中指向已不存在的 slide/shape 的绑定，返回扫描数与移除数。
    /// </summary>
    public static PictureVaultRepairResult RepairGhostBindings(Presentation presentation)
    {
        // ScannedBindings counts every entry, including nulls; RemovedBindings counts only
        // non-null bindings whose target is gone.
        var result = new PictureVaultRepairResult();
        if (presentation == null)
        {
            return result;
        }

        try
        {
            var docGuid = PictureDocumentVaultHelper.GetOrCreateDocumentGuid(presentation);
            var manifest = LoadManifest(docGuid, presentation);
            if (manifest.Bindings == null || manifest.Bindings.Count == 0)
            {
                return result;
            }

            // Live shapes are keyed as "slideIndex:shapeId", for example "2:15", the same format
            // as the token built from each binding below. A binding survives only if a shape with
            // that id sits at that slide index now.
            var existing = new HashSet<string>(StringComparer.Ordinal);
            for (var si = 1; si <= presentation.Slides.Count; si++)
            {
                try
                {
                    var slide = presentation.Slides[si];
                    for (var sh = 1; sh <= slide.Shapes.Count; sh++)
                    {
                        try
                        {
                            existing.Add(slide.SlideIndex + ":" + slide.Shapes[sh].Id);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            var keep = new List<PictureVaultBindingEntry>();
            foreach (var b in manifest.Bindings)
            {
                // Counting happens before the null check, so null entries raise ScannedBindings
                // without raising RemovedBindings.
                result.ScannedBindings++;
                if (b == null)
                {
                    // Null entries are dropped from keep, but they leave the file only when at
                    // least one real removal triggers the save.
                    continue;
                }

                var token = b.SlideIndex + ":" + b.ShapeId;
                if (existing.Contains(token))
                {
                    keep.Add(b);
                }
                else
                {
                    result.RemovedBindings++;
                }
            }

            // The manifest is rewritten only when something was removed, so a clean scan leaves
            // the file untouched.
            if (result.RemovedBindings > 0)
            {
                manifest.Bindings = keep;
                AppendEvent(manifest, "repair_ghost", null, "removed=" + result.RemovedBindings);
                SaveManifest(manifest, docGuid);
            }
        }
        catch
        {
            // ignore
        }

        return result;
    }

    // ===== 架「配置与修改」用：换库搬家 / 按 assetId 批量删档 / （间接引用收集） =====

    /// <summary>将当前底片库（blobs/manifests/thumbs）复制到另一目录，成功后写回设置。</summary>
    public static bool TryRelocateVaultRoot(string newRoot, out string message)
    {
        // Any result (success or failure) sets message to a user-facing string, except the null
        // set at the start, which is always overwritten.
        message = null;
        if (string.IsNullOrWhiteSpace(newRoot))
        {
            message = "请指定新目录。";
            return false;
        }

        try
        {
            newRoot = newRoot.Trim();
            // The target is created before the comparison, because GetFullPath only normalizes the
            // text and does not need the folder to exist.
            Directory.CreateDirectory(newRoot);
            var oldRoot = GetEffectiveVaultRoot();
            // Paths are compared as full paths, with trailing separators trimmed and case ignored,
            // so "D:\Vault\" and "d:\vault" count as the same.
            if (string.Equals(Path.GetFullPath(oldRoot).TrimEnd('\\', '/'), Path.GetFullPath(newRoot).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                message = "新目录与当前库相同。";
                return false;
            }

            // Only these three subfolders are copied; the old root is left in place, and
            // same-named files in the target are overwritten.
            CopyDirectoryIfExists(Path.Combine(oldRoot, "blobs"), Path.Combine(newRoot, "blobs"));
            CopyDirectoryIfExists(Path.Combine(oldRoot, "manifests"), Path.Combine(newRoot, "manifests"));
            CopyDirectoryIfExists(Path.Combine(oldRoot, "thumbs"), Path.Combine(newRoot, "thumbs"));

            // The setting changes only after all copies succeed, so an exception during copying
            // leaves the vault pointing at the old root.
            var file = PictureVaultSettingsStore.Load();
            file.BackupRootPath = newRoot;
            PictureVaultSettingsStore.Save(file);
            message = "已迁移到底片库：" + newRoot;
            return true;
        }
        catch (Exception ex)
        {
            message = "搬家失败：" + ex.Message;
            return false;
        }
    }

    /// <summary>按 (DocumentGuid, AssetId) 从各 manifest 中移除绑定/资产条目；若无追踪引用则选删对应 blob。</summary>
    public static int DeleteAssets(IEnumerable<PictureVaultAssetView> assets, bool deleteBlobWhenUnreferenced, out string message)
    {
        // Returns the number of asset entries removed across manifests; blob deletions are
        // reported only in message.
        message = null;
        if (assets == null)
        {
            message = "没有可删除项。";
            return 0;
        }

        // Entries missing a document or asset id are dropped, and duplicate "document|asset" pairs
        // are collapsed, ignoring case.
        var distinct = assets
            .Where(a => a != null && !string.IsNullOrWhiteSpace(a.AssetId) && !string.IsNullOrWhiteSpace(a.DocumentGuid))
            .GroupBy(a => a.DocumentGuid + "|" + a.AssetId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        if (distinct.Count == 0)
        {
            message = "请先选中底片。";
            return 0;
        }

        var changed = 0;
        var touchedAssetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each document's manifest is loaded and saved once, however many of its assets are
        // selected.
        foreach (var grp in distinct.GroupBy(a => a.DocumentGuid, StringComparer.OrdinalIgnoreCase))
        {
            var docGuid = grp.Key;
            // A document whose manifest fails to load or save is skipped, and the remaining
            // documents are still processed.
            try
            {
                // The manifest is loaded by guid alone, so deletion does not need the presentation
                // to be open.
                var manifest = LoadManifest(docGuid, null);
                var ids = new HashSet<string>(grp.Select(x => x.AssetId), StringComparer.OrdinalIgnoreCase);
                var before = manifest.Assets?.Count ?? 0;
                if (manifest.Assets != null)
                {
                    manifest.Assets.RemoveAll(a => a != null && ids.Contains(a.AssetId ?? string.Empty));
                }

                if (manifest.Bindings != null)
                {
                    // Bindings to the deleted ids are removed in the same pass, so no binding is
                    // left pointing at a missing asset entry.
                    manifest.Bindings.RemoveAll(b => b != null && ids.Contains(b.AssetId ?? string.Empty));
                }

                var after = manifest.Assets?.Count ?? 0;
                // Only asset-entry removals count: if a manifest only bound an id without listing
                // it, delta is 0 and the removed bindings are not saved.
                var delta = before - after;
                if (delta > 0)
                {
                    AppendEvent(manifest, "delete_assets", null, "count=" + delta);
                    SaveManifest(manifest, docGuid);
                    changed += delta;
                    // Metadata is cleared for every id in this document's group once anything was
                    // removed, including ids that had no entry in this manifest.
                    foreach (var id in ids)
                    {
                        touchedAssetIds.Add(id);
                        PictureVaultMetaStore.Remove(id);
                    }
                }
            }
            catch
            {
            }
        }

        var blobRemoved = 0;
        if (deleteBlobWhenUnreferenced && touchedAssetIds.Count > 0)
        {
            // References are collected after all saves, so the entries just removed no longer
            // count. An id still listed in any other manifest keeps its blob.
            var referenced = CollectAllReferencedAssetIds();
            foreach (var id in touchedAssetIds)
            {
                if (referenced.Contains(id))
                {
                    continue;
                }

                // TryResolveBlobPath returns the first extension found, so at most one file per id
                // is deleted here.
                if (TryResolveBlobPath(id, out var p) && !string.IsNullOrEmpty(p) && File.Exists(p))
                {
                    TryDeleteFile(p);
                    blobRemoved++;
                }
            }
        }

        message = string.Format(CultureInfo.InvariantCulture,
            "已从库中移除 {0} 条底片记录{1}。",
            changed,
            blobRemoved > 0 ? "，并删除 " + blobRemoved + " 个无引用文件" : string.Empty);
        return changed;
    }

    /// <summary>
    /// Only Assets lists count as references, not bindings; a manifest that fails to parse
    /// contributes no ids.
    /// </summary>
    private static HashSet<string> CollectAllReferencedAssetIds()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var manifestsDir = Path.Combine(GetEffectiveVaultRoot(), "manifests");
        if (!Directory.Exists(manifestsDir))
        {
            return set;
        }

        foreach (var file in Directory.EnumerateFiles(manifestsDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file, Encoding.UTF8);
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
                var m = (PictureVaultManifest)new DataContractJsonSerializer(typeof(PictureVaultManifest)).ReadObject(ms);
                if (m?.Assets == null)
                {
                    continue;
                }

                foreach (var a in m.Assets)
                {
                    if (!string.IsNullOrWhiteSpace(a?.AssetId))
                    {
                        set.Add(a.AssetId);
                    }
                }
            }
            catch
            {
            }
        }

        return set;
    }

    /// <summary>
    /// 清理未被任何 manifest 引用的 blob，可选同时清除旧版 SchematicOrigins 目录。
    /// </summary>
    public static PictureVaultGcResult GarbageCollect(bool purgeLegacySchematicOrigins)
    {
        return GarbageCollect(new PictureVaultGcOptions { PurgeLegacySchematicOrigins = purgeLegacySchematicOrigins, EstimateOnly = false });
    }

    /// <summary>多参数 GC：孤儿 blob + 可选旧截图目录 + 年龄过滤 + 干跑估算。</summary>
    public static PictureVaultGcResult GarbageCollect(PictureVaultGcOptions options)
    {
        // A null options object means defaults: no age filter, no estimate-only run and no purge
        // of the older folder.
        options = options ?? new PictureVaultGcOptions();
        var result = new PictureVaultGcResult();
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any unreadable manifest blocks all blob deletion below, because the ids it references
        // are unknown.
        var manifestReadFailed = false;
        var manifestsDir = Path.Combine(GetEffectiveVaultRoot(), "manifests");
        if (Directory.Exists(manifestsDir))
        {
            foreach (var file in Directory.EnumerateFiles(manifestsDir, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file, Encoding.UTF8);
                    using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
                    var m = (PictureVaultManifest)new DataContractJsonSerializer(typeof(PictureVaultManifest)).ReadObject(ms);
                    if (m?.Assets == null)
                    {
                        continue;
                    }

                    foreach (var a in m.Assets)
                    {
                        if (!string.IsNullOrWhiteSpace(a?.AssetId))
                        {
                            referenced.Add(a.AssetId);
                        }
                    }
                }
                catch
                {
                    manifestReadFailed = true;
                }
            }
        }

        // A positive day count sets the cutoff; with 30, orphans written within the last 30 days
        // are kept. Zero or negative disables the age filter.
        var cutoffUtc = options.OrphanOlderThanDays > 0
            ? DateTime.UtcNow.AddDays(-options.OrphanOlderThanDays)
            : DateTime.MinValue;

        var blobsDir = Path.Combine(GetEffectiveVaultRoot(), "blobs");
        if (!manifestReadFailed && Directory.Exists(blobsDir))
        {
            foreach (var path in Directory.EnumerateFiles(blobsDir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    // The file name without its extension is the content hash, which is the same
                    // string used as the asset id.
                    var name = Path.GetFileNameWithoutExtension(path);
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    if (referenced.Contains(name))
                    {
                        continue;
                    }

                    var fi = new FileInfo(path);
                    // The age test applies only when a positive day count was given; otherwise
                    // every unreferenced blob is a candidate.
                    if (options.OrphanOlderThanDays > 0 && fi.LastWriteTimeUtc > cutoffUtc)
                    {
                        continue;
                    }

                    // Candidates and freed bytes are tallied before the estimate check, so an
                    // estimate-only run reports what a real run would delete.
                    result.CandidateBlobCount++;
                    result.FreedBytes += fi.Length;
                    if (options.EstimateOnly)
                    {
                        continue;
                    }

                    File.Delete(path);
                    result.DeletedBlobCount++;
                }
                catch
                {
                }
            }
        }

        // This purge runs even when a manifest failed to read, because these files are never
        // listed in manifests.
        if (options.PurgeLegacySchematicOrigins)
        {
            var legacy = GetLegacySchematicOriginsDir();
            if (Directory.Exists(legacy))
            {
                foreach (var path in Directory.EnumerateFiles(legacy, "*.*", SearchOption.AllDirectories))
                {
                    try
                    {
                        var len = new FileInfo(path).Length;
                        // In estimate mode the length is added here; in a real run it is added
                        // after the estimate branch, so each file is counted once either way.
                        result.FreedBytes += options.EstimateOnly ? len : 0;
                        if (options.EstimateOnly)
                        {
                            // Legacy files count as blob candidates in estimate mode but as
                            // DeletedLegacyCount in a real run.
                            result.CandidateBlobCount++;
                            continue;
                        }

                        result.FreedBytes += len;
                        File.Delete(path);
                        result.DeletedLegacyCount++;
                    }
                    catch
                    {
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// A fixed folder under local application data, independent of the vault root and of
    /// relocation.
    /// </summary>
    public static string GetLegacySchematicOriginsDir()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ALVOFEN-LORVARA",
            "SchematicOrigins");
    }

    /// <summary>
    /// Builds a UI view from one asset entry; BindingCount and PresentationPath come from the
    /// manifest that was passed in.
    /// </summary>
    private static PictureVaultAssetView ToView(PictureVaultAssetEntry a, string abs, string docGuid, PictureVaultManifest manifest)
    {
        return new PictureVaultAssetView
        {
            AssetId = a.AssetId,
            OriginKind = a.OriginKind,
            SourcePath = a.SourcePath,
            CreatedAt = a.CreatedAt,
            AbsolutePath = abs,
            DocumentGuid = docGuid,
            PresentationPath = manifest?.PresentationPath,
            BindingCount = CountBindings(manifest, a.AssetId),
            ChainRole = DescribeChainRole(a.OriginKind)
        };
    }

    /// <summary>
    /// Matches ignoring case; an unknown kind is shown as-is, and a null or empty kind gets the
    /// generic label.
    /// </summary>
    private static string DescribeChainRole(string originKind)
    {
        switch ((originKind ?? string.Empty).ToLowerInvariant())
        {
            case "import":
                return "导入原图";
            case "capture":
                return "捕获原图";
            case "precal":
                return "标定前";
            case "schematic":
                return "示意原图";
            default:
                return string.IsNullOrEmpty(originKind) ? "底片" : originKind;
        }
    }

    /// <summary>
    /// Blank ids are skipped, so shapes without vault tags add nothing.
    /// </summary>
    private static void AddId(HashSet<string> set, string id)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            set.Add(id);
        }
    }

    /// <summary>
    /// Mirrors the tree by replacing the source prefix in each path. All folders are created first,
    /// then every file is copied with overwrite.
    /// </summary>
    private static void CopyDirectoryIfExists(string src, string dst)
    {
        if (!Directory.Exists(src))
        {
            return;
        }

        Directory.CreateDirectory(dst);
        foreach (var dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(dir.Replace(src, dst));
        }

        foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            var target = file.Replace(src, dst);
            var dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.Copy(file, target, overwrite: true);
        }
    }

    /// <summary>按 assetId 在库中定位 blob 文件（依次尝试常见扩展名）。</summary>
    public static bool TryResolveBlobPath(string assetId, out string absolutePath)
    {
        absolutePath = null;
        if (string.IsNullOrWhiteSpace(assetId))
        {
            return false;
        }

        // The root is read on every call, so after relocation ids resolve against the new root.
        var root = GetEffectiveVaultRoot();
        var commonExtensions = new[] { ".png", ".emf", ".wmf", ".tif", ".tiff", ".jpg", ".jpeg", ".bmp", ".gif", ".webp" };
        foreach (var ext in commonExtensions)
        {
            var rel = BuildRelativeBlobPath(assetId, ext);
            var candidate = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(candidate))
            {
                absolutePath = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>校验 blob 文件是否与 manifest 中记录的 SHA256（assetId）一致。</summary>
    public static bool VerifyBlobIntegrity(string assetId, string absolutePath)
    {
        // An asset id is the lowercase hex SHA-256 of its blob, so the blob is intact when
        // rehashing gives the same string, ignoring case.
        if (string.IsNullOrWhiteSpace(assetId) || string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath))
        {
            return false;
        }

        try
        {
            var actual = ComputeSha256Hex(absolutePath);
            return string.Equals(actual, assetId, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Moves every binding on this slide from the old shape id to the new one. A blank assetId
    /// keeps each binding's asset, and the event is saved even when nothing matched.
    /// </summary>
    public static void RebindShapeAfterReplace(Presentation presentation, Slide slide, int oldShapeId, int newShapeId, string assetId)
    {
        if (presentation == null || slide == null || oldShapeId == newShapeId)
        {
            return;
        }

        try
        {
            var docGuid = PictureDocumentVaultHelper.GetOrCreateDocumentGuid(presentation);
            var manifest = LoadManifest(docGuid, presentation);
            var slideIndex = slide.SlideIndex;
            for (var i = 0; i < manifest.Bindings.Count; i++)
            {
                var b = manifest.Bindings[i];
                if (b.SlideIndex == slideIndex && b.ShapeId == oldShapeId)
                {
                    b.ShapeId = newShapeId;
                    if (!string.IsNullOrWhiteSpace(assetId))
                    {
                        b.AssetId = assetId;
                    }

                    b.BoundAt = UtcNowIso();
                }
            }

            AppendEvent(manifest, "shape_replace", assetId, "old=" + oldShapeId + ",new=" + newShapeId);
            SaveManifest(manifest, docGuid);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Points the shape's binding at assetId (or adds one) and logs the restore; a null slide or
    /// shape throws inside the try and nothing is saved.
    /// </summary>
    public static void RecordRestoreToOrigin(Presentation presentation, Slide slide, Shape shape, string assetId)
    {
        if (presentation == null)
        {
            return;
        }

        try
        {
            var docGuid = PictureDocumentVaultHelper.GetOrCreateDocumentGuid(presentation);
            var manifest = LoadManifest(docGuid, presentation);
            UpsertBinding(manifest, slide.SlideIndex, shape.Id, assetId);
            AppendEvent(manifest, "restore_to_origin", assetId, null);
            SaveManifest(manifest, docGuid);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shared ingest path that every public ingest method uses. It returns false and a null assetId
    /// on any refusal or failure.
    /// </summary>
    private static bool TryIngestFile(
        Presentation presentation,
        Slide slide,
        Shape shape,
        string sourceFilePath,
        string originKind,
        string originalSourcePath,
        bool setAsOriginAsset,
        bool setAsPrecalAsset,
        bool forceBackup,
        out string assetId)
    {
        assetId = null;
        // The backup switch gates ingest; only forced callers, such as the schematic path, bypass
        // it.
        if (!forceBackup && !PictureVaultSettingsStore.IsBackupEnabled())
        {
            return false;
        }

        if (presentation == null || string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
        {
            return false;
        }

        // A shape without its slide is refused, because the binding needs the slide index.
        if (shape != null && slide == null)
        {
            return false;
        }

        try
        {
            // The content hash becomes the asset id, so identical files from different sources
            // share one asset.
            var sha = ComputeSha256Hex(sourceFilePath);
            var ext = Path.GetExtension(sourceFilePath);
            // A missing extension defaults to .png, and extensions are lowercased, so "A.JPG" is
            // stored as ".jpg".
            if (string.IsNullOrEmpty(ext))
            {
                ext = ".png";
            }
            else
            {
                ext = ext.ToLowerInvariant();
            }

            // For a hash starting "3f" and ".png", this gives "blobs/3f/3f….png" relative to the
            // root.
            var rel = BuildRelativeBlobPath(sha, ext);
            var absolute = Path.Combine(GetEffectiveVaultRoot(), rel.Replace('/', Path.DirectorySeparatorChar));
            var parent = Path.GetDirectoryName(absolute);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Identical content with the same extension is copied only once. The same bytes under
            // a different extension produce a second file with the same hash name.
            if (!File.Exists(absolute))
            {
                File.Copy(sourceFilePath, absolute, overwrite: false);
            }

            var docGuid = PictureDocumentVaultHelper.GetOrCreateDocumentGuid(presentation);
            var manifest = LoadManifest(docGuid, presentation);
            // An existing entry is matched by hash and kept as-is, so its first OriginKind and
            // SourcePath win over later ingests.
            var existing = manifest.Assets.FirstOrDefault(asset => string.Equals(asset.Sha256, sha, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                existing = new PictureVaultAssetEntry
                {
                    AssetId = sha,
                    Sha256 = sha,
                    VaultRelativePath = rel,
                    OriginKind = originKind ?? "unknown",
                    SourcePath = originalSourcePath ?? sourceFilePath,
                    CreatedAt = UtcNowIso()
                };
                manifest.Assets.Add(existing);
            }

            if (slide != null && shape != null)
            {
                // The binding is recorded only when both slide and shape are present; vault-only
                // ingest adds just the asset entry.
                UpsertBinding(manifest, slide.SlideIndex, shape.Id, sha);
            }

            // An ingest event is logged on every call, including repeat ingests of content already
            // stored.
            AppendEvent(manifest, "ingest", sha, originKind);
            SaveManifest(manifest, docGuid);

            // Tags are written after the manifest is saved; either flag can be set, and a shape
            // with neither flag keeps its tags unchanged.
            if (shape != null)
            {
                if (setAsOriginAsset)
                {
                    PictureVaultTags.SetAssetId(shape, sha);
                }

                if (setAsPrecalAsset)
                {
                    PictureVaultTags.SetPrecalAssetId(shape, sha);
                }
            }

            assetId = sha;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Counts bindings to assetId in one manifest, ignoring case; a null manifest, null bindings or
    /// a blank id gives 0.
    /// </summary>
    private static int CountBindings(PictureVaultManifest manifest, string assetId)
    {
        if (manifest?.Bindings == null || string.IsNullOrWhiteSpace(assetId))
        {
            return 0;
        }

        var count = 0;
        foreach (var binding in manifest.Bindings)
        {
            if (binding != null && string.Equals(binding.AssetId, assetId, StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Returns a forward-slash path that callers convert to the platform separator; ids shorter
    /// than two characters use the prefix "00".
    /// </summary>
    private static string BuildRelativeBlobPath(string sha256Hex, string extension)
    {
        var prefix = sha256Hex.Length >= 2 ? sha256Hex.Substring(0, 2) : "00";
        return "blobs/" + prefix + "/" + sha256Hex + extension;
    }

    /// <summary>
    /// Keeps at most one binding per (slide index, shape id) by updating the first match. It
    /// expects a non-null Bindings list, which LoadManifest guarantees.
    /// </summary>
    private static void UpsertBinding(PictureVaultManifest manifest, int slideIndex, int shapeId, string assetId)
    {
        if (manifest == null || string.IsNullOrWhiteSpace(assetId))
        {
            return;
        }

        for (var i = 0; i < manifest.Bindings.Count; i++)
        {
            var b = manifest.Bindings[i];
            if (b.SlideIndex == slideIndex && b.ShapeId == shapeId)
            {
                b.AssetId = assetId;
                b.BoundAt = UtcNowIso();
                return;
            }
        }

        manifest.Bindings.Add(new PictureVaultBindingEntry
        {
            SlideIndex = slideIndex,
            ShapeId = shapeId,
            AssetId = assetId,
            BoundAt = UtcNowIso()
        });
    }

    /// <summary>
    /// Appends a timestamped event and caps the log size. Events are never edited, only trimmed
    /// from the oldest end.
    /// </summary>
    private static void AppendEvent(PictureVaultManifest manifest, string op, string assetId, string detail)
    {
        if (manifest == null)
        {
            return;
        }

        if (manifest.Events == null)
        {
            manifest.Events = new List<PictureVaultEventEntry>();
        }

        manifest.Events.Add(new PictureVaultEventEntry
        {
            At = UtcNowIso(),
            Op = op,
            AssetId = assetId,
            Detail = detail
        });

        // Once the log passes 5000 entries, it is cut to the newest 4000; at 5001 entries, 1001
        // are removed. The trim therefore runs about once per thousand events.
        if (manifest.Events.Count > 5000)
        {
            manifest.Events.RemoveRange(0, manifest.Events.Count - 4000);
        }
    }

    /// <summary>
    /// A missing file yields an empty manifest; an existing file that cannot be parsed throws.
    /// Either way the header fields are refreshed and null lists are replaced with empty ones.
    /// </summary>
    private static PictureVaultManifest LoadManifest(string docGuid, Presentation presentation)
    {
        var path = GetManifestPath(docGuid);
        PictureVaultManifest manifest;
        if (File.Exists(path))
        {
            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
                var serializer = new DataContractJsonSerializer(typeof(PictureVaultManifest));
                // A manifest that cannot be read or parsed raises to the caller, so the file is
                // not overwritten with an empty manifest.
                manifest = (PictureVaultManifest)serializer.ReadObject(ms) ?? new PictureVaultManifest();
            }
            catch
            {
                throw;
            }
        }
        else
        {
            manifest = new PictureVaultManifest();
        }

        manifest.SchemaVersion = CurrentSchemaVersion;
        manifest.DocumentGuid = docGuid;
        // The path is refreshed from the presentation on every load, so the next save records
        // where the document currently lives.
        manifest.PresentationPath = PictureDocumentVaultHelper.TryGetPresentationPath(presentation);
        if (manifest.Assets == null)
        {
            manifest.Assets = new List<PictureVaultAssetEntry>();
        }

        if (manifest.Bindings == null)
        {
            manifest.Bindings = new List<PictureVaultBindingEntry>();
        }

        if (manifest.Events == null)
        {
            manifest.Events = new List<PictureVaultEventEntry>();
        }

        return manifest;
    }

    /// <summary>
    /// Serializes the whole manifest to memory first, then replaces the file's entire content in
    /// one write.
    /// </summary>
    private static void SaveManifest(PictureVaultManifest manifest, string docGuid)
    {
        var dir = Path.Combine(GetEffectiveVaultRoot(), "manifests");
        Directory.CreateDirectory(dir);
        var path = GetManifestPath(docGuid);
        using (var ms = new MemoryStream())
        {
            var serializer = new DataContractJsonSerializer(typeof(PictureVaultManifest));
            serializer.WriteObject(ms, manifest);
            File.WriteAllText(path, Encoding.UTF8.GetString(ms.ToArray()), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Each document maps to one file, "&lt;guid&gt;.json", under the current root's manifests
    /// folder.
    /// </summary>
    private static string GetManifestPath(string docGuid)
    {
        return Path.Combine(GetEffectiveVaultRoot(), "manifests", docGuid + ".json");
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters, two per byte of
    /// the 32-byte hash.
    /// </summary>
    private static string ComputeSha256Hex(string filePath)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(filePath))
        {
            var hash = sha.ComputeHash(stream);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// The "o" format gives a round-trippable ISO 8601 UTC timestamp ending in "Z".
    /// </summary>
    private static string UtcNowIso()
    {
        return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Deletion errors are swallowed, so cleanup never throws; an empty or already missing path is
    /// ignored.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
