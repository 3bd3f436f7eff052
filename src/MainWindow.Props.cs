using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MCStudio.Models;
using MCStudio.Services;

namespace MCStudio;

/// <summary>server.properties 设置页：按分组列出每项设置，保存后重启生效。</summary>
public partial class MainWindow
{
    // ---------------- 设置页状态 ----------------
    // Editors by key: how to read the editor's value, and the value it showed when the page was built.
    readonly Dictionary<string, (Func<string> Read, string Loaded)> _propEditors = new();
    // The server whose settings the page shows; null when the page only shows the hint.
    ServerProfile? _propsProfile;

    // ---------------- 构建页面 ----------------
    void LoadPropertiesPage(ServerProfile? p)
    {
        PropsPanel.Children.Clear();
        _propEditors.Clear();
        _motdPreview = null;
        _propsProfile = null;
        var path = p is null || string.IsNullOrWhiteSpace(p.Dir) ? null : Path.Combine(p.Dir, "server.properties");
        if (p is null || path is null || !File.Exists(path))
        {
            PropsPanel.Children.Add(new TextBlock { Text = "还没有 server.properties，先创建或启动一次服务器", FontSize = 12, Foreground = ResBrush("MutedBrush"), Margin = new Thickness(0, 8, 0, 0) });
            return;
        }
        _propsProfile = p;
        var doc = ServerPropertiesDocument.Load(path);

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var save = new Button { Style = Res("PrimaryButton"), Content = "保存设置", MinWidth = 88 };
        save.Click += (_, _) => SaveProperties();
        DockPanel.SetDock(save, Dock.Right);
        header.Children.Add(save);
        header.Children.Add(new TextBlock { Text = "修改 server.properties，保存后重启服务器生效。", FontSize = 11.5, Foreground = ResBrush("SubTextBrush"), VerticalAlignment = VerticalAlignment.Center });
        PropsPanel.Children.Add(header);

        foreach (var group in ServerPropertySchema.GroupOrder)
        {
            PropsPanel.Children.Add(new TextBlock { Text = group, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 8) });
            foreach (var def in ServerPropertySchema.InGroup(group))
                PropsPanel.Children.Add(BuildPropertyRow(def, doc.Get(def.Key, def.Default)));
        }
    }

    FrameworkElement BuildPropertyRow(PropertyDef def, string value)
    {
        var (editor, read) = BuildPropertyEditor(def, value);
        _propEditors[def.Key] = (read, read());

        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var label = new StackPanel { Margin = new Thickness(0, 2, 12, 0) };
        label.Children.Add(new TextBlock { Text = def.Label, FontSize = 12 });
        if (def.Hint.Length > 0)
            label.Children.Add(new TextBlock { Text = def.Hint, FontSize = 10.5, Foreground = ResBrush("MutedBrush"), TextWrapping = TextWrapping.Wrap });
        row.Children.Add(label);

        FrameworkElement right = editor;
        if (def.Key == "motd" && editor is TextBox motd)
        {
            // The preview card sits under the text box and is redrawn on every change.
            var stack = new StackPanel();
            stack.Children.Add(motd);
            var preview = BuildMotdPreview(value);
            preview.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(preview);
            motd.TextChanged += (_, _) => UpdateMotdPreview(motd.Text);
            right = stack;
        }
        Grid.SetColumn(right, 1);
        row.Children.Add(right);
        return row;
    }

    (FrameworkElement Editor, Func<string> Read) BuildPropertyEditor(PropertyDef def, string value)
    {
        switch (def.Kind)
        {
            case PropKind.Bool:
                var check = new CheckBox { IsChecked = value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase), VerticalAlignment = VerticalAlignment.Center };
                return (check, () => check.IsChecked == true ? "true" : "false");
            case PropKind.Enum:
                var combo = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
                // A value that is not among the options (e.g. from an older game version) is listed
                // too, so showing the page does not change it.
                foreach (var option in def.Options.Contains(value) ? def.Options : def.Options.Append(value))
                    combo.Items.Add(new ComboBoxItem { Style = Res("ComboItem"), Content = option, Tag = option });
                combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().First(i => (string)i.Tag == value);
                return (combo, () => (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? value);
            case PropKind.Secret:
                var secret = new PasswordBox { Password = value, Padding = new Thickness(6, 4, 6, 4) };
                return (secret, () => secret.Password);
            default:
                // Int boxes take a typed '-' (several keys use -1); SaveProperties checks the number.
                var box = new TextBox { Style = Res("InputBox"), Text = value };
                return (box, () => box.Text);
        }
    }

    // ---------------- 保存 ----------------
    void SaveProperties()
    {
        var p = _propsProfile;
        if (p is null) return;
        // Only values changed on the page are written; untouched keys keep their text in the file.
        var edited = _propEditors.Where(e => e.Value.Read() != e.Value.Loaded).Select(e => (e.Key, Value: e.Value.Read())).ToList();
        var badInt = edited.FirstOrDefault(e => ServerPropertySchema.Find(e.Key)?.Kind == PropKind.Int && !int.TryParse(e.Value.Trim(), out _));
        if (badInt.Key != null)
        {
            ShowToast($"「{ServerPropertySchema.Find(badInt.Key)!.Label}」要填整数");
            return;
        }
        try
        {
            var path = Path.Combine(p.Dir, "server.properties");
            // Read the file again, so lines the server wrote after the page was built are kept.
            var doc = ServerPropertiesDocument.Load(path);
            foreach (var (key, value) in edited) doc.Set(key, value);
            doc.Save(path);
            doc.ApplyTo(p);
            // The create form shows the same settings; a later "create" must not write the old ones back.
            FillForm(p);
            SaveConfig();
            LoadPropertiesPage(p);
            ShowToast("已保存，重启服务器后生效");
        }
        catch (Exception ex)
        {
            ShowToast("保存失败：" + ex.Message);
        }
    }
}
