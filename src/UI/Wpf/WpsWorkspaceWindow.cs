using System;
using System.Windows;
using System.Windows.Controls;
using EVNERIA.Services;

namespace EVNERIA.UI.Wpf
{
    /// <summary>WPS 工作台：按 ribbon 分区列出全部命令（<see cref="WpsCommandCatalog"/>），可搜索，点击经 Connect 派发。</summary>
    internal sealed class WpsWorkspaceWindow : Window
    {
        private readonly Connect _connect;
        private readonly TextBox _search = new TextBox { Margin = new Thickness(0, 4, 0, 8) };
        private readonly StackPanel _list = new StackPanel();

        internal WpsWorkspaceWindow(Connect connect)
        {
            _connect = connect ?? throw new ArgumentNullException(nameof(connect));
            WpfApplicationHost.Ensure();
            Title = UiLanguageStore.UiText("FireLorvara 工作台", "FireLorvara workspace");
            Width = 380;
            Height = 640;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new DockPanel { Margin = new Thickness(10) };
            var hint = new TextBlock { Text = UiLanguageStore.UiText("搜索命令（名称 / 说明 / 控件 id）：", "Search commands (name / tip / control id):") };
            DockPanel.SetDock(hint, Dock.Top);
            DockPanel.SetDock(_search, Dock.Top);
            root.Children.Add(hint);
            root.Children.Add(_search);
            root.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
            _search.TextChanged += (_, __) => Fill();
            Fill();
        }

        /// <summary>空查询按分区列出；否则列出匹配的命令。</summary>
        private void Fill()
        {
            _list.Children.Clear();
            if (!string.IsNullOrWhiteSpace(_search.Text))
            {
                foreach (var c in WpsCommandCatalog.Search(_search.Text))
                    _list.Children.Add(MakeButton(c));
                return;
            }

            foreach (var m in WpsCommandCatalog.GetModules())
            {
                _list.Children.Add(new TextBlock { Text = m.Title, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) });
                foreach (var c in m.Commands)
                    _list.Children.Add(MakeButton(c));
            }
        }

        private Button MakeButton(WpsCommandCatalog.Command c)
        {
            var b = new Button
            {
                Content = c.Label,
                ToolTip = string.IsNullOrEmpty(c.Tip) ? null : c.Tip,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 0, 2)
            };
            b.Click += (_, __) => _connect.DispatchWpsToolboxCommand(c.ControlId, c.OnAction);
            return b;
        }
    }
}
