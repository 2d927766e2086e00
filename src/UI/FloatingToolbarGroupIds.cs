namespace EVNERIA.UI
{
    /// <summary>浮动工具条各场景的默认分组 id 与顺序（id 同 FloatingToolbarGroupDisplayNames）。</summary>
    internal static class FloatingToolbarGroupIds
    {
        internal static class Defaults
        {
            internal static readonly string[] SinglePicture =
            {
                "sp_arrange", "sp_export", "sp_sem_apply", "sp_bright", "sp_contrast", "sp_flip", "sp_rotate", "sp_label",
                "sp_color", "sp_format", "sp_border", "sp_z_order", "sp_lock", "sp_placeholder_future", "sp_schematic",
            };

            internal static readonly string[] SingleShape =
            {
                "sns_rotate", "sns_flip", "sns_z_order", "sns_lock", "sns_arrange", "sns_label", "sns_color", "sns_format",
                "sns_text", "sns_schematic",
            };

            /// <summary>文本框：文字格式在前，其余同 <see cref="SingleShape"/>。</summary>
            internal static readonly string[] SingleText =
            {
                "sns_text", "sns_rotate", "sns_flip", "sns_z_order", "sns_lock", "sns_arrange", "sns_label", "sns_color",
                "sns_format", "sns_schematic",
            };

            internal static readonly string[] SingleThreeD =
            {
                "s3d_view", "s3d_rotate", "s3d_z", "s3d_depth", "s3d_scale", "s3d_color", "s3d_z_order", "s3d_lock",
            };

            internal static readonly string[] Batch =
            {
                "batch_arrange", "batch_align_dispatch", "batch_uniform", "batch_group_scale", "batch_export", "batch_color",
                "batch_label_placeholder", "batch_sem_multi_pictures_only", "batch_shapes_only_extra", "batch_threed_extra",
                "batch_mixed_selection_tip",
            };
        }
    }
}
