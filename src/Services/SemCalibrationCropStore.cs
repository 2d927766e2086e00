/*
 * Persists the bottom-crop fraction used for scale-bar calibration as a JSON file under the
 * roaming application data folder. Load returns defaults for a missing or unreadable file.
 * SaveLastFraction reloads, updates and rewrites the file. TryGetDefaultCropRowsForHeight turns
 * the stored fraction back into a row count for a given image height.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace EVNERIA.Services;

/// <summary>电镜标定底栏裁切比例，持久化到 %AppData%\ALVOFEN-LORVARA\sem_calibration_crop.json。</summary>
internal static class SemCalibrationCropStore
{
    public static SemCalibrationCropFile Load()
    {
        try
        {
            var path = GetPath();
            if (!File.Exists(path))
                return new SemCalibrationCropFile();
            using var fs = File.OpenRead(path);
            return (SemCalibrationCropFile?)new DataContractJsonSerializer(typeof(SemCalibrationCropFile)).ReadObject(fs)
                ?? new SemCalibrationCropFile();
        }
        catch
        {
            return new SemCalibrationCropFile();
        }
    }

    /// <summary>保存本次裁切占图高的比例；remember 决定后续图片是否默认沿用。</summary>
    public static void SaveLastFraction(double fraction, bool remember)
    {
        // Only fractions in [0, 1) are kept; NaN, negatives and values of 1 or more are dropped
        // without saving.
        if (double.IsNaN(fraction) || fraction < 0 || fraction >= 1)
            return;
        // Reading the file again before writing means a failed read just starts from defaults.
        var file = Load();
        file.LastBottomCropFraction = fraction;
        file.ApplyLastFractionAsDefault = remember;
        try
        {
            var path = GetPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var ms = new MemoryStream();
            new DataContractJsonSerializer(typeof(SemCalibrationCropFile)).WriteObject(ms, file);
            File.WriteAllBytes(path, ms.ToArray());
        }
        catch
        {
            /* 保存失败不影响本次标定 */
        }
    }

    /// <summary>按记住的比例换算本图应裁的行数（不超过 maxCropRows）；未记住时返回 null。</summary>
    public static int? TryGetDefaultCropRowsForHeight(int imageHeight, int maxCropRows)
    {
        var file = Load();
        // A fresh file has ApplyLastFractionAsDefault true but no fraction, so nothing is
        // suggested until a fraction has been saved.
        if (!file.ApplyLastFractionAsDefault || !file.LastBottomCropFraction.HasValue || imageHeight <= 0)
            return null;
        // Example: fraction 0.1 on a 768-row image gives 76.8, rounded to 77, then capped by
        // maxCropRows and floored at 0.
        var rows = (int)Math.Round(file.LastBottomCropFraction.Value * imageHeight);
        return Math.Max(0, Math.Min(maxCropRows, rows));
    }

    private static string GetPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOFEN-LORVARA", "sem_calibration_crop.json");
}

[DataContract]
internal sealed class SemCalibrationCropFile
{
    [DataMember]
    public double? LastBottomCropFraction { get; set; }

    [DataMember]
    public bool ApplyLastFractionAsDefault { get; set; } = true;
}
