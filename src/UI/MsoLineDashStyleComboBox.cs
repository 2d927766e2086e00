using System;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>线型下拉框：每项对应一个 MsoLineDashStyle 数值（与局部放大窗口的线型列表一致）。</summary>
    internal sealed class MsoLineDashStyleComboBox : ComboBox
    {
        private static readonly int[] MsoValues = { 1, 2, 3, 4, 5, 7 };

        public MsoLineDashStyleComboBox()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            Width = 160;
            Items.AddRange(new object[]
            {
                UiLanguageStore.UiText("实线", "Solid"),
                UiLanguageStore.UiText("方点", "Square dot"),
                UiLanguageStore.UiText("圆点", "Round dot"),
                UiLanguageStore.UiText("短划线", "Dash"),
                UiLanguageStore.UiText("点划线", "Dash dot"),
                UiLanguageStore.UiText("长划线", "Long dash")
            });
            SelectedIndex = 0;
        }

        /// <summary>当前项的 MsoLineDashStyle 值；未选中时为实线 (1)。</summary>
        public int SelectedMsoValue => SelectedIndex >= 0 ? MsoValues[SelectedIndex] : MsoValues[0];

        /// <summary>选中给定 MsoLineDashStyle 值；列表中没有的值选实线。</summary>
        public void SelectMsoValue(int msoValue)
        {
            int index = Array.IndexOf(MsoValues, msoValue);
            SelectedIndex = index >= 0 ? index : 0;
        }
    }
}
