/*
 * Turns a floating-toolbar group id into the title shown for it in lists such as the selection
 * list, using a fixed table of Chinese and English pairs. Ids fall into four families by prefix
 * (sp_, sns_, s3d_, batch_), and several ids in different families share the same title pair.
 */
using System.Collections.Generic;

namespace EVNERIA.Services;

/// <summary>单行浮动工具条分组：选区列表等处显示用的分组名称（随界面文案语言）。</summary>
internal static class FloatingToolbarGroupDisplayNames
{
    /// <summary>
    /// Keyed by group id; each value holds the Chinese title first and the English one second.
    /// Because the initializer uses the indexer, a repeated key would silently replace the earlier
    /// entry instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, (string Cn, string En)> Titles = new()
    {
        ["sp_arrange"] = ("网格排列", "Grid arrange"),
        ["sp_export"] = ("导出 · 高清复制", "Export · HD copy"),
        ["sp_sem_apply"] = ("标尺（SEM）", "Scale bar (SEM)"),
        ["sp_bright"] = ("亮度调节", "Brightness"),
        ["sp_contrast"] = ("对比度调节", "Contrast"),
        ["sp_flip"] = ("翻转", "Flip"),
        ["sp_rotate"] = ("旋转 90°", "Rotate 90°"),
        ["sp_label"] = ("角标与图文同缩", "Captions & group scale"),
        ["sp_color"] = ("配色系统", "Color scheme"),
        ["sp_format"] = ("形状格式", "Shape format"),
        ["sp_border"] = ("图片边框", "Picture border"),
        ["sp_z_order"] = ("叠放顺序", "Bring order"),
        ["sp_lock"] = ("锁定", "Lock"),
        ["sp_placeholder_future"] = ("图像整理", "Image cleanup"),
        ["sp_schematic"] = ("示意图工具", "Schematic tools"),
        ["sns_rotate"] = ("旋转（形状）", "Rotate (shape)"),
        ["sns_flip"] = ("翻转（形状）", "Flip (shape)"),
        ["sns_z_order"] = ("叠放顺序", "Bring order"),
        ["sns_lock"] = ("锁定", "Lock"),
        ["sns_arrange"] = ("网格排列（仅自定义）", "Grid arrange (custom only)"),
        ["sns_label"] = ("角标标签", "Caption"),
        ["sns_color"] = ("配色系统", "Color scheme"),
        ["sns_format"] = ("形状格式", "Shape format"),
        ["sns_text"] = ("文字格式", "Text format"),
        ["sns_schematic"] = ("示意图工具", "Schematic tools"),
        ["s3d_view"] = ("三维视角", "3D views"),
        ["s3d_rotate"] = ("三维旋转", "3D rotate"),
        ["s3d_z"] = ("底边垂移", "Z offset"),
        ["s3d_depth"] = ("深度", "Depth"),
        ["s3d_scale"] = ("超级缩放", "Super scale"),
        ["s3d_color"] = ("配色系统", "Color scheme"),
        ["s3d_z_order"] = ("叠放顺序", "Bring order"),
        ["s3d_lock"] = ("锁定", "Lock"),
        ["batch_arrange"] = ("网格排列", "Grid arrange"),
        ["batch_align_dispatch"] = ("对齐与分布（全套）", "Align / distribute pack"),
        ["batch_uniform"] = ("统一宽高", "Uniform W/H"),
        ["batch_group_scale"] = ("图文同缩", "Group scale"),
        ["batch_export"] = ("选区导出", "Selection export"),
        ["batch_color"] = ("配色系统", "Color scheme"),
        ["batch_label_placeholder"] = ("批量角标快捷", "Batch caption shortcuts"),
        ["batch_sem_multi_pictures_only"] = ("标尺批量 / 换位（仅多图）", "Batch scale · swap (multi pictures)"),
        ["batch_shapes_only_extra"] = ("合并形状 / 翻转旋转（仅多形状）", "Merge shapes · flip/rotate (multi shapes)"),
        ["batch_threed_extra"] = ("三维批处理（仅多三维）", "3D batch (multi 3D)"),
        ["batch_mixed_selection_tip"] = ("混合选区说明（仅混合多选）", "Mixed selection note"),
    };

    /// <summary>
    /// Never returns null: null or empty yields an empty string, an unknown id yields itself, and a
    /// known id yields its title.
    /// </summary>
    internal static string Get(string? groupId)
    {
        // Only null and "" stop here; an id of " " still goes on to the lookup.
        if (string.IsNullOrEmpty(groupId))
            return string.Empty;
        // An id missing from the table comes back unchanged, so "foo" displays as "foo". A known
        // id passes both titles to UiLanguageStore.UiText, Chinese first.
        return !Titles.TryGetValue(groupId, out var pair)
            ? groupId
            : UiLanguageStore.UiText(pair.Cn, pair.En);
    }
}
