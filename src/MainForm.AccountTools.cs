/*
 * Adds an online-time column and a drag-handle column to the account grid, lets the user drag rows
 * by that handle to reorder accounts, and adds a "Bring to front" item to the row menu. A left
 * press in the handle column arms a drag. Moving past the system drag threshold starts DoDragDrop.
 * DragOver turns the pointer position into an insertion gap that Paint draws as a line, and
 * DragDrop hands that gap to MoveAccount. MoveAccount reorders settings.Accounts, saves, rebuilds
 * the rows and reselects the moved account, restoring the old order if the save fails.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalviTec
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Point of the left press on the drag handle; the no-drag rectangle is centred on it.
        /// </summary>
        Point dragOrigin;
        /// <summary>
        /// Account armed by a press on the handle; cleared on every press, release and drag start,
        /// so one press starts at most one drag.
        /// </summary>
        Account dragAccount;
        /// <summary>
        /// Gap where a dropped account would go: 0 is above the first row, Rows.Count is below the
        /// last, and -1 hides the indicator line.
        /// </summary>
        int insertion = -1;
        /// <summary>
        /// Time on dragClock, in milliseconds, of the last autoscroll check, used to throttle edge
        /// scrolling during a drag.
        /// </summary>
        long lastScroll;
        readonly System.Diagnostics.Stopwatch dragClock = System.Diagnostics.Stopwatch.StartNew();

        void InitializeAccountTools()
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "OnlineTime", HeaderText = "Online time", ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 116, MinimumWidth = 100
            });
            grid.Columns["OnlineTime"].ToolTipText = "Current uninterrupted online session, measured since this monitor observed it. Resets on disconnect.";
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "Drag", HeaderText = "", ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 28, MinimumWidth = 28,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
            });
            // DisplayIndex 0 shows the handle leftmost while the column keeps its place at the end
            // of the Columns collection.
            grid.Columns["Drag"].DisplayIndex = 0;
            grid.Columns["Drag"].ToolTipText = "Drag this handle to reorder accounts and their launch priority. Saved automatically.";
            // With sorting off, row order always matches settings.Accounts order, which
            // MoveAccount relies on when it reselects a row by list index.
            foreach (DataGridViewColumn column in grid.Columns)
                column.SortMode = DataGridViewColumnSortMode.NotSortable;

            grid.AllowDrop = true;
            grid.MouseDown += delegate(object sender, MouseEventArgs e) {
                dragAccount = null;
                DataGridView.HitTestInfo hit = grid.HitTest(e.X, e.Y);
                if (e.Button == MouseButtons.Left && hit.RowIndex >= 0 && hit.ColumnIndex == grid.Columns["Drag"].Index)
                {
                    // Commits a pending cell edit before the drag can rebuild the rows.
                    grid.EndEdit();
                    dragOrigin = e.Location;
                    dragAccount = (Account)grid.Rows[hit.RowIndex].Tag;
                }
            };
            grid.MouseMove += delegate(object sender, MouseEventArgs e) {
                if (e.Button != MouseButtons.Left || dragAccount == null)
                {
                    return;
                }

                // DragSize is the system drag threshold; moves inside this rectangle around the
                // press are treated as an ordinary click.
                Size dragArea = SystemInformation.DragSize;
                Rectangle noDragZone = new Rectangle(
                    dragOrigin.X - (dragArea.Width / 2),
                    dragOrigin.Y - (dragArea.Height / 2),
                    dragArea.Width,
                    dragArea.Height);

                if (noDragZone.Contains(e.Location))
                {
                    return;
                }

                // The armed account is cleared before DoDragDrop, which blocks until drop or
                // cancel, so later MouseMove events cannot start a second drag.
                Account account = dragAccount;
                dragAccount = null;
                try
                {
                    grid.DoDragDrop(new AccountDrag { Owner = this, Account = account }, DragDropEffects.Move);
                }
                finally
                {
                    // Runs on drop, cancel or exception, so a stale insertion line never stays
                    // painted.
                    insertion = -1;
                    grid.Invalidate();
                }
            };
            grid.MouseUp += delegate { dragAccount = null; };

            grid.DragOver += delegate(object sender, DragEventArgs e) {
                AccountDrag data = e.Data.GetData(typeof(AccountDrag)) as AccountDrag;
                // Rejects drags from another form instance and accounts no longer in the list, for
                // example one removed meanwhile.
                if (data == null || data.Owner != this || !settings.Accounts.Contains(data.Account))
                {
                    e.Effect = DragDropEffects.None;
                    insertion = -1;
                    grid.Invalidate();
                    return;
                }

                e.Effect = DragDropEffects.Move;
                // DragEventArgs carries screen coordinates, so they are converted before hit
                // testing.
                Point point = grid.PointToClient(new Point(e.X, e.Y));

                // Autoscroll at the edges, throttled.
                if (grid.Rows.Count > 0 && dragClock.ElapsedMilliseconds - lastScroll >= 150)
                {
                    // Pointer within 20 px below the headers scrolls up one row; within 24 px of
                    // the bottom it scrolls down one. Checked at most once every 150 ms.
                    int first = grid.FirstDisplayedScrollingRowIndex;
                    if (first >= 0)
                    {
                        if (point.Y < grid.ColumnHeadersHeight + 20 && first > 0) grid.FirstDisplayedScrollingRowIndex = first - 1;
                        else if (point.Y > grid.Height - 24 && first < grid.Rows.Count - 1) grid.FirstDisplayedScrollingRowIndex = first + 1;
                    }
                    lastScroll = dragClock.ElapsedMilliseconds;
                }

                DataGridView.HitTestInfo info = grid.HitTest(point.X, point.Y);
                if (info.RowIndex >= 0)
                {
                    Rectangle rect = grid.GetRowDisplayRectangle(info.RowIndex, false);
                    // Upper half of a row means the gap above it, lower half the gap below.
                    // Example: row 3 with top 200 and height 36: Y 210 < 218 gives 3, Y 225 gives
                    // 4.
                    insertion = info.RowIndex + (point.Y < rect.Top + rect.Height / 2 ? 0 : 1);
                }
                else insertion = point.Y <= grid.ColumnHeadersHeight ? 0 : grid.Rows.Count;
                grid.Invalidate();
            };
            grid.DragLeave += delegate {
                insertion = -1;
                grid.Invalidate();
            };
            grid.DragDrop += delegate(object sender, DragEventArgs e) {
                AccountDrag data = e.Data.GetData(typeof(AccountDrag)) as AccountDrag;
                // Insertion is read before it is reset, so the target survives the clear.
                int target = insertion;
                insertion = -1;
                if (data != null && data.Owner == this) MoveAccount(data.Account, target);
                grid.Invalidate();
            };
            grid.Paint += delegate(object sender, PaintEventArgs e) {
                if (insertion < 0 || grid.Rows.Count == 0) return;
                int y;
                // A gap after all rows is drawn at the bottom of the last row; any other gap at
                // the top of its row.
                if (insertion >= grid.Rows.Count) y = grid.GetRowDisplayRectangle(grid.Rows.Count - 1, false).Bottom;
                else y = grid.GetRowDisplayRectangle(insertion, false).Top;
                // A line that would fall on the header area is not drawn.
                if (y < grid.ColumnHeadersHeight) return;
                using (Pen pen = new Pen(Color.FromArgb(145, 174, 216), 3)) e.Graphics.DrawLine(pen, 0, y, grid.ClientSize.Width, y);
            };

            ToolStripMenuItem front = new ToolStripMenuItem("Bring to front") { Name = "BringToFront" };
            front.Click += delegate
            {
                DataGridViewRow row = grid.CurrentRow;
                if (row == null) return;
                int pid; ulong birthTime;
                // The monitor supplies the process id and birth time of the account's client; a
                // missing identity or failed activation is only logged.
                if (!monitor.ClientIdentity((Account)row.Tag, out pid, out birthTime) ||
                    !GameWindow.Activate(pid, birthTime))
                    Log("Could not bring this account's L2 window to the front.");
            };
            appearanceMenu.Items.Insert(0, new ToolStripSeparator());
            appearanceMenu.Items.Insert(0, front);
            // The item is clickable only when the monitor knows a client for the selected account.
            appearanceMenu.Opening += delegate {
                int pid; ulong birthTime;
                front.Enabled = grid.CurrentRow != null &&
                                monitor.ClientIdentity((Account)grid.CurrentRow.Tag, out pid, out birthTime);
            };
        }

        /// <summary>
        /// Target is a gap index from 0 to Count. Removing the account shifts later entries up, so
        /// a gap after its current slot is lowered by one. Example: A,B,C,D moving A (0) to gap 3
        /// gives index 2, which yields B,C,A,D. Gaps 0 and 1 for A both give index 0, so nothing
        /// moves and false is returned.
        /// </summary>
        internal bool MoveAccount(Account account, int target)
        {
            if (target < 0 || target > settings.Accounts.Count || !settings.Accounts.Contains(account) || !grid.EndEdit()) return false;
            // Copies grid edits into the accounts first, since LoadRows later rebuilds every row
            // from settings.
            Sync();
            int current = settings.Accounts.IndexOf(account);
            int index = target > current ? target - 1 : target;
            if (index == current) return false;
            // Snapshot of the old order, put back when the save fails, so memory matches the saved
            // file.
            Account[] previous = settings.Accounts.ToArray();
            settings.Accounts.RemoveAt(current);
            settings.Accounts.Insert(index, account);
            if (!TrySave())
            {
                settings.Accounts.Clear(); settings.Accounts.AddRange(previous); return false;
            }
            // Rows are rebuilt only after a successful save; SelectAppearanceRow then selects the
            // moved account at its new index.
            LoadRows();
            SelectAppearanceRow(index);
            return true;
        }
    }
}
