/*
 * Adds an icon column and a right-click menu for choosing each account's row colour and emoji. A
 * right press on a row makes it current and selected. A press elsewhere clears the selection, and
 * the menu's Opening handler then cancels the menu. Opening also ticks the colour and emoji items
 * whose tag equals the account's stored value. Every choice goes through ChangeAppearance, which
 * normalizes the values, applies them to the row, saves, and reverts both values if the save
 * fails. ApplyAppearance turns an account's stored values into row cell styles and is also called
 * by LoadRows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalviTec
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Shared with the account tools, which insert "Bring to front" and a separator at the top
        /// of this menu.
        /// </summary>
        readonly ContextMenuStrip appearanceMenu = new ContextMenuStrip();
        readonly Font emojiFont = new Font("Segoe UI Emoji", 12f);

        void InitializeAppearance()
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "Emoji", HeaderText = "Icon", ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 52, MinimumWidth = 44,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle {
                    Alignment = DataGridViewContentAlignment.MiddleCenter, Font = emojiFont
                }
            });
            // Position 1 puts the icon column second, just after the drag handle once that takes
            // position 0.
            grid.Columns["Emoji"].DisplayIndex = 1;
            appearanceMenu.BackColor = Surface;
            appearanceMenu.ForeColor = Ink;
            appearanceMenu.ShowImageMargin = false;
            appearanceMenu.ShowCheckMargin = false;
            appearanceMenu.Renderer = new AppearanceMenuRenderer();

            ToolStripMenuItem colors = new ToolStripMenuItem("Row color") { Name = "RowColor" };
            // Names and colour strings are paired by index; each item's Tag holds its colour for
            // comparison with the account's RowColor when the menu opens.
            string[] names = { "Blue", "Green", "Purple", "Red", "Gold", "Slate" };
            string[] values = { "#233D60", "#244D3B", "#49335E", "#60333B", "#66532A", "#46505D" };
            for (int i = 0; i < names.Length; i++)
            {
                // Copied into a loop-local variable so each click handler captures its own colour.
                string color = values[i];
                ToolStripMenuItem item = new ToolStripMenuItem(names[i]) {
                    Name = "Color" + names[i], Tag = color,
                    BackColor = RowAppearance.ColorOf(color),
                    ForeColor = RowAppearance.TextOn(RowAppearance.ColorOf(color))
                };
                item.Click += delegate { ChangeAppearance(color, null); };
                colors.DropDownItems.Add(item);
            }
            colors.DropDownItems.Add(new ToolStripSeparator());
            colors.DropDownItems.Add("Custom color...", null, delegate {
                DataGridViewRow row = grid.CurrentRow; if (row == null) return;
                // An empty colour, as for a row with the default colour, opens the dialog on the grid
                // surface colour; it is checked before the dialog, which turns an empty colour into black.
                Color current = RowAppearance.ColorOf(((Account)row.Tag).RowColor);
                using (ColorDialog dialog = new ColorDialog {
                    FullOpen = true, Color = current.IsEmpty ? Surface : current
                })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        ChangeAppearance("#" + (dialog.Color.ToArgb() & 0xffffff).ToString("X6"), null);
                }
            });
            // Null for the emoji leaves it unchanged; only the colour is reset.
            colors.DropDownItems.Add("Default color", null, delegate { ChangeAppearance("", null); });
            appearanceMenu.Items.Add(colors);

            ToolStripMenuItem emojis = new ToolStripMenuItem("Emoji") { Name = "RowEmoji" };
            for (int i = 0; i < RowAppearance.Emojis.Length; i++)
            {
                string emoji = RowAppearance.Emojis[i];
                ToolStripMenuItem item = new ToolStripMenuItem(emoji + "   " + RowAppearance.Labels[i]) {
                    Name = "Emoji" + i, Tag = emoji, Font = emojiFont };
                item.Click += delegate { ChangeAppearance(null, emoji); };
                emojis.DropDownItems.Add(item);
            }
            emojis.DropDownItems.Add(new ToolStripSeparator());
            emojis.DropDownItems.Add("No emoji", null, delegate { ChangeAppearance(null, ""); });
            appearanceMenu.Items.Add(emojis);
            appearanceMenu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem reset = new ToolStripMenuItem("Reset appearance") { Name = "ResetAppearance" };
            reset.Click += delegate { ChangeAppearance("", ""); };
            appearanceMenu.Items.Add(reset);
            // The submenus get the same dark colours and renderer, and show a check margin so the
            // current choice is ticked.
            foreach (ToolStripMenuItem item in new ToolStripMenuItem[] { colors, emojis })
            {
                ToolStripDropDownMenu menu = (ToolStripDropDownMenu)item.DropDown;
                menu.BackColor = Surface;
                menu.ForeColor = Ink;
                menu.ShowImageMargin = false;
                menu.ShowCheckMargin = true;
                menu.Renderer = new AppearanceMenuRenderer();
            }

            grid.ContextMenuStrip = appearanceMenu;
            // Makes the right-clicked row current and selected before the context menu opens,
            // since every menu action works on grid.CurrentRow.
            grid.CellMouseDown += delegate(object sender, DataGridViewCellMouseEventArgs e) {
                if (e.Button != MouseButtons.Right) return;
                if (e.RowIndex < 0) { grid.ClearSelection(); grid.CurrentCell = null; }
                else SelectAppearanceRow(e.RowIndex);
            };
            appearanceMenu.Opening += delegate(object sender, System.ComponentModel.CancelEventArgs e) {
                // No menu for a header or blank-area click, or when the current row has no
                // Account.
                if (grid.CurrentRow == null || !grid.CurrentRow.Selected || !(grid.CurrentRow.Tag is Account)) { e.Cancel = true; return; }
                Account account = (Account)grid.CurrentRow.Tag;
                foreach (ToolStripItem item in colors.DropDownItems)
                {
                    ToolStripMenuItem option = item as ToolStripMenuItem;
                    // Only items with a string Tag are compared, so separators and the "Custom
                    // color..." and "Default color" items are never ticked.
                    if (option != null && option.Tag is string) option.Checked = (string)option.Tag == account.RowColor;
                }
                foreach (ToolStripItem item in emojis.DropDownItems)
                {
                    ToolStripMenuItem option = item as ToolStripMenuItem;
                    if (option != null && option.Tag is string) option.Checked = (string)option.Tag == account.Emoji;
                }
            };
            grid.Columns["Emoji"].ToolTipText = "Right-click an account to choose its color and emoji.";
        }

        internal void SelectAppearanceRow(int index)
        {
            // Out-of-range indexes are ignored, so a stale index does nothing.
            if (index < 0 || index >= grid.Rows.Count) return;
            grid.EndEdit();
            grid.ClearSelection();
            // Setting CurrentCell moves CurrentRow to this row. Selected is also set because the
            // menu's Opening handler requires a selected current row.
            grid.CurrentCell = grid.Rows[index].Cells["Emoji"];
            grid.Rows[index].Selected = true;
        }

        /// <summary>
        /// An empty colour leaves all four style colours Empty, so the grid's default and
        /// alternating row colours apply. Otherwise the text colour comes from TextOn, and the
        /// selection background is the colour lightened by 25 percent with its own contrasting
        /// text.
        /// </summary>
        void ApplyAppearance(DataGridViewRow row)
        {
            Account account = (Account)row.Tag;
            row.Cells["Emoji"].Value = RowAppearance.NormalizeEmoji(account.Emoji);
            Color color = RowAppearance.ColorOf(account.RowColor);
            DataGridViewCellStyle style = row.DefaultCellStyle;
            style.BackColor = color;
            style.ForeColor = color.IsEmpty ? Color.Empty : RowAppearance.TextOn(color);
            style.SelectionBackColor = color.IsEmpty ? Color.Empty : ControlPaint.Light(color, .25f);
            style.SelectionForeColor = color.IsEmpty ? Color.Empty : RowAppearance.TextOn(style.SelectionBackColor);
        }

        /// <summary>
        /// A null argument leaves that part of the appearance unchanged. The row is restyled before
        /// saving; on a failed save both old values are restored and applied again.
        /// </summary>
        void ChangeAppearance(string color, string emoji)
        {
            DataGridViewRow row = grid.CurrentRow; if (row == null || !(row.Tag is Account)) return;
            grid.EndEdit(); Account account = (Account)row.Tag;
            string previousColor = account.RowColor, previousEmoji = account.Emoji;
            if (color != null) account.RowColor = RowAppearance.NormalizeColor(color);
            if (emoji != null) account.Emoji = RowAppearance.NormalizeEmoji(emoji);
            ApplyAppearance(row);
            if (!TrySave())
            {
                account.RowColor = previousColor; account.Emoji = previousEmoji; ApplyAppearance(row);
            }
            // Forces a repaint so the new style shows at once.
            grid.InvalidateRow(row.Index);
        }
    }
}
