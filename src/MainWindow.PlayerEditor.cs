/*
 * Opens an overlay that edits one player's save file. It loads PlayerData for the player picked in
 * the list, shows the dimension and position, and offers editable health, food, XP level, XP
 * progress and game mode plus buttons for 36 inventory slots, four armour slots, the offhand and
 * 27 ender chest slots. Slot changes go into the in-memory data through one shared id and count
 * editor, while the stats are read from their boxes only when 保存 is pressed. Saving is refused
 * while the server runs and is attempted only after every number parses.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MCStudio.Services;

namespace MCStudio;

/// <summary>玩家存档编辑：背包、末影箱、生命、饥饿、经验与游戏模式。</summary>
public partial class MainWindow
{
    // ---------------- 玩家存档编辑 ----------------
    void BtnPlayerEdit_Click(object sender, RoutedEventArgs e)
    {
        // The entry gives the file to open; the selected server is needed for the running check on
        // save.
        if (_playerEntry is null || _selected is null) return;
        // Captured now, so the save handler checks the server the editor was opened for.
        var p = _selected.Profile;
        var name = _playerEntry.Name;
        PlayerData data;
        // On a read failure only a toast is shown and no overlay opens.
        try { data = PlayerData.Load(_playerEntry.FilePath, name); }
        catch (Exception ex)
        {
            ShowToast("读取存档失败：" + ex.Message);
            return;
        }

        var sub = ResBrush("SubTextBrush");
        var muted = ResBrush("MutedBrush");
        // Invariant culture keeps "0.5" with a dot whatever the system locale is; the save handler
        // parses the two fractional values the same way.
        var inv = CultureInfo.InvariantCulture;
        var panel = new StackPanel { Width = 560 };
        // Dimension and position are shown only; PlayerData.Save leaves them as stored.
        panel.Children.Add(new TextBlock
        {
            Text = $"所在维度 {(data.Dimension.Length > 0 ? data.Dimension : "未知")} · 坐标 {data.PosX.ToString("0.#", inv)}, {data.PosY.ToString("0.#", inv)}, {data.PosZ.ToString("0.#", inv)}",
            FontSize = 11, Foreground = sub, Margin = new Thickness(0, 0, 0, 10),
        });

        // Health, food, xp and game mode, one labelled box each.
        var health = new TextBox { Style = Res("InputBox"), Height = 30, Text = data.Health.ToString(inv) };
        var food = new TextBox { Style = Res("InputBox"), Height = 30, Text = data.Food.ToString(inv) };
        var level = new TextBox { Style = Res("InputBox"), Height = 30, Text = data.XpLevel.ToString(inv) };
        var xpP = new TextBox { Style = Res("InputBox"), Height = 30, Text = data.XpP.ToString(inv), ToolTip = "当前等级的进度，0 到 1" };
        // Only the integer fields get NumericOnly; health and XP progress hold fractions and are
        // checked by the float parse on save.
        food.PreviewTextInput += NumericOnly;
        level.PreviewTextInput += NumericOnly;
        var mode = new ComboBox { Height = 30 };
        foreach (var m in new[] { "生存", "创造", "冒险", "旁观" })
            mode.Items.Add(new ComboBoxItem { Content = m, Style = Res("ComboItem") });
        // An unknown stored mode leaves the box empty, and the stored value is then kept on save.
        mode.SelectedIndex = data.GameMode is >= 0 and <= 3 ? data.GameMode : -1;
        // Five columns, one per stat, filled in the order of the list below.
        var stats = new UniformGrid { Columns = 5 };
        foreach (var (label, box) in new (string, FrameworkElement)[] { ("生命", health), ("饥饿值", food), ("经验等级", level), ("经验进度", xpP), ("游戏模式", mode) })
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            cell.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = sub, Margin = new Thickness(0, 0, 0, 4) });
            cell.Children.Add(box);
            stats.Children.Add(cell);
        }
        panel.Children.Add(stats);

        // One inline editor serves every slot: clicking a slot loads it here, and 应用 writes it
        // back into data (the file itself is written only by 保存).
        var slotLabel = new TextBlock { Text = "点一个格子来修改", FontSize = 11, Foreground = muted, Width = 120, VerticalAlignment = VerticalAlignment.Center };
        var idBox = new TextBox { Style = Res("InputBox"), Height = 30, Width = 240, ToolTip = "物品 id，例如 minecraft:diamond；留空则清空这一格" };
        var countBox = new TextBox { Style = Res("InputBox"), Height = 30, Width = 60, Margin = new Thickness(6, 0, 6, 0), ToolTip = "数量，0 则清空这一格" };
        countBox.PreviewTextInput += NumericOnly;
        var apply = new Button { Style = Res("SoftButton"), Content = "应用", IsEnabled = false };
        // Null and the button disabled until a slot is clicked, so 应用 cannot run without a slot.
        Action? applySlot = null;
        apply.Click += (_, _) => applySlot?.Invoke();

        Button SlotButton(bool ender, int slot, string tip)
        {
            var b = new Button { Style = Res("SoftButton"), Width = 56, Height = 40, Padding = new Thickness(2), Margin = new Thickness(0, 0, 4, 4) };
            // Re-reads from data on each call, so the button shows the slot as it is after an
            // edit.
            ItemStackInfo? Item() => ender ? data.GetEnder(slot) : data.GetInventory(slot);
            void Show()
            {
                var item = Item();
                b.ToolTip = tip + (item is null ? " · 空" : $" · {item.Id} ×{item.Count}");
                var content = new StackPanel();
                content.Children.Add(new TextBlock { Text = item?.ShortName ?? "", FontSize = 9.5, MaxWidth = 50, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center });
                content.Children.Add(new TextBlock { Text = item?.CountText ?? "", FontSize = 10, Foreground = sub, HorizontalAlignment = HorizontalAlignment.Right });
                b.Content = content;
            }
            // Draws the slot's current content once when the button is created.
            Show();
            b.Click += (_, _) =>
            {
                var item = Item();
                slotLabel.Text = tip;
                idBox.Text = item?.Id ?? "";
                // An empty slot starts with count 1, so typing only an id adds a single item.
                countBox.Text = (item?.Count ?? 1).ToString(inv);
                apply.IsEnabled = true;
                // Replaces the previous slot's action, so 应用 always writes to the slot clicked
                // last.
                applySlot = () =>
                {
                    // A blank id empties the slot whatever the count says; otherwise the count
                    // must be a number (0 empties the slot too).
                    var count = 0;
                    // For example, id "minecraft:stone" with count "64" writes 64 stones, while
                    // the same id with count "x" is rejected.
                    if (idBox.Text.Trim().Length > 0 && !int.TryParse(countBox.Text.Trim(), out count))
                    {
                        ShowToast("数量要填整数");
                        return;
                    }
                    if (ender) data.SetEnder(slot, idBox.Text, count);
                    else data.SetInventory(slot, idBox.Text, count);
                    // Only this slot's button is redrawn.
                    Show();
                };
            };
            return b;
        }

        void AddSection(string title, IEnumerable<Button> slots)
        {
            panel.Children.Add(new TextBlock { Text = title, FontSize = 11, Foreground = sub, Margin = new Thickness(0, 12, 0, 6) });
            var wrap = new WrapPanel();
            foreach (var s in slots) wrap.Children.Add(s);
            panel.Children.Add(wrap);
        }

        // Slots 0–8 are the hotbar and 9–35 the rest of the inventory.
        AddSection("背包（第一行是快捷栏）", Enumerable.Range(0, 36).Select(i => SlotButton(false, i, $"背包 第 {i} 格")));
        // Armour slots 103-100 (head to feet) and the offhand slot -106 live in the same Inventory list.
        AddSection("盔甲与副手", new (int, string)[] { (103, "头盔"), (102, "胸甲"), (101, "护腿"), (100, "靴子"), (-106, "副手") }
            .Select(a => SlotButton(false, a.Item1, a.Item2)));
        // The ender chest has 27 slots, numbered 0–26 in its own list.
        AddSection("末影箱", Enumerable.Range(0, 27).Select(i => SlotButton(true, i, $"末影箱 第 {i} 格")));

        var editor = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        editor.Children.Add(slotLabel);
        editor.Children.Add(idBox);
        editor.Children.Add(countBox);
        editor.Children.Add(apply);
        panel.Children.Add(editor);

        ShowOverlay("编辑存档 · " + name, panel, 620, ("取消", false, HideOverlay), ("保存", true, () =>
        {
            // A running server keeps the player in memory and rewrites this file itself, so an
            // edit saved now would be lost; the op / whitelist buttons switch to commands for the
            // same reason.
            if (IsRunning(p, out _))
            {
                ShowToast("服务器正在运行，会自己改写存档，请先关服再保存");
                return;
            }
            // All four values are parsed before any is assigned, so a bad entry leaves the stats
            // in data unchanged.
            if (!float.TryParse(health.Text.Trim(), NumberStyles.Float, inv, out var hp) || !int.TryParse(food.Text.Trim(), out var f)
                || !int.TryParse(level.Text.Trim(), out var lv) || !float.TryParse(xpP.Text.Trim(), NumberStyles.Float, inv, out var xp))
            {
                ShowToast("生命、饥饿值和经验要填数字");
                return;
            }
            data.Health = hp;
            data.Food = f;
            data.XpLevel = lv;
            data.XpP = xp;
            // -1 (an unknown stored mode left unselected) keeps the stored value.
            if (mode.SelectedIndex >= 0) data.GameMode = mode.SelectedIndex;
            try
            {
                data.Save();
                // The overlay closes only after a successful save, so on failure the edits stay
                // open for another try.
                HideOverlay();
                ShowToast("已保存 " + name + " 的存档，原文件备份为 .bak");
            }
            catch (Exception ex)
            {
                ShowToast("保存失败：" + ex.Message);
            }
        }));
    }
}
