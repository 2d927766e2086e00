/*
 * Holds the settings for an offline render and the counts a render reports back.
 * OfflineRenderOptions turns its Quality level into concrete numbers such as sample counts, pixel
 * sizes, supersampling and mesh divisions. Its Clone and Normalize are used together by the
 * material factory and post-process to get a clamped private copy. OfflineRenderResult carries the
 * included and skipped shape counts, pixel size and layout of a finished render.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D.Offline
{
    /// <summary>
    /// 离线渲染参数（与 GUI 分离，便于后续接入 GPU/路径追踪引擎）
    /// </summary>
    internal sealed class OfflineRenderOptions
    {
        public bool SelectionOnly { get; set; } = true;

        public OfflineRenderEngine Engine { get; set; }

        public OfflineRenderQuality Quality { get; set; } = OfflineRenderQuality.High;

        public OfflineRenderCamera Camera { get; set; }

        public OfflineRenderLighting Lighting { get; set; } = OfflineRenderLighting.Studio;

        public OfflineRenderMaterial Material { get; set; } = OfflineRenderMaterial.Auto;

        public OfflineRenderLayout Layout { get; set; }

        public float Gloss { get; set; } = 0.62f;

        public float Metalness { get; set; } = 0.85f;

        public float OrbitYawDeg { get; set; }

        public float OrbitPitchDeg { get; set; }

        public float Framing { get; set; } = 1.15f;

        public float Exposure { get; set; } = 1.05f;

        public float Vignette { get; set; } = 0.18f;

        public float Contrast { get; set; } = 0.12f;

        public bool WhiteBackground { get; set; } = true;

        public bool GroundShadow { get; set; } = true;

        public int ShadowLayers { get; set; } = 3;

        public float InsertWidthCm { get; set; } = 16f;

        public int MaxShapes { get; set; } = 400;

        /// <summary>
        /// Each Resolve method reads only Quality; the default branch covers any value other than
        /// Draft, High and Ultra, including a level declared between them.
        /// </summary>
        public int ResolvePathTraceSpp()
        {
            switch (Quality)
            {
                case OfflineRenderQuality.Draft: return 4;
                case OfflineRenderQuality.High: return 36;
                case OfflineRenderQuality.Ultra: return 64;
                default: return 16;
            }
        }

        public int ResolvePathTracePixelSize()
        {
            switch (Quality)
            {
                case OfflineRenderQuality.Draft: return 320;
                case OfflineRenderQuality.High: return 768;
                case OfflineRenderQuality.Ultra: return 1024;
                default: return 512;
            }
        }

        /// <summary>
        /// High pairs 1536 pixels with a supersample factor of 3, while the path-trace variant
        /// above uses 768 pixels for the same level.
        /// </summary>
        public int ResolvePixelSize()
        {
            switch (Quality)
            {
                case OfflineRenderQuality.Draft: return 512;
                case OfflineRenderQuality.High: return 1536;
                case OfflineRenderQuality.Ultra: return 2048;
                default: return 1024;
            }
        }

        public int ResolveSupersample()
        {
            switch (Quality)
            {
                case OfflineRenderQuality.Draft: return 1;
                case OfflineRenderQuality.High: return 3;
                case OfflineRenderQuality.Ultra: return 4;
                default: return 2;
            }
        }

        /// <summary>
        /// theta and phi are the two division counts of the generated mesh, growing from 22 by 16
        /// at Draft to 64 by 40 at Ultra.
        /// </summary>
        public void ResolveMeshDivisions(out int theta, out int phi)
        {
            switch (Quality)
            {
                case OfflineRenderQuality.Draft: theta = 22; phi = 16; return;
                case OfflineRenderQuality.High: theta = 48; phi = 32; return;
                case OfflineRenderQuality.Ultra: theta = 64; phi = 40; return;
                default: theta = 36; phi = 26; return;
            }
        }

        public OfflineRenderOptions Clone()
        {
            // A shallow copy is a full copy here because every property is a bool, number or enum.
            return (OfflineRenderOptions)MemberwiseClone();
        }

        /// <summary>
        /// Clamps every numeric setting into a fixed range and resets an out-of-range enum to its
        /// default; for example Framing 3.0 becomes 2.2 and OrbitPitchDeg 95 becomes 89. The enum
        /// checks compare against a first and last member, so they rely on the members in between
        /// being declared in that order.
        /// </summary>
        public void Normalize()
        {
            InsertWidthCm = Math.Max(4f, Math.Min(32f, InsertWidthCm));
            MaxShapes = Math.Max(1, Math.Min(1200, MaxShapes));
            OrbitYawDeg = Math.Max(-180f, Math.Min(180f, OrbitYawDeg));
            OrbitPitchDeg = Math.Max(-89f, Math.Min(89f, OrbitPitchDeg));
            Framing = Math.Max(0.85f, Math.Min(2.2f, Framing));
            Exposure = Math.Max(0.55f, Math.Min(1.85f, Exposure));
            Vignette = Math.Max(0f, Math.Min(0.65f, Vignette));
            Contrast = Math.Max(0f, Math.Min(0.45f, Contrast));
            Gloss = Math.Max(0f, Math.Min(1f, Gloss));
            Metalness = Math.Max(0f, Math.Min(1f, Metalness));
            ShadowLayers = Math.Max(1, Math.Min(4, ShadowLayers));
            if (Quality < OfflineRenderQuality.Draft || Quality > OfflineRenderQuality.Ultra)
                Quality = OfflineRenderQuality.High;
            if (Camera < OfflineRenderCamera.Iso || Camera > OfflineRenderCamera.Perspective)
                Camera = OfflineRenderCamera.Iso;
            if (Lighting < OfflineRenderLighting.Soft || Lighting > OfflineRenderLighting.Studio)
                Lighting = OfflineRenderLighting.Studio;
            // An out-of-range material falls back to Auto, which makes ResolveKind read the
            // shape's own preset.
            if (Material < OfflineRenderMaterial.Matte || Material > OfflineRenderMaterial.Subsurface)
                Material = OfflineRenderMaterial.Auto;
            if (Layout < OfflineRenderLayout.Single || Layout > OfflineRenderLayout.Strip3)
                Layout = OfflineRenderLayout.Single;
            if (Engine < OfflineRenderEngine.Helix || Engine > OfflineRenderEngine.PathTrace)
                Engine = OfflineRenderEngine.Helix;
        }
    }

    /// <summary>
    /// Plain data filled in after a render; nothing here computes or checks the values.
    /// </summary>
    internal sealed class OfflineRenderResult
    {
        public int IncludedCount { get; set; }

        public int SkippedCount { get; set; }

        public int PixelSize { get; set; }

        public OfflineRenderLayout Layout { get; set; }
    }
}
