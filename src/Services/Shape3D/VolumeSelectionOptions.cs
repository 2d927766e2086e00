/*
 * Holds mutable settings for selecting a 3D volume: a mode, a size, a center point, per-axis
 * extents, an inner radius, a Z range and optional per-axis rotation ranges, all with default
 * values.
 */
using System.Windows.Forms;

namespace EVNERIA.Services.Shape3D
{
    internal sealed class VolumeSelectionOptions
    {
        /// <summary>
        /// Mode has no initializer, so it starts as the enum's zero value.
        /// </summary>
        public VolumeSelectionMode Mode { get; set; }

        public float Size { get; set; } = 50.0f;

        public float CenterX { get; set; } = 0.0f;
        public float CenterY { get; set; } = 0.0f;
        public float CenterZ { get; set; } = 0.0f;

        public float SizeX { get; set; } = 100.0f;
        public float SizeY { get; set; } = 100.0f;
        public float SizeZ { get; set; } = 100.0f;

        public float InnerRadius { get; set; } = 0.0f;

        public float ZMin { get; set; } = 0.0f;
        public float ZMax { get; set; } = 100.0f;

        /// <summary>
        /// By default only the X rotation flag is on, and each axis range spans 0 to 360.
        /// </summary>
        public bool UseRotationX { get; set; } = true;
        public bool UseRotationY { get; set; } = false;
        public bool UseRotationZ { get; set; } = false;
        public float RxMin { get; set; } = 0.0f;
        public float RxMax { get; set; } = 360.0f;
        public float RyMin { get; set; } = 0.0f;
        public float RyMax { get; set; } = 360.0f;
        public float RzMin { get; set; } = 0.0f;
        public float RzMax { get; set; } = 360.0f;
    }
}
