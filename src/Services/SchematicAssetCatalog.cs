
/*
 * Two plain data classes with public settable properties and no validation: an asset category, and
 * a stored arrow entry that carries a CategoryId string among its fields.
 */
namespace EVNERIA.Services {
	/// <summary>단품 화살표 분류.</summary>
	public sealed class SchematicAssetCategory {
		public string Id { get; set; }
		public string DisplayName { get; set; }
		public string FileName { get; set; }
		public bool IsBuiltin { get; set; }

		/// <summary>
		/// Returns DisplayName, or Id only when DisplayName is null; an empty DisplayName is still
		/// returned as is.
		/// </summary>
		public override string ToString() => DisplayName ?? Id;
	}

	/// <summary>저장된 단품 화살표 1건.</summary>
	public sealed class SchematicArrowLibraryEntry {
		public string CategoryId { get; set; }
		public int ShapeIndex { get; set; }
		public int ShapeType { get; set; }
		public string DisplayName { get; set; }
		public string CustomTitle { get; set; }
		public string ThumbnailPath { get; set; }
		public float NativeWidth { get; set; }
		public float NativeHeight { get; set; }
		public string TagsCsv { get; set; }
		public string TrashId { get; set; }
		public string ThreeDAssetId { get; set; }
	}
}
