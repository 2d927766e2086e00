/*
 * Keeps the scale-bar line and font defaults in a JSON file in the user's application data folder,
 * using DataContractJsonSerializer for both reading and writing. Load falls back to a fresh
 * default object when the file is missing or cannot be read. Both Load and Save clamp values
 * through SanitizeInPlace, so the ranges match on the way in and out. ToTextStyle turns the stored
 * font settings into a captured text style, and TryCreateDefaultTextStyle builds on Load for this.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services;

/// <summary>SEM 比例尺默认线型与默认字体，持久化到用户 %AppData%\ALVOFEN-LORVARA\sem_scale_bar_format.json。</summary>
internal static class SemScaleBarFormatStore
{
    private const int CurrentVersion = 1;

    public static SemScaleBarFormatFile Load()
    {
        var path = GetPath();
        if (!File.Exists(path))
            return new SemScaleBarFormatFile();
        try
        {
            var json = File.ReadAllText(path, Encoding.UTF8);
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
            var ser = new DataContractJsonSerializer(typeof(SemScaleBarFormatFile));
            // A null result from ReadObject is replaced by defaults, and the result is clamped
            // either way before it is returned.
            return Sanitize(((SemScaleBarFormatFile?)ser.ReadObject(ms)) ?? new SemScaleBarFormatFile());
        }
        catch
        {
            // Any read or parse failure, such as malformed JSON or an IO error, becomes the
            // defaults, so Load does not throw.
            return new SemScaleBarFormatFile();
        }
    }

    public static void Save(SemScaleBarFormatFile? file)
    {
        if (file is null)
            return;
        // The caller's version is overwritten, and the next line clamps the caller's own object,
        // not a copy.
        file.SchemaVersion = CurrentVersion;
        SanitizeInPlace(file);
        var dir = Path.GetDirectoryName(GetPath());
        // GetDirectoryName can yield null or empty, and CreateDirectory is harmless when the
        // folder already exists.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir!);
        using var ms = new MemoryStream();
        var ser = new DataContractJsonSerializer(typeof(SemScaleBarFormatFile));
        ser.WriteObject(ms, file);
        File.WriteAllBytes(GetPath(), ms.ToArray());
    }

    public static bool TryCreateDefaultTextStyle(out SemScaleCapturedTextStyle style)
    {
        style = default;
        var f = Load();
        if (string.IsNullOrWhiteSpace(f.FontName) || f.FontSizePt <= 0)
            return false;
        style = ToTextStyle(f);
        return true;
    }

    public static SemScaleCapturedTextStyle ToTextStyle(SemScaleBarFormatFile? file)
    {
        // The copy keeps the caller's object unclamped, and null gives defaults. For example, a
        // FontSizePt of 100 becomes 72.
        var x = Sanitize(file?.Clone() ?? new SemScaleBarFormatFile());
        return new SemScaleCapturedTextStyle(
            x.FontName,
            (float)x.FontSizePt,
            x.FontBold,
            x.FontItalic,
            x.FontColorOleRgb,
            2,
            0f,
            0f,
            0,
            lineSpacing: 0f);
    }

    private static string GetPath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(root, "ALVOFEN-LORVARA", "sem_scale_bar_format.json");
    }

    private static SemScaleBarFormatFile Sanitize(SemScaleBarFormatFile f)
    {
        SanitizeInPlace(f);
        return f;
    }

    private static void SanitizeInPlace(SemScaleBarFormatFile f)
    {
        if (string.IsNullOrWhiteSpace(f.FontName))
            f.FontName = "Arial";
        // For example, a weight of 0.1 becomes 0.25 and 30 becomes 20. Font size is held to 4–72
        // and the text gap to 0–48.
        f.LineWeightPt = Math.Max(0.25, Math.Min(20d, f.LineWeightPt));
        f.FontSizePt = Math.Max(4d, Math.Min(72d, f.FontSizePt));
        f.TextLineGapPt = Math.Max(0d, Math.Min(48d, f.TextLineGapPt));
    }
}

/// <summary>
/// DataContractJsonSerializer does not run these initializers when it reads, so a member missing
/// from the JSON arrives as 0, null or false. Sanitize then turns a null FontName into Arial and a
/// zero FontSizePt into 4.
/// </summary>
[DataContract]
internal sealed class SemScaleBarFormatFile
{
    [DataMember]
    public int SchemaVersion { get; set; } = 1;

    [DataMember]
    public int LineColorOleRgb { get; set; } = unchecked((int)0xFF000000);

    [DataMember]
    public double LineWeightPt { get; set; } = 4.5d;

    [DataMember]
    public string FontName { get; set; } = "Arial";

    [DataMember]
    public double FontSizePt { get; set; } = 10d;

    [DataMember]
    public int FontColorOleRgb { get; set; } = unchecked((int)0xFF000000);

    [DataMember]
    public bool FontBold { get; set; }

    [DataMember]
    public bool FontItalic { get; set; }

    [DataMember]
    public double TextLineGapPt { get; set; } = 2d;

    /// <summary>
    /// Copies every member one by one, and FontName is shared as the same immutable string.
    /// </summary>
    public SemScaleBarFormatFile Clone() =>
        new()
        {
            SchemaVersion = SchemaVersion,
            LineColorOleRgb = LineColorOleRgb,
            LineWeightPt = LineWeightPt,
            FontName = FontName,
            FontSizePt = FontSizePt,
            FontColorOleRgb = FontColorOleRgb,
            FontBold = FontBold,
            FontItalic = FontItalic,
            TextLineGapPt = TextLineGapPt
        };
}
