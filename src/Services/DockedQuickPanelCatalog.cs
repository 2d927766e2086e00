/*
 * Holds a fixed, ordered table of quick-panel categories, each with Chinese and English labels and
 * a list of command references. Commands come from two factories: plugin commands get a "plugin:"
 * id prefix and keep the bare id as the plugin identifier, and built-in Office commands get an
 * "mso:" prefix and keep the MSO control id. Callers read the table as is or flattened into one
 * list, and MakePluginShortcut lets other modules build plugin references that match the catalog's
 * own entries.
 */
using System.Collections.Generic;
using System.Linq;
using EVNERIA;

namespace EVNERIA.Services
{
    internal static class DockedQuickPanelCatalog
    {
        /// <summary>
        /// Built once when the class is first used. The array order is the category order, and each
        /// inner array gives the command order within its category. The prefixes keep the two kinds
        /// apart even where a plugin id and an MSO id would be spelled the same.
        /// </summary>
        private static readonly DockedQuickPanelCategory[] Categories =
        {
            new DockedQuickPanelCategory("排版与导出", "Layout & export", new[]
            {
                MkPlugin("arrange", "网格排列", "Grid arrange"),
                MkPlugin("group_scale", "图文同缩", "Group scale"),
                MkPlugin("swap_two", "互换两图", "Swap two"),
                MkPlugin("export_fig", "导出图文块", "Export figure"),
                MkPlugin("export_slide", "导出整页", "Export slide"),
                MkPlugin("copy_hd", "高清复制", "HD copy")
            }),
            new DockedQuickPanelCategory("角标与图像整理", "Labels & pictures", new[]
            {
                MkPlugin("add_label", "添加角标", "Add caption"),
                MkPlugin("soon_many_labels", "批量角标·重编号", "Batch captions"),
                MkPlugin("soon_serial", "序号 (1)(2)…", "Serial (1)(2)…"),
                MkPlugin("soon_image_clean", "图像整理…", "Image cleanup…"),
                MkPlugin("soon_batch_template", "亮度·对比度按首图", "Match B/C from 1st")
            }),
            new DockedQuickPanelCategory("对齐与大小", "Align & size", new[]
            {
                MkPlugin("align_left", "左对齐", "Align left"),
                MkPlugin("align_right", "右对齐", "Align right"),
                MkPlugin("align_top", "顶对齐", "Align top"),
                MkPlugin("align_bottom", "底对齐", "Align bottom"),
                MkPlugin("align_center_v", "左右居中", "Center H"),
                MkPlugin("align_center_h", "上下居中", "Center V"),
                MkPlugin("dist_h", "横向分布", "Distribute H"),
                MkPlugin("dist_v", "纵向分布", "Distribute V"),
                MkPlugin("uniform_w", "统一宽度", "Uniform width"),
                MkPlugin("uniform_h", "统一高度", "Uniform height")
            }),
            new DockedQuickPanelCategory("图片调整", "Picture adjust", new[]
            {
                MkPlugin("bright_p", "亮度 +", "Brightness +"),
                MkPlugin("bright_m", "亮度 −", "Brightness −"),
                MkPlugin("contrast_p", "对比度 +", "Contrast +"),
                MkPlugin("contrast_m", "对比度 −", "Contrast −"),
                MkPlugin("flip_h", "水平翻转", "Flip H"),
                MkPlugin("flip_v", "垂直翻转", "Flip V"),
                MkPlugin("rot90", "旋转 90°", "Rotate 90°")
            }),
            new DockedQuickPanelCategory("叠放与锁定", "Order & lock", new[]
            {
                MkPlugin("z_front", "置顶", "Bring front"),
                MkPlugin("z_back", "置底", "Send back"),
                MkPlugin("lock_toggle", "锁定/解锁", "Lock toggle")
            }),

            new DockedQuickPanelCategory("标尺（SEM）", "SEM scale", new[]
            {
                MkPlugin("sem_add_scale", "添加标尺", "Add scale"),
                MkPlugin("sem_apply", "套用标尺", "Apply scale")
            }),
            new DockedQuickPanelCategory("PowerPoint 内置", "PowerPoint built‑in", new[]
            {
                MkMso("ObjectsAlignLeftSmart", "左对齐（内置）", "Align left (PPT)"),
                MkMso("ObjectsAlignCenterHorizontalSmart", "左右居中（内置）", "Center H (PPT)"),
                MkMso("ObjectsAlignRightSmart", "右对齐（内置）", "Align right (PPT)"),
                MkMso("ObjectsAlignTopSmart", "顶端对齐（内置）", "Align top (PPT)"),
                MkMso("ObjectsAlignMiddleVerticalSmart", "上下居中（内置）", "Center V (PPT)"),
                MkMso("ObjectsAlignBottomSmart", "底端对齐（内置）", "Align bottom (PPT)"),
                MkMso("AlignDistributeHorizontally", "横向分布（内置）", "Distribute H (PPT)"),
                MkMso("AlignDistributeVertically", "纵向分布（内置）", "Distribute V (PPT)"),
                MkMso("SizeSameWidth", "统一宽度（内置）", "Same width (PPT)"),
                MkMso("SizeSameHeight", "统一高度（内置）", "Same height (PPT)"),
                MkMso("ObjectsGroup", "组合（内置）", "Group (PPT)"),
                MkMso("ObjectsUngroup", "取消组合（内置）", "Ungroup (PPT)"),
                MkMso("ObjectBringToFront", "置于顶层（内置）", "Bring to front"),
                MkMso("ObjectSendToBack", "置于底层（内置）", "Send to back"),
                MkMso("PictureCrop", "裁剪图片（内置）", "Crop picture")
            })
        };

        /// <summary>
        /// Returns the same array instance on every call, not a copy.
        /// </summary>
        internal static IReadOnlyList<DockedQuickPanelCategory> GetCategories()
        {
            return Categories;
        }

        /// <summary>
        /// Builds a new list on each call, walking categories in order and then each category's
        /// commands, so the first item is "plugin:arrange" and the last is "mso:PictureCrop".
        /// </summary>
        internal static IReadOnlyList<DockedQuickPanelCommandRef> FlattenAll()
        {
            return Categories.SelectMany(c => c.Commands).ToList();
        }

        /// <summary>供浮动工具条等模块引用插件快捷按钮定义（避免在调用方重复映射表）。</summary>
        internal static DockedQuickPanelCommandRef MakePluginShortcut(string pluginId, string labelZh, string labelEn)
        {
            // Goes through MkPlugin so the id gets the same prefix as catalog entries: passing
            // "arrange" gives "plugin:arrange", equal to the Grid arrange entry's id.
            return MkPlugin(pluginId, labelZh, labelEn);
        }

        /// <summary>插件 Ribbon 命令（kind=Plugin，id 内部已带 <c>plugin:</c> 前缀）。</summary>
        private static DockedQuickPanelCommandRef MkPlugin(string id, string zh, string en)
        {
            // For "rot90" this yields id "plugin:rot90", kind Plugin, "rot90" as the fifth
            // argument and null as the sixth.
            return new DockedQuickPanelCommandRef("plugin:" + id, DockedQuickPanelCommandKind.Plugin, zh, en, id, null);
        }

        /// <summary>直接复用 PowerPoint 内置 MSO 命令按钮（kind=OfficeMso）。</summary>
        private static DockedQuickPanelCommandRef MkMso(string msoId, string zh, string en)
        {
            // For "PictureCrop" this yields id "mso:PictureCrop", kind OfficeMso, null as the
            // fifth argument and "PictureCrop" as the sixth, the reverse of MkPlugin's last two
            // arguments.
            return new DockedQuickPanelCommandRef("mso:" + msoId, DockedQuickPanelCommandKind.OfficeMso, zh, en, null, msoId);
        }
    }
}
