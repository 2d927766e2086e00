using System;

namespace EVNERIA.Services;

/// <summary>Soft-deleted asset record backing the recycle bin.</summary>
public sealed class SchematicTrashEntry
{
    /// <summary>
    /// Identifies this trash record; it is not guaranteed to match the asset's original id.
    /// </summary>
    public string Id { get; set; }

    /// <summary>Category of the asset at deletion time.</summary>
    public string SourceCategoryId { get; set; }

    public string DisplayName { get; set; }

    /// <summary>Absolute path of the trashed bundle's thumbnail.</summary>
    public string ThumbnailPath { get; set; }

    /// <summary>Absolute path of the trashed bundle's clip.</summary>
    public string ClipPath { get; set; }

    /// <summary>Absolute path of the trashed bundle's .yh3d file.</summary>
    public string ThreeDPath { get; set; }

    /// <summary>
    /// Stored as UTC; convert it to local time only for display.
    /// </summary>
    public DateTime DeletedUtc { get; set; }

    /// <summary>Width/height of the clip's native video.</summary>
    public float NativeWidth { get; set; }

    public float NativeHeight { get; set; }

    /// <summary>Tags carried over from the asset at delete time.</summary>
    public string TagsCsv { get; set; }
}
