/*
 * Keeps an ordered list of adjustment kinds in a comma-separated tag on a PowerPoint picture, and
 * replays those kinds in that order on one image buffer so that each step works on the previous
 * step's output. LoadOrder reads the tag. When the tag is absent, it instead discovers the kinds
 * that have stored parameters, in a fixed order. PushKind, RemoveKind, SaveOrder and ClearOrder
 * rewrite the tag. ApplyKindInPlace loads one kind's parameters through SchematicAdjustStore and
 * dispatches to its pixel operation; blur-type kinds run inside a premultiplied-alpha wrapper.
 * RebuildFromOrigin reads the source PNG, replays the whole stack, writes a temporary PNG and
 * swaps it in for the picture on the slide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OpenCvSharp;
using PptPicture = Microsoft.Office.Interop.PowerPoint.Shape;
using Slide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services.Schematic
{
    /// <summary>同一张图上多次后期处理的有序列表；保存时按顺序在同一 PNG 上连续运算（PS 式叠加）。</summary>
    internal static class SchematicAdjustStackService
    {
        /// <summary>
        /// Tag that holds the kind order. An empty value is an explicit empty stack, while a
        /// missing tag makes LoadOrder fall back to DefaultDiscoverOrder.
        /// </summary>
        internal const string TagStack = "EVNERIA_ADJ_STACK";

        /// <summary>没有栈 Tag 时，按此顺序查找已存参数的种类。</summary>
        private static readonly string[] DefaultDiscoverOrder = new[]
        {
            SchematicAdjustStore.Kind.Levels,
            SchematicAdjustStore.Kind.Curves,
            SchematicAdjustStore.Kind.Grade,
            SchematicAdjustStore.Kind.HueSat,
            SchematicAdjustStore.Kind.ColorBalance,
            SchematicAdjustStore.Kind.Sharpen,
            SchematicAdjustStore.Kind.Blur,
            SchematicAdjustStore.Kind.LensBlur,
            SchematicAdjustStore.Kind.MotionBlur,
            SchematicAdjustStore.Kind.Vignette,
            SchematicAdjustStore.Kind.Noise,
            SchematicAdjustStore.Kind.InnerGlow,
        };

        /// <summary>
        /// Maps a kind to its UI label. The switch compares the lower-cased input against the
        /// lower-case Kind constants, so "Levels" and "levels" give the same label. An unknown kind
        /// is returned unchanged, and null returns "?".
        /// </summary>
        public static string DisplayName(string kind)
        {
            switch ((kind ?? string.Empty).ToLowerInvariant())
            {
                case SchematicAdjustStore.Kind.Levels:
                    return "色阶";
                case SchematicAdjustStore.Kind.Curves:
                    return "曲线";
                case SchematicAdjustStore.Kind.Grade:
                    return "统一色调";
                case SchematicAdjustStore.Kind.HueSat:
                    return "色相/饱和度";
                case SchematicAdjustStore.Kind.ColorBalance:
                    return "色彩平衡";
                case SchematicAdjustStore.Kind.Sharpen:
                    return "锐化";
                case SchematicAdjustStore.Kind.Blur:
                    return "高斯模糊";
                case SchematicAdjustStore.Kind.LensBlur:
                    return "镜头模糊";
                case SchematicAdjustStore.Kind.MotionBlur:
                    return "动感模糊";
                case SchematicAdjustStore.Kind.Vignette:
                    return "暗角";
                case SchematicAdjustStore.Kind.Noise:
                    return "添加杂色";
                case SchematicAdjustStore.Kind.InnerGlow:
                    return "内发光";
                // Dof and OuterGlow have labels here but no branch in ApplyKindInPlace and no
                // place in DefaultDiscoverOrder, so replaying the stack passes over them.
                case SchematicAdjustStore.Kind.Dof:
                    return "景深";
                case SchematicAdjustStore.Kind.OuterGlow:
                    return "外发光";
                default:
                    return kind ?? "?";
            }
        }

        /// <summary>
        /// Returns the kinds in stored order, without duplicates; a null shape gives an empty list.
        /// Example: the tag "levels; Curves,,levels" yields ["levels", "Curves"].
        /// </summary>
        public static List<string> LoadOrder(PptPicture shape)
        {
            var order = new List<string>();
            if (shape == null)
                return order;
            string csv = TryGetTag(shape, TagStack);
            // An empty stack tag, as ClearOrder leaves it, is an empty stack.
            if (csv != null)
            {
                // Both ',' and ';' separate entries. RemoveEmptyEntries drops the gaps in ",,",
                // and Trim plus the length check drops entries that are only spaces.
                foreach (string p in csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string k = p.Trim();
                    if (k.Length == 0)
                        continue;
                    // Duplicates are compared ignoring case. The first occurrence wins and keeps
                    // the casing it was written with.
                    if (order.Any(x => string.Equals(x, k, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    order.Add(k);
                }
                return order;
            }

            // Reached only when TryGetTag returns null, which happens for a missing tag and also
            // when reading the tags throws. Every kind with a non-empty stored parameter set is
            // listed in the fixed discovery order, which need not be the order in which the
            // adjustments were made.
            foreach (string k in DefaultDiscoverOrder)
            {
                var p = SchematicAdjustStore.TryLoad(shape, k);
                if (p != null && p.Count > 0)
                    order.Add(k);
            }
            return order;
        }

        /// <summary>
        /// Joins the trimmed, non-blank kinds with commas; for example ["levels", " curves ", ""]
        /// becomes "levels,curves". Duplicates are not removed here; LoadOrder drops them on read.
        /// </summary>
        public static void SaveOrder(PptPicture shape, IList<string> order)
        {
            if (shape == null)
                return;
            if (order == null || order.Count == 0)
            {
                // An empty value is written rather than nothing, so that LoadOrder sees an empty
                // stack instead of running discovery.
                SchematicPictureIo.SetTag(shape, TagStack, string.Empty);
                return;
            }
            var sb = new StringBuilder();
            for (int i = 0; i < order.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(order[i]))
                    continue;
                if (sb.Length > 0)
                    sb.Append(',');
                sb.Append(order[i].Trim());
            }
            SchematicPictureIo.SetTag(shape, TagStack, sb.ToString());
        }

        /// <summary>
        /// Appends the kind at the end unless it is already present (ignoring case). A kind that is
        /// already in the stack keeps its position. If no tag existed yet, the discovered order is
        /// saved together with the new kind, which makes the discovered order explicit.
        /// </summary>
        public static void PushKind(PptPicture shape, string kind)
        {
            if (shape == null || string.IsNullOrWhiteSpace(kind))
                return;
            var order = LoadOrder(shape);
            if (!order.Any(k => string.Equals(k, kind, StringComparison.OrdinalIgnoreCase)))
                order.Add(kind);
            SaveOrder(shape, order);
        }

        /// <summary>
        /// Removes every case-insensitive match from the order only; the kind's parameter tag stays
        /// on the shape. Removing the last kind writes an empty tag, so discovery does not bring
        /// back kinds whose parameters remain.
        /// </summary>
        public static void RemoveKind(PptPicture shape, string kind)
        {
            if (shape == null || string.IsNullOrWhiteSpace(kind))
                return;
            var order = LoadOrder(shape);
            order.RemoveAll(k => string.Equals(k, kind, StringComparison.OrdinalIgnoreCase));
            SaveOrder(shape, order);
        }

        /// <summary>
        /// Empties the order only; the parameter tags of each kind are left in place.
        /// </summary>
        public static void ClearOrder(PptPicture shape)
        {
            if (shape == null)
                return;
            SchematicPictureIo.SetTag(shape, TagStack, string.Empty);
        }

        /// <summary>按栈顺序在内存里重算（不建新图）。</summary>
        public static void ReplayAllInPlace(Mat bgr, PptPicture shape, Mat alpha = null)
        {
            if (bgr == null || bgr.Empty() || shape == null)
                return;
            // Each kind mutates bgr in turn, so order changes the result: levels followed by blur
            // differs from blur followed by levels. The same alpha Mat is passed to every step,
            // and convolution steps blur it in place, so later steps see the updated alpha.
            foreach (string k in LoadOrder(shape))
                ApplyKindInPlace(bgr, shape, k, alpha);
        }

        /// <summary>按种类读取 Tag 上的参数并原地运算；卷积类在预乘域算，避免透明处发黑。</summary>
        public static void ApplyKindInPlace(Mat bgr, PptPicture shape, string kind, Mat alpha = null)
        {
            // Does nothing when no parameters are stored for the kind, and also for any kind
            // without a case below.
            if (bgr == null || bgr.Empty() || shape == null || string.IsNullOrEmpty(kind))
                return;
            var p = SchematicAdjustStore.TryLoad(shape, kind);
            if (p == null || p.Count == 0)
                return;
            // Lower-casing lets entries such as "Curves" from the stack tag match the lower-case
            // Kind constants.
            string k = kind.ToLowerInvariant();
            switch (k)
            {
                case SchematicAdjustStore.Kind.Blur:
                {
                    // Each Get call returns its default (here a sigma of 2.5) when the key is
                    // missing, empty or unparsable.
                    float sigma = SchematicAdjustStore.GetFloat(p, "sigma", 2.5f);
                    ApplyConvolutionPreservingAlpha(bgr, alpha, m => SchematicPictureIo.GaussianBlurInPlace(m, sigma));
                    break;
                }
                // Vignette, like every other non-blur kind, works directly on bgr. Only Blur,
                // MotionBlur and LensBlur go through the alpha wrapper.
                case SchematicAdjustStore.Kind.Vignette:
                {
                    float am = SchematicAdjustStore.GetFloat(p, "amount", 50f);
                    float mid = SchematicAdjustStore.GetFloat(p, "mid", 50f);
                    float rnd = SchematicAdjustStore.GetFloat(p, "round", 0f);
                    float fth = SchematicAdjustStore.GetFloat(p, "feather", 50f);
                    SchematicPictureIo.ApplyVignetteInPlace(bgr, am, mid, rnd, fth);
                    break;
                }
                case SchematicAdjustStore.Kind.MotionBlur:
                {
                    float ang = SchematicAdjustStore.GetFloat(p, "angle", 0f);
                    int len = SchematicAdjustStore.GetInt(p, "len", 18);
                    ApplyConvolutionPreservingAlpha(bgr, alpha, m => SchematicPictureIo.MotionBlurInPlace(m, ang, len));
                    break;
                }
                case SchematicAdjustStore.Kind.Noise:
                {
                    float nam = SchematicAdjustStore.GetFloat(p, "amount", 12f);
                    bool ng = SchematicAdjustStore.GetBool(p, "gauss", true);
                    bool nm = SchematicAdjustStore.GetBool(p, "mono", false);
                    SchematicPictureIo.AddNoiseInPlace(bgr, nam, ng, nm);
                    break;
                }
                case SchematicAdjustStore.Kind.Sharpen:
                {
                    // The "hp" flag chooses between a high-pass overlay and an unsharp mask. Both
                    // read "radius" and "amount", but with different defaults (2 and 1 for
                    // high-pass, 1.5 and 1 for the mask).
                    if (SchematicAdjustStore.GetBool(p, "hp", false))
                    {
                        float hr = SchematicAdjustStore.GetFloat(p, "radius", 2f);
                        float ha = SchematicAdjustStore.GetFloat(p, "amount", 1f);
                        SchematicProPictureOps.HighPassOverlayInPlace(bgr, hr, ha);
                    }
                    else
                    {
                        float usa = SchematicAdjustStore.GetFloat(p, "amount", 1f);
                        float us_r = SchematicAdjustStore.GetFloat(p, "radius", 1.5f);
                        int ust = SchematicAdjustStore.GetInt(p, "thr", 0);
                        SchematicProPictureOps.UnsharpMaskInPlace(bgr, usa, us_r, ust);
                    }
                    break;
                }
                case SchematicAdjustStore.Kind.Grade:
                {
                    float gt = SchematicAdjustStore.GetFloat(p, "t", 0f);
                    float gti = SchematicAdjustStore.GetFloat(p, "ti", 0f);
                    float ge = SchematicAdjustStore.GetFloat(p, "e", 0f);
                    float gc = SchematicAdjustStore.GetFloat(p, "c", 0f);
                    float gs = SchematicAdjustStore.GetFloat(p, "s", 0f);
                    SchematicProPictureOps.ColorGradeInPlace(bgr, gt, gti, ge, gc, gs);
                    break;
                }
                case SchematicAdjustStore.Kind.HueSat:
                    SchematicProPictureOps.ApplyHueSaturationFromParams(bgr, p);
                    break;
                case SchematicAdjustStore.Kind.ColorBalance:
                {
                    float scr = SchematicAdjustStore.GetFloat(p, "scr", 0f);
                    float smg = SchematicAdjustStore.GetFloat(p, "smg", 0f);
                    float syb = SchematicAdjustStore.GetFloat(p, "syb", 0f);
                    float mcr = SchematicAdjustStore.GetFloat(p, "mcr", 0f);
                    float mmg = SchematicAdjustStore.GetFloat(p, "mmg", 0f);
                    float myb = SchematicAdjustStore.GetFloat(p, "myb", 0f);
                    float hcr = SchematicAdjustStore.GetFloat(p, "hcr", 0f);
                    float hmg = SchematicAdjustStore.GetFloat(p, "hmg", 0f);
                    float hyb = SchematicAdjustStore.GetFloat(p, "hyb", 0f);
                    bool pl = SchematicAdjustStore.GetBool(p, "pl", true);
                    SchematicProPictureOps.ColorBalanceInPlace(bgr, scr, smg, syb, mcr, mmg, myb, hcr, hmg, hyb, pl);
                    break;
                }
                case SchematicAdjustStore.Kind.Levels:
                {
                    float fb = SchematicAdjustStore.GetFloat(p, "black", 0f);
                    // A missing key gives the identity-like defaults: black 0, white 255, gamma 1,
                    // channel "RGB".
                    float fw = SchematicAdjustStore.GetFloat(p, "white", 255f);
                    float fg = SchematicAdjustStore.GetFloat(p, "gamma", 1f);
                    string ch = SchematicAdjustStore.GetString(p, "ch", "RGB");
                    SchematicProPictureOps.LevelsInPlace(bgr, fb, fw, fg, ch);
                    break;
                }
                case SchematicAdjustStore.Kind.Curves:
                {
                    // The master curve reads "pts_rgb" and falls back to "pts" when that key is
                    // missing or empty, since GetString returns the null fallback for an empty
                    // value.
                    byte[] g8 = SchematicCurvesLut.FromPointsCsv(
                        SchematicAdjustStore.GetString(p, "pts_rgb", null) ?? SchematicAdjustStore.GetString(p, "pts", null));
                    byte[] rb = SchematicCurvesLut.FromPointsCsv(SchematicAdjustStore.GetString(p, "pts_r", null));
                    byte[] gb = SchematicCurvesLut.FromPointsCsv(SchematicAdjustStore.GetString(p, "pts_g", null));
                    byte[] bb = SchematicCurvesLut.FromPointsCsv(SchematicAdjustStore.GetString(p, "pts_b", null));
                    SchematicProPictureOps.CurvesMultiChannelInPlace(bgr, g8, rb, gb, bb);
                    break;
                }
                case SchematicAdjustStore.Kind.LensBlur:
                {
                    int io = SchematicAdjustStore.GetInt(p, "iris", 0);
                    // Maps the iris index to a number of sides: 1 gives 8, 2 gives 5, 3 gives 12,
                    // and any other value, including the default 0, gives 6.
                    int sides = io == 3 ? 12 : (io == 2 ? 5 : (io == 1 ? 8 : 6));
                    float lr = SchematicAdjustStore.GetFloat(p, "radius", 8f);
                    // "spec" is stored as an integer percentage; the default 45 becomes 0.45.
                    float spec = SchematicAdjustStore.GetInt(p, "spec", 45) / 100f;
                    ApplyConvolutionPreservingAlpha(bgr, alpha, m =>
                    {
                        // The wrapper also calls this lambda on the alpha plane. A Mat with fewer
                        // than 3 channels gets a Gaussian blur of the same radius instead of the
                        // lens blur.
                        if (m.Channels() >= 3)
                            SchematicProPictureOps.LensBlurInPlace(m, lr, sides, spec);
                        else
                            SchematicPictureIo.GaussianBlurInPlace(m, lr);
                    });
                    break;
                }
                case SchematicAdjustStore.Kind.InnerGlow:
                {
                    // GetInt parses plain decimal integers, so the colour must be stored as
                    // decimal text. The default 0x66CCFF is 6737151.
                    int rgb = SchematicAdjustStore.GetInt(p, "rgb", 0x66CCFF);
                    float sz = SchematicAdjustStore.GetFloat(p, "size", 36f);
                    // "op" is a percentage; the default 70 becomes 0.7.
                    float op = SchematicAdjustStore.GetFloat(p, "op", 70f) / 100f;
                    bool edge = SchematicAdjustStore.GetBool(p, "edge", true);
                    bool subj = SchematicAdjustStore.GetBool(p, "subject", false);
                    SchematicProPictureOps.InnerGlowInPlace(bgr, rgb, sz, op, edge, subj);
                    break;
                }
            }
        }

        /// <summary>对带透明度的图：先按 alpha 预乘再做卷积（alpha 同样卷积），之后逆预乘，避免透明边缘发黑。</summary>
        private static void ApplyConvolutionPreservingAlpha(Mat bgr, Mat alpha, Action<Mat> op)
        {
            if (op == null)
                return;
            // If there is no alpha, or its size differs from the image, the operation runs
            // straight on bgr with no premultiplication.
            if (alpha == null || alpha.Empty() || alpha.Size() != bgr.Size())
            {
                op(bgr);
                return;
            }
            // Colour is premultiplied before convolving so that transparent pixels add no colour
            // to their neighbours. Alpha is convolved with the same operation, so the
            // unpremultiply works against matching coverage. This alters the caller's alpha Mat in
            // place.
            SchematicPictureIo.PremultiplyRgbInPlace(bgr, alpha);
            op(bgr);
            op(alpha);
            SchematicPictureIo.UnpremultiplyRgbInPlace(bgr, alpha);
        }

        /// <summary>按调整栈从源图完整重算，并替换为新图。</summary>
        public static PptPicture RebuildFromOrigin(PptPicture pic)
        {
            // Returns null for a null picture, for a parent that is not a Slide, or for an empty
            // source image. It throws when the stack is empty.
            if (pic == null)
                return null;
            Slide slide = pic.Parent as Slide;
            if (slide == null)
                return null;

            var order = LoadOrder(pic);
            // The message asks the user to apply at least one adjustment first, because there is
            // no adjustment stack to recompute.
            if (order.Count == 0)
                throw new InvalidOperationException("当前图片没有可重算的调整栈。请先做一次后期处理。");

            string srcPng = SchematicOriginStore.ResolveSourcePngForProcess(pic);
            // The origin tag for the new picture prefers the stored origin path and otherwise uses
            // the resolved source PNG.
            string origin = SchematicOriginStore.TryGetOriginPath(pic) ?? srcPng;

            // The GUID gives each rebuild its own temporary file. The outer finally deletes that
            // file on every exit path, including early returns and exceptions.
            string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "evneria_stack_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                // Writes the loaded order back before replaying. A discovered order therefore
                // becomes an explicit, de-duplicated tag, and that tag is what ReplayAllInPlace
                // reloads.
                SaveOrder(pic, order);
                Mat al = null;
                try
                {
                    // The alpha plane comes out through the out parameter rather than the using
                    // block, so the inner finally disposes it separately.
                    using (var m = SchematicPictureIo.ReadForProcess(srcPng, out al))
                    {
                        // Returning here still runs both finally blocks: alpha is disposed and the
                        // temporary file is deleted.
                        if (m.Empty())
                            return null;
                        ReplayAllInPlace(m, pic, al);
                        SchematicPictureIo.WritePngPreservingAlpha(tmp, m, al);
                    }
                }
                finally
                {
                    al?.Dispose();
                }

                // The temporary PNG replaces the picture on the slide. From here on, the returned
                // shape is the one to use.
                var np = SchematicPictureIo.ReplacePictureKeepBox(slide, pic, tmp, 0, 0, 0, 0);
                // The origin and effect tags are written only when a new shape exists and an
                // origin path was found.
                if (np != null && !string.IsNullOrEmpty(origin))
                {
                    SchematicPictureIo.SetTag(np, "EVNERIA_SCHEMATIC_ORIGIN", origin);
                    SchematicPictureIo.SetTag(np, "EVNERIA_SCHEMATIC_FX", "adjust_stack");
                }

                return np;
            }
            finally
            {
                SchematicPictureIo.TryDelete(tmp);
            }
        }

        /// <summary>
        /// Scans the 1-based Tags collection for a case-insensitive name match. Any exception
        /// raised while reading the tags is swallowed and yields null, which LoadOrder treats as a
        /// missing tag.
        /// </summary>
        private static string TryGetTag(PptPicture shape, string name)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name))
                return null;
            try
            {
                for (int i = 1; i <= shape.Tags.Count; i++)
                {
                    if (string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                        return shape.Tags.Value(i);
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
