/*
 * Maps a floating-toolbar group id to the id of the command its bubble preview's main button runs.
 * It covers the same group ids as the display-name table. Groups with the same role in different
 * families share one command, for example every color group maps to "color_scheme".
 */
namespace EVNERIA.Services;

/// <summary>单行浮动工具条分组：气泡预览主按钮对应的命令 id。</summary>
internal static class FloatingToolbarGroupPreviewCommands
{
    internal static string GetLeaderCommandId(string? groupId)
    {
        // A null or empty group id gets the same fallback as an unknown id.
        if (string.IsNullOrEmpty(groupId))
            return "arrange";
        // Command ids are returned exactly as written, prefixes such as "dock_mso_" and "ribbon:"
        // included; any unlisted id also falls back to "arrange".
        return groupId switch
        {
            "sp_arrange" => "arrange",
            "sp_export" => "export_fig",
            "sp_sem_apply" => "sem_apply",
            "sp_bright" => "bright_p",
            "sp_contrast" => "contrast_p",
            "sp_flip" => "flip_h",
            "sp_rotate" => "rot90",
            "sp_label" => "add_label",
            "sp_color" => "color_scheme",
            "sp_format" => "dock_mso_ObjectFormatDialog",
            "sp_border" => "pic_border_color",
            "sp_z_order" => "z_front",
            "sp_lock" => "lock_toggle",
            "sp_placeholder_future" => "soon_image_clean",
            "sp_schematic" => "ribbon:btnSchematicBlur",
            "sns_rotate" => "rot90_shape",
            "sns_flip" => "dock_flip_h",
            "sns_z_order" => "z_front",
            "sns_lock" => "lock_toggle",
            "sns_arrange" => "arrange",
            "sns_label" => "add_label",
            "sns_color" => "color_scheme",
            "sns_format" => "dock_mso_ObjectFormatDialog",
            "sns_text" => "dock_mso_FontDialog",
            "sns_schematic" => "ribbon:btnSchematicArrowLibrary",
            "s3d_view" => "threed_view_iso",
            "s3d_rotate" => "threed_rot_z_plus",
            "s3d_z" => "threed_z_up",
            "s3d_depth" => "threed_depth_plus",
            "s3d_scale" => "threed_scale_enlarge",
            "s3d_color" => "color_scheme",
            "s3d_z_order" => "z_front",
            "s3d_lock" => "lock_toggle",
            "batch_arrange" => "arrange",
            "batch_align_dispatch" => "align_left",
            "batch_uniform" => "uniform_w",
            "batch_group_scale" => "group_scale",
            "batch_export" => "export_fig",
            "batch_color" => "color_scheme",
            "batch_label_placeholder" => "soon_many_labels",
            "batch_sem_multi_pictures_only" => "sem_apply",
            "batch_shapes_only_extra" => "dock_mso_ShapesUnion",
            "batch_threed_extra" => "threed_stack_z",
            "batch_mixed_selection_tip" => "floating_mixed_tip",
            _ => "arrange",
        };
    }
}
