/*
 * A window built entirely in code that lists saved verdict files from the directory returned by
 * IdeaVerdictWindow.VerdictDir. Show constructs it, calls Reload, then opens it modelessly. Reload
 * parses each verdict_*.json into a Rec, skips unreadable ones, and selects the first item, which
 * raises SelectionChanged so ShowSelected fills the header and detail text. Delete asks for
 * confirmation, removes the file and reloads from disk; Copy puts the current detail text on the
 * clipboard.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AITradeController.ViewModels;

namespace AITradeController.Views.Dialogs;

/// <summary>AI 鉴定记录管理 — 读取鉴定存档目录下的 verdict_*.json. 左列表 + 右详情, 支持复制/删除.</summary>
public sealed class VerdictHistoryWindow : Window
{
    private readonly string _dir;
    private readonly ListBox _list = new ListBox();
    private readonly TextBox _detail = new TextBox();
    private readonly TextBlock _meta = new TextBlock();
    private readonly TextBlock _foot = new TextBlock();

    /// <summary>
    /// The layout has two rows, content and a footer bar. The content has three columns: a fixed
    /// 330 px list, a 12 px gap and the detail pane.
    /// </summary>
    private VerdictHistoryWindow(string dir)
    {
        _dir = dir;
        Title = "AI 鉴定记录";
        Width = 980; Height = 660; MinWidth = 640; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        Background = new SolidColorBrush(Color.FromRgb(18, 22, 30));

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var content = new Grid { Margin = new Thickness(14, 14, 14, 6) };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _list.Background = new SolidColorBrush(Color.FromRgb(21, 26, 36));
        _list.Foreground = new SolidColorBrush(Color.FromRgb(200, 205, 214));
        _list.BorderBrush = new SolidColorBrush(Color.FromRgb(37, 43, 54));
        _list.FontSize = 12;
        // Wired before any items exist, so the selection set in Reload fills the right pane.
        _list.SelectionChanged += (_, _) => ShowSelected();
        Grid.SetColumn(_list, 0);
        content.Children.Add(_list);

        var rightPanel = new Grid();
        rightPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rightPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _meta.FontSize = 12; _meta.TextWrapping = TextWrapping.Wrap;
        _meta.Margin = new Thickness(2, 0, 0, 8);
        _meta.Foreground = new SolidColorBrush(Color.FromRgb(138, 148, 166));
        Grid.SetRow(_meta, 0);
        rightPanel.Children.Add(_meta);
        // Read-only, so the verdict can be selected and scrolled but not edited.
        _detail.IsReadOnly = true; _detail.TextWrapping = TextWrapping.Wrap;
        _detail.Background = new SolidColorBrush(Color.FromRgb(21, 26, 36));
        _detail.Foreground = new SolidColorBrush(Color.FromRgb(230, 233, 239));
        _detail.BorderBrush = new SolidColorBrush(Color.FromRgb(37, 43, 54));
        _detail.FontSize = 13; _detail.Padding = new Thickness(12);
        _detail.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Grid.SetRow(_detail, 1);
        rightPanel.Children.Add(_detail);
        Grid.SetColumn(rightPanel, 2);
        content.Children.Add(rightPanel);
        Grid.SetRow(content, 0);
        root.Children.Add(content);

        var bar = new DockPanel { Margin = new Thickness(16, 10, 16, 10) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var copyBtn = new Button { Content = "复制该条", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0) };
        // Does nothing when the detail is empty. Clipboard.SetText can throw if another process
        // holds the clipboard; that exception is swallowed and the footer is left unchanged.
        copyBtn.Click += (_, _) => { try { if (_detail.Text.Length > 0) { Clipboard.SetText(_detail.Text); _foot.Text = "✅ 已复制到剪贴板"; } } catch { } };
        var delBtn = new Button { Content = "删除该条", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0) };
        delBtn.Click += (_, _) => DeleteSelected();
        // IsCancel lets the Esc key close the window as well.
        var closeBtn = new Button { Content = "关闭", Padding = new Thickness(16, 4, 16, 4), IsCancel = true };
        closeBtn.Click += (_, _) => Close();
        actions.Children.Add(copyBtn);
        actions.Children.Add(delBtn);
        actions.Children.Add(closeBtn);
        // Actions dock right; the footer text added last fills the remaining width and trims with
        // an ellipsis.
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(actions);
        _foot.FontSize = 11; _foot.VerticalAlignment = VerticalAlignment.Center;
        _foot.Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
        _foot.TextTrimming = TextTrimming.CharacterEllipsis;
        bar.Children.Add(_foot);
        var bd = new Border { Child = bar, Background = new SolidColorBrush(Color.FromRgb(14, 17, 23)), BorderBrush = new SolidColorBrush(Color.FromRgb(37, 43, 54)), BorderThickness = new Thickness(0, 1, 0, 0) };
        Grid.SetRow(bd, 1);
        root.Children.Add(bd);
        Content = root;
    }

    public static void Show(Window owner, MainViewModel vm)
    {
        // Owner must be set before Show so that CenterOwner has something to center on.
        var w = new VerdictHistoryWindow(IdeaVerdictWindow.VerdictDir(vm)) { Owner = owner };
        // Loads the records before the window appears, so the first render already has content.
        w.Reload();
        w.Show();
    }

    /// <summary>
    /// One parsed file. File keeps the path for deletion. ToString supplies the list text: Symbol
    /// "XAUUSD", Title "T", VerdictTime "V" gives "V  [XAUUSD] T", and an empty symbol omits the
    /// brackets.
    /// </summary>
    private sealed class Rec
    {
        public string File = "", Title = "", Author = "", Symbol = "", IdeaTime = "", VerdictTime = "", Model = "", Verdict = "";
        public override string ToString() => $"{VerdictTime}  {(Symbol.Length > 0 ? "[" + Symbol + "] " : "")}{Title}";
    }

    private void Reload()
    {
        var list = new List<Rec>();
        try
        {
            // An empty path or a missing directory leaves the list empty, and the footer shows the
            // how-to hint.
            if (_dir.Length > 0 && Directory.Exists(_dir))
                foreach (var f in Directory.GetFiles(_dir, "verdict_*.json").OrderByDescending(x => x, System.StringComparer.Ordinal))
                {
                    try
                    {
                        // The inner try skips a file that cannot be read or parsed while the rest
                        // still load.
                        using var doc = JsonDocument.Parse(File.ReadAllText(f));
                        var r = doc.RootElement;
                        // Returns "" for a missing or null property; a non-string value throws and
                        // skips the whole file.
                        string S(string k) => r.TryGetProperty(k, out var e) ? (e.GetString() ?? "") : "";
                        list.Add(new Rec { File = f, Title = S("title"), Author = S("author"), Symbol = S("symbol"), IdeaTime = S("ideaTime"), VerdictTime = S("verdictTime"), Model = S("model"), Verdict = S("verdict") });
                    }
                    catch { }
                }
        }
        catch { }
        // A fresh list replaces the old items, so deleted files disappear.
        _list.ItemsSource = list;
        _foot.Text = list.Count > 0 ? $"共 {list.Count} 条 · 存档目录: {_dir}" : "还没有鉴定记录 — 到「社区观点」页点任意卡片右下角的「AI 鉴定」试试";
        if (list.Count > 0)
            _list.SelectedIndex = 0;
        else
        {
            // Clearing the detail when nothing is left also makes Copy do nothing.
            _meta.Text = "";
            _detail.Text = "";
        }
    }

    private void ShowSelected()
    {
        // Ignores the empty selection that can occur while the list is repopulated.
        if (_list.SelectedItem is not Rec rec)
            return;
        _meta.Text = $"{rec.Title}\n作者 {rec.Author} · 观点发布 {rec.IdeaTime} · 鉴定于 {rec.VerdictTime} (模型 {rec.Model})";
        _detail.Text = rec.Verdict;
    }

    private void DeleteSelected()
    {
        if (_list.SelectedItem is not Rec rec)
            return;
        // Continues only on Yes; No or closing the box keeps the file.
        if (MessageBox.Show($"删除这条鉴定记录?\n\n{rec.Title}", "删除鉴定记录", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // A failed delete is ignored, and the reload shows whatever is still on disk, so the
        // record reappears.
        try { File.Delete(rec.File); } catch { }
        Reload();
    }
}
