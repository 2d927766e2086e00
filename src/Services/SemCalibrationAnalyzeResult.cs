/*
 * Result row for one electron-microscope image in batch calibration, keyed by shape id; text
 * members start empty, and ErrorMessage is the only nullable one.
 */
namespace EVNERIA.Services;

/// <summary>批量标定列表中一张电镜图的快速分析结果。</summary>
internal sealed class SemCalibrationAnalyzeResult
{
    public int ShapeId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string SuggestedScaleText { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public string? ErrorMessage { get; set; }
    public bool BarDetected { get; set; }
    public bool ScaleParsed { get; set; }
}
