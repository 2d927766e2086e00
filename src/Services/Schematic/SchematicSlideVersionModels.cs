using System.Collections.Generic;

namespace EVNERIA.Services.Schematic
{
    /// <summary>单个形状的指纹：类型|名称|同名序号，以及一位小数的几何与文本摘要。</summary>
    internal sealed class SchematicShapeFingerprint
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public bool IsPicture { get; set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public string TextBrief { get; set; }
    }

    /// <summary>幻灯片快照摘要，随版本以 JSON 保存。</summary>
    internal sealed class SchematicSlideVersionSummary
    {
        public int ShapeCount { get; set; }
        public int PictureCount { get; set; }
        public int TextCount { get; set; }
        public string ContentHash { get; set; }
        public List<SchematicShapeFingerprint> Shapes { get; set; } = new List<SchematicShapeFingerprint>();
    }

    /// <summary>两份摘要的差异：简短文本用于列表，详细文本用于提示。</summary>
    internal sealed class SchematicSlideVersionDiff
    {
        public bool IsIdentical { get; set; }
        public string ShortText { get; set; }
        public string DetailText { get; set; }
    }
}
