using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace CalviTec
{
    /// <summary>
    /// The rules for a row's colour and emoji, as stored in the INI file.
    /// </summary>
    public static class RowAppearance
    {
        public static readonly string[] Emojis = { "⭐", "🔥", "💎", "👑", "🛡", "⚔", "🌙", "💰" };
        // Parallel to Emojis: both keep the same length and order.
        public static readonly string[] Labels = { "Star", "Fire", "Gem", "Crown", "Shield", "Swords", "Moon", "Gold" };

        /// <summary>
        /// "#RRGGBB" in upper case for a valid hex colour with or without the '#'; "" otherwise.
        /// </summary>
        public static string NormalizeColor(string value)
        {
            string hex = (value ?? "").Trim().TrimStart('#');
            int unused;
            return hex.Length == 6 && int.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out unused) ? "#" + hex.ToUpperInvariant() : "";
        }

        public static Color ColorOf(string value)
        {
            string color = NormalizeColor(value);
            return color.Length == 0 ? Color.Empty : Color.FromArgb(int.Parse(color.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture) | unchecked((int)0xFF000000));
        }

        /// <summary>
        /// Dark text on a light background (perceived brightness over 150), white otherwise.
        /// </summary>
        public static Color TextOn(Color background)
        {
            return background.R * 0.299 + background.G * 0.587 + background.B * 0.114 > 150 ? Color.FromArgb(17, 22, 32) : Color.White;
        }

        public static string NormalizeEmoji(string value)
        {
            return Emojis.Contains(value) ? value : "";
        }
    }

    /// <summary>
    /// Double buffered, so the drag insertion line and status updates do not flicker.
    /// </summary>
    public sealed class AccountGrid : DataGridView
    {
        public AccountGrid() { DoubleBuffered = true; }
    }

    public sealed class DiscordSettingsButton : Button
    {
    }

    /// <summary>
    /// Draws the dark tray and row menus: the surface background, light text, a highlight for the
    /// hovered item and thin separators.
    /// </summary>
    public sealed class AppearanceMenuRenderer : ToolStripRenderer
    {
        static readonly Color Surface = Color.FromArgb(28, 34, 47), Ink = Color.FromArgb(226, 232, 242), Highlight = Color.FromArgb(53, 73, 102), Line = Color.FromArgb(52, 61, 78);

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (SolidBrush brush = new SolidBrush(Surface)) e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (Pen pen = new Pen(Line)) e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        /// <summary>
        /// An item with its own colour, such as a row-colour choice, keeps it unless hovered.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            Color color = e.Item.Selected && e.Item.Enabled ? Highlight : e.Item.BackColor;
            using (SolidBrush brush = new SolidBrush(color)) e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = !e.Item.Enabled ? Color.Gray : e.Item.Selected ? Ink : e.Item.ForeColor;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            int y = e.Item.Height / 2;
            using (Pen pen = new Pen(Line)) e.Graphics.DrawLine(pen, 4, y, e.Item.Width - 4, y);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Ink;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, "✓", e.Item.Font, e.ImageRectangle, Ink);
        }
    }
}
