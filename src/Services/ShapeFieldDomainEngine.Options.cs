/*
 * Holds the settings for a shape field domain as settable auto-properties. Each starts at its
 * initializer (Rect kind, clamping on, smooth curve, noise frequency 3 and contrast 0.65, all
 * channels, guide drawn, heatmap resolution 18) or else at its type's default value. Callers can
 * take a separate copy through Clone. The engine's partial declaration here adds no members.
 */
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Windows;
using EVNERIA.Models;

namespace EVNERIA.Services {
	internal static partial class ShapeFieldDomainEngine {
	}

	internal sealed class ShapeFieldDomainOptions {
		public RandomizeDomainKind Kind {
			get;
			set;
		} = RandomizeDomainKind.Rect;

		public RandomizeDomainKind SecondaryKind {
			get;
			set;
		}

		public DomainBlendMode BlendMode {
			get;
			set;
		}

		public bool Clamp {
			get;
			set;
		} = true;

		public float MarginPercent {
			get;
			set;
		}

		public bool Invert {
			get;
			set;
		}

		public DomainLinearAxis LinearAxis {
			get;
			set;
		}

		public DomainFalloffCurve Curve {
			get;
			set;
		} = DomainFalloffCurve.Smooth;

		public int NoiseSeed {
			get;
			set;
		}

		public float NoiseFrequency {
			get;
			set;
		} = 3f;

		public float NoiseContrast {
			get;
			set;
		} = 0.65f;

		public bool UseStrength {
			get;
			set;
		} = true;

		public bool ClampExtents {
			get;
			set;
		} = true;

		public DomainChannelMask Channels {
			get;
			set;
		} = DomainChannelMask.All;

		public bool DrawGuide {
			get;
			set;
		} = true;

		public bool DrawHeatmap {
			get;
			set;
		}

		public int HeatmapResolution {
			get;
			set;
		} = 18;

		public float CylinderRadiusPt {
			get;
			set;
		}

		public float CylinderHeightPt {
			get;
			set;
		}

		public float CylinderCenterOffsetXPt {
			get;
			set;
		}

		public float CylinderCenterOffsetYPt {
			get;
			set;
		}

		/// <summary>
		/// MemberwiseClone makes a new instance with every backing field copied shallowly, so later
		/// property assignments on the copy leave this instance unchanged.
		/// </summary>
		public ShapeFieldDomainOptions Clone() {
			return (ShapeFieldDomainOptions)MemberwiseClone();
		}
	}
}
