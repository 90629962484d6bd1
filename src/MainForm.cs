/*
 * Main window: the constructor builds the whole layout, binds one grid row to each account in
 * settings.Accounts through the row's Tag, and wires every control. Edits flow back into the
 * accounts through Sync, which TrySave calls before writing the INI file; many handlers change
 * settings and revert them when TrySave fails. A 500 ms timer polls the monitor and writes each
 * account's status and online time into its row. A 2 s timer refreshes the DLL warning shown in
 * the notice label. The toggle checks the client path and accounts before starting the monitor,
 * and SetActive locks editing while it runs. Closing the window by hand hides it to the tray;
 * ExitApplication saves and really closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace CalviTec
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Palette shared with the appearance and account-tool partial files.
        /// </summary>
        static readonly Color Navy = Color.FromArgb(8, 17, 42), Red = Color.FromArgb(174, 9, 17), Green = Color.FromArgb(23, 126, 88), Surface = Color.FromArgb(28, 34, 47), Ink = Color.FromArgb(226, 232, 242);
        readonly Settings settings; readonly string ini; readonly MonitorEngine monitor = new MonitorEngine();
        readonly Label statisticsText = new Label();
        readonly DataGridView grid = new AccountGrid(); readonly TextBox path = new TextBox(), events = new TextBox();
        readonly Button discordSettings = new DiscordSettingsButton(), toggle = new Button(), browse = new Button(), add = new Button(), remove = new Button(), save = new Button();
        readonly Label notice = new Label(); readonly CheckBox showPasswords = new CheckBox(), revealUsers = new CheckBox(), characterTitle = new CheckBox(), centerWindows = new CheckBox(), loginDelays = new CheckBox();
        readonly Timer timer = new Timer(), dllTimer = new Timer(); string currentDllWarning;
        /// <summary>
        /// loading blocks Sync while LoadRows fills the grid, syncing blocks re-entry into Sync,
        /// and exitRequested makes FormClosing close instead of hiding.
        /// </summary>
        readonly NotifyIcon tray = new NotifyIcon(); readonly ContextMenuStrip trayMenu = new ContextMenuStrip(); bool loading, syncing, exitRequested;
        void UpdateDiscordButton()
        {
            discordSettings.Text = settings.DiscordNotifications ? "Discord alerts  ON" : "Discord alerts";
            discordSettings.BackColor = settings.DiscordNotifications ? Color.FromArgb(65, 80, 165) : Surface;
        }

        /// <summary>
        /// Rebuilt from the monitor's counters on every timer tick.
        /// </summary>
        void UpdateStatistics()
        {
            SessionStatistics s = monitor.Statistics;
            statisticsText.Text = "Online now     " + monitor.OnlineCount + "\r\n"
                                + "Auto-logins     " + s.Logins + "\r\n"
                                + "Disconnections     " + s.Disconnections + "\r\n"
                                + "Critical errors     " + s.CriticalErrors + "\r\n"
                                + "Auto-recoveries     " + s.Recoveries + "\r\n"
                                + "Client launches     " + s.Launches;
        }
        /// <summary>
        /// Trailing separators are trimmed so GetParent returns the folder above, e.g.
        /// "C:\Tools\Monitor\" gives "C:\Tools". When there is no parent, the input is returned
        /// unchanged.
        /// </summary>
        internal static string BrowseDirectory(string executableDirectory)
        {
            DirectoryInfo parent = Directory.GetParent(executableDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return parent == null ? executableDirectory : parent.FullName;
        }

        public MainForm(Settings input, string file)
        {
            settings = input; ini = file;
            Text = "CalviTec Auto-Login v2.21";
            Font = new Font("Segoe UI", 10);
            BackColor = Color.FromArgb(17, 22, 32); ForeColor = Ink; MinimumSize = new Size(1200, 748);
            Size = new Size(1360, 828); StartPosition = FormStartPosition.CenterScreen;
            // If extraction fails, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Six rows from top: header, client path, action buttons, grid with statistics (takes
            // the remaining height), status options with toggle, and event log.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(24) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
            Controls.Add(root);

            Panel header = new Panel { Dock = DockStyle.Fill, BackColor = Navy };
            PictureBox logo = new PictureBox { Bounds = new Rectangle(16, 12, 100, 74), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CalviTec.Logo.png"))
            {
                // Copied into a new Bitmap because an image from Image.FromStream needs its stream
                // open, and this stream is disposed at the end of the using block.
                if (stream != null) using (Image source = Image.FromStream(stream)) logo.Image = new Bitmap(source);
            }
            header.Controls.Add(logo);
            header.Controls.Add(new Label { Text = "CalviTec Auto-Login v2.21", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 21), AutoSize = true, Location = new Point(136, 15) });
            header.Controls.Add(new Label { Text = "ACCOUNT MONITOR   /   Automatic login & reconnect", ForeColor = Color.FromArgb(183, 194, 213), AutoSize = true, Location = new Point(139, 58) });
            root.Controls.Add(header);

            TableLayoutPanel pathRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(0, 10, 0, 0) };
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116));
            pathRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
            pathRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            pathRow.Controls.Add(new Label { Text = "GAME CLIENT · L2.exe", AutoSize = true, ForeColor = Ink }, 0, 0);
            path.BackColor = Surface; path.ForeColor = Ink; path.BorderStyle = BorderStyle.FixedSingle; path.Dock = DockStyle.Fill; path.Text = settings.ClientPath;
            pathRow.Controls.Add(path, 0, 1);
            Style(browse, "Browse…", Surface); browse.Dock = DockStyle.Fill; pathRow.Controls.Add(browse, 1, 1);
            root.Controls.Add(pathRow);

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 0) };
            Style(add, "+ Add account", Surface); Style(remove, "Remove", Surface); Style(save, "Save Accounts", Surface);
            actions.Controls.AddRange(new Control[] { add, remove, save });
            showPasswords.Text = "Show passwords"; showPasswords.AutoSize = true; showPasswords.Margin = new Padding(18, 7, 0, 0); actions.Controls.Add(showPasswords);
            revealUsers.Text = "Reveal usernames"; revealUsers.AutoSize = true; revealUsers.Margin = new Padding(18, 7, 0, 0);
            actions.Controls.Add(revealUsers);
            // Styled here but placed later in the status panel under the checkboxes.
            Style(discordSettings, "Discord alerts", Color.FromArgb(88, 101, 242));
            discordSettings.Size = new Size(145, 32); discordSettings.Margin = new Padding(3, 0, 0, 3);
            root.Controls.Add(actions);
            discordSettings.Click += new EventHandler(delegate
            {
                using (DiscordAlertsForm dialog = new DiscordAlertsForm(settings))
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // Old values are kept so a failed save leaves settings matching the file.
                        bool previousAlerts = settings.DiscordNotifications;
                        string previousWebhook = settings.DiscordWebhook;
                        settings.DiscordNotifications = dialog.AlertsEnabled;
                        settings.DiscordWebhook = dialog.WebhookUrl;
                        if (TrySave())
                        {
                            UpdateDiscordButton();
                            Log(settings.DiscordNotifications ? "Discord recovery alerts enabled." : "Discord recovery alerts disabled.");
                        }
                        else
                        {
                            settings.DiscordNotifications = previousAlerts;
                            settings.DiscordWebhook = previousWebhook;
                        }
                    }
            });
            UpdateDiscordButton();

            grid.Dock = DockStyle.Fill; grid.BackgroundColor = Surface; grid.BorderStyle = BorderStyle.None;
            grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersDefaultCellStyle.BackColor = Navy; grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersHeight = 38; grid.RowTemplate.Height = 36;
            grid.DefaultCellStyle.BackColor = Surface; grid.DefaultCellStyle.ForeColor = Ink; grid.GridColor = Color.FromArgb(52, 61, 78);
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(33, 40, 55); grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(53, 73, 102); grid.DefaultCellStyle.SelectionForeColor = Ink;
            // Order matters: Sync and the timer read cells 0 to 4 (use, username, password,
            // character, status), and MaskedColumn uses 1 and 2. The columns added later are
            // appended after these.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Enabled", HeaderText = "Use", FillWeight = 28 });
            grid.Columns.Add("Username", "Username"); grid.Columns.Add("Password", "Password"); grid.Columns.Add("Character", "Character / slot");
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Status", ReadOnly = true, FillWeight = 145 });
            // Appearance must run first: the account tools insert at the top of its menu, and
            // their NotSortable loop also covers the Emoji column.
            InitializeAppearance();
            InitializeAccountTools();
            TableLayoutPanel gridPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
            gridPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            gridPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
            gridPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            gridPanel.Controls.Add(grid, 0, 0);
            Panel statsPanel = new Panel { Dock = DockStyle.Fill, BackColor = Navy, Padding = new Padding(18), Margin = new Padding(16, 0, 0, 0) };
            TableLayoutPanel statsStack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            statsStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            statsStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            statsStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
            statsStack.Controls.Add(new Label { Text = "SESSION STATISTICS", Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 12) }, 0, 0);
            statisticsText.Dock = DockStyle.Fill; statisticsText.ForeColor = Ink; statisticsText.Font = new Font("Segoe UI", 11);
            statsStack.Controls.Add(statisticsText, 0, 1);
            statsStack.Controls.Add(new Label { Text = "Since Monitor opened.\r\nCritical errors: unexpected exits with an error code.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(164, 182, 206), Font = new Font("Segoe UI", 8) }, 0, 2);
            statsPanel.Controls.Add(statsStack);
            gridPanel.Controls.Add(statsPanel, 1, 0);
            root.Controls.Add(gridPanel);
            UpdateStatistics();
            // Runs after both initializers because it fills the Emoji, OnlineTime and Drag cells
            // they add.
            LoadRows();

            TableLayoutPanel controls = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0, 12, 0, 6) };
            controls.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
            FlowLayoutPanel status = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            notice.AutoSize = true; notice.ForeColor = Ink; notice.Text = "Monitor is off · Slot numbering starts at 0"; status.Controls.Add(notice);
            characterTitle.Text = "Character name in L2 window title";
            characterTitle.AutoSize = true;
            characterTitle.Checked = settings.CharacterWindowTitle;
            status.Controls.Add(characterTitle);
            loginDelays.Text = "Enable login / reconnect delays";
            loginDelays.AutoSize = true; loginDelays.Checked = settings.EnableLoginDelays; status.Controls.Add(loginDelays);
            loginDelays.CheckedChanged += delegate
            {
                settings.EnableLoginDelays = loginDelays.Checked;
                TrySave();
                Log("Login delays " + (loginDelays.Checked ? "enabled" : "disabled — fast mode") + " for new clients and future reconnects.");
            };
            centerWindows.Text = "Center game windows";
            centerWindows.AutoSize = true; centerWindows.Checked = settings.CenterWindows; centerWindows.CheckedChanged += delegate { settings.CenterWindows = centerWindows.Checked; settings.WindowPlacement = centerWindows.Checked ? PlacementMode.CenterOnce : PlacementMode.Default; TrySave(); Log("Center game windows " + (centerWindows.Checked ? "enabled" : "disabled") + "."); };
            status.Controls.Add(centerWindows);
            status.Controls.Add(discordSettings);
            controls.Controls.Add(status);
            characterTitle.CheckedChanged += delegate
            {
                settings.CharacterWindowTitle = characterTitle.Checked;
                // Unchecking asks the monitor to restore the game window titles.
                if (!characterTitle.Checked) monitor.RestoreTitles();
                TrySave();
            };
            Style(toggle, "Monitor is off", Red); toggle.Dock = DockStyle.Fill; toggle.Font = new Font("Segoe UI Semibold", 14); controls.Controls.Add(toggle);
            root.Controls.Add(controls);
            events.Dock = DockStyle.Fill; events.Multiline = true; events.ReadOnly = true; events.ScrollBars = ScrollBars.Vertical; events.BackColor = Color.FromArgb(12, 17, 26); events.ForeColor = Color.FromArgb(164, 182, 206); events.BorderStyle = BorderStyle.FixedSingle; events.Font = new Font("Consolas", 9); root.Controls.Add(events);
            // Discord log lines are marshalled onto the UI thread with BeginInvoke. They are
            // dropped when the form has no handle or is being disposed; the
            // InvalidOperationException BeginInvoke throws during teardown is swallowed.
            monitor.SetDiscordLog(delegate(string line) { if (IsDisposed || Disposing || !IsHandleCreated) return; try { BeginInvoke(new Action(delegate { if (!IsDisposed) Log(line); })); } catch (InvalidOperationException) { } });
            monitor.Log = Log; Log("Ready. Settings are saved beside this executable.");
            // New and removed accounts change the list and rows only; they are written by a later
            // save.
            add.Click += delegate { settings.Accounts.Add(new Account()); LoadRows(); };
            remove.Click += delegate { if (grid.CurrentRow != null) { settings.Accounts.Remove((Account)grid.CurrentRow.Tag); LoadRows(); } };
            save.Click += delegate { TrySave(); };
            browse.Click += delegate { using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Lineage II client (L2.exe)|L2.exe", CheckFileExists = true, InitialDirectory = BrowseDirectory(AppDomain.CurrentDomain.BaseDirectory), FileName = "L2.exe" }) if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.FileName; };
            grid.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs e)
            {
                // Shows at most 16 asterisks, e.g. 5 for a 5-character password and 16 for a
                // 20-character one; only the displayed text changes, not the cell value.
                if (MaskedColumn(e.ColumnIndex))
                    if (e.Value != null) { e.Value = new string('*', Math.Min(16, e.Value.ToString().Length)); e.FormattingApplied = true; }
            };
            showPasswords.CheckedChanged += delegate { RefreshMask(); };
            // Turning reveal off also clears the event log, since earlier lines may contain
            // usernames.
            revealUsers.CheckedChanged += delegate { RefreshMask(); if (!revealUsers.Checked) events.Clear(); };
            grid.EditingControlShowing += delegate(object sender, DataGridViewEditingControlShowingEventArgs e)
            {
                TextBox box = e.Control as TextBox;
                // The editor text box is masked like the column being edited.
                if (box != null) { box.BackColor = Surface; box.ForeColor = Ink; box.UseSystemPasswordChar = MaskedColumn(grid.CurrentCell.ColumnIndex); }
            };
            grid.CellBeginEdit += delegate(object sender, DataGridViewCellCancelEventArgs e) { if (e.ColumnIndex == grid.Columns["Status"].Index) e.Cancel = true; };
            // Every committed cell change is copied straight into the accounts, except while
            // LoadRows is filling the grid.
            grid.CellValueChanged += delegate { if (!loading) Sync(); };
            // Checkbox clicks are committed immediately so CellValueChanged, and thus Sync, runs
            // without leaving the cell.
            grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            toggle.Click += delegate
            {
                // Stopping only halts monitoring; running clients stay open.
                if (monitor.Active) { monitor.Stop(); SetActive(false); Log("Monitor stopped. Existing clients stay open."); return; }
                // Saving first also syncs the grid, so the checks below see the current path and
                // accounts.
                if (!TrySave()) return;
                if (!File.Exists(settings.ClientPath) || !string.Equals(Path.GetFileName(settings.ClientPath), "L2.exe", StringComparison.OrdinalIgnoreCase))
                { MessageBox.Show(this, "Choose your L2.exe first."); return; }
                string runtimeWarning = RuntimePayload.Warning(settings.ClientPath);
                if (runtimeWarning != null)
                {
                    notice.ForeColor = Color.FromArgb(255, 105, 115); notice.Text = runtimeWarning;
                    MessageBox.Show(this, runtimeWarning); return;
                }
                if (!settings.Accounts.Any(delegate(Account a) { return a.Enabled; })) { MessageBox.Show(this, "Add and enable at least one account."); return; }
                foreach (Account account in settings.Accounts.Where(delegate(Account a) { return a.Enabled; }))
                {
                    string problem = LaunchArguments.Validate(account);
                    if (problem != null) { MessageBox.Show(this, (revealUsers.Checked ? account.Username : "Account " + (settings.Accounts.IndexOf(account) + 1)) + ": " + problem); return; }
                }
                // Enabled accounts are grouped by username ignoring case; any name used by two
                // enabled rows blocks the start.
                if (settings.Accounts.Where(delegate(Account a) { return a.Enabled; }).GroupBy(delegate(Account a) { return a.Username; }, StringComparer.OrdinalIgnoreCase).Any(delegate(IGrouping<string, Account> g) { return g.Count() > 1; })) { MessageBox.Show(this, "Enable one character per account to prevent duplicate logins."); return; }
                monitor.Start(); SetActive(true); Log("Monitor enabled.");
            };
            timer.Interval = 500;
            timer.Tick += delegate
            {
                try
                {
                    // Any exception during a tick is logged and stops the monitor, so one failure
                    // does not repeat every 500 ms.
                    monitor.Poll(settings);
                    UpdateStatistics();
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        Account a = (Account)row.Tag;
                        string next = monitor.Runtime(a).Status;
                        // Cell 4 is Status; a line is logged only when the status text changes.
                        if (Convert.ToString(row.Cells[4].Value) != next) Log(a.Username + " · " + next);
                        row.Cells[4].Value = next;
                        row.Cells["OnlineTime"].Value = monitor.Runtime(a).Online.Text;
                    }
                    // A DLL warning takes priority over the monitor's notice and turns the text
                    // red.
                    notice.ForeColor = currentDllWarning == null ? Ink : Color.FromArgb(255, 105, 115);
                    notice.Text = currentDllWarning ?? monitor.Notice;
                }
                catch (Exception exception) { Log(exception.Message); monitor.Stop(); SetActive(false); }
            };
            timer.Start();
            dllTimer.Interval = 2000; dllTimer.Tick += delegate { CheckDllStatus(); }; path.TextChanged += delegate { CheckDllStatus(); };
            CheckDllStatus(); dllTimer.Start();
            tray.Icon = Icon ?? SystemIcons.Application; tray.Text = "CalviTec Auto-Login v2.21 · Monitor OFF"; tray.Visible = true;
            trayMenu.BackColor = Surface;
            trayMenu.ForeColor = Ink;
            trayMenu.ShowImageMargin = false;
            trayMenu.ShowCheckMargin = false;
            trayMenu.Renderer = new AppearanceMenuRenderer();
            trayMenu.Items.Add("Open", null, delegate { RestoreWindow(); }); trayMenu.Items.Add("Exit", null, delegate { ExitApplication(); }); tray.ContextMenuStrip = trayMenu;
            tray.DoubleClick += delegate { RestoreWindow(); };
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // A user close saves and hides to the tray. Other close reasons, including
                // ExitApplication, stop both timers and let the form close.
                if (!exitRequested && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; TrySave(); Hide(); return; }
                timer.Stop(); dllTimer.Stop();
            };
        }

        /// <summary>
        /// Drag payload; Owner lets drop handlers reject a drag coming from another form instance.
        /// </summary>
        private sealed class AccountDrag
        {
            internal MainForm Owner;
            internal Account Account;
        }

        static void Style(Button b, string text, Color color) { b.Text = text; b.BackColor = color; b.ForeColor = Color.White; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.Size = new Size(118, 32); b.Cursor = Cursors.Hand; }
        /// <summary>
        /// Rebuilds every row from settings.Accounts in list order; each row's Tag holds its
        /// account. The loading flag keeps CellValueChanged from calling Sync on half-filled rows.
        /// </summary>
        void LoadRows()
        {
            loading = true; grid.Rows.Clear();
            foreach (Account a in settings.Accounts)
            {
                int row = grid.Rows.Add(a.Enabled, a.Username, a.Password, a.Character, monitor.Runtime(a).Status);
                grid.Rows[row].Tag = a;
                ApplyAppearance(grid.Rows[row]);
                grid.Rows[row].Cells["OnlineTime"].Value = monitor.Runtime(a).Online.Text;
                grid.Rows[row].Cells["Drag"].Value = "≡";
            }
            loading = false;
        }
        /// <summary>
        /// Copies every row's cells into its account and the path box into settings. Convert turns
        /// a null cell into an empty string or false. The syncing flag stops nested calls, such as
        /// MoveAccount calling Sync while TrySave's Sync runs.
        /// </summary>
        void Sync()
        {
            if (syncing) return; syncing = true;
            try
            {
            foreach (DataGridViewRow row in grid.Rows)
            {
                Account a = (Account)row.Tag;
                // Editing an existing account starts a new launch identity.
                string username = Convert.ToString(row.Cells[1].Value), password = Convert.ToString(row.Cells[2].Value), character = Convert.ToString(row.Cells[3].Value);
                if (a.Username != username || a.Password != password || a.Character != character) a.Id = Guid.NewGuid().ToString("N");
                a.Enabled = Convert.ToBoolean(row.Cells[0].Value);
                a.Username = username;
                a.Password = password;
                a.Character = character;
            }
            settings.ClientPath = path.Text;
            }
            finally { syncing = false; }
        }
        /// <summary>
        /// Commits any open edit, syncs and writes the INI file. On an exception it shows the error
        /// and returns false so callers can undo their changes.
        /// </summary>
        bool TrySave()
        {
            try { grid.EndEdit(); Sync(); settings.Save(ini); Log("Saved " + settings.Accounts.Count + " accounts."); return true; }
            catch (Exception e) { MessageBox.Show(this, "Cannot save INI: " + e.Message); return false; }
        }
        void SetActive(bool active)
        {
            // Non-editable columns are re-marked read-only on every call, whatever the grid-wide
            // ReadOnly value.
            toggle.Text = active ? "Monitor is running" : "Monitor is off"; toggle.BackColor = active ? Green : Red;
            grid.ReadOnly = active; grid.Columns["Status"].ReadOnly = true; grid.Columns["Emoji"].ReadOnly = true;
            grid.Columns["OnlineTime"].ReadOnly = true; grid.Columns["Drag"].ReadOnly = true;
            path.ReadOnly = active; browse.Visible = add.Visible = remove.Visible = !active;
            tray.Text = "CalviTec Auto-Login v2.21 · Monitor " + (active ? "ON" : "OFF");
        }
        protected override void WndProc(ref Message message)
        {
            // Program.OpenMessage restores the window instead of going to default handling.
            if (message.Msg == (int)Program.OpenMessage) { RestoreWindow(); return; }
            base.WndProc(ref message);
        }
        /// <summary>
        /// Runs every 2 s and on each path edit, so the warning follows the typed path before it is
        /// saved.
        /// </summary>
        void CheckDllStatus()
        {
            currentDllWarning = RuntimePayload.Warning(path.Text);
            notice.ForeColor = currentDllWarning == null ? Ink : Color.FromArgb(255, 105, 115);
            notice.Text = currentDllWarning ?? monitor.Notice;
        }
        /// <summary>
        /// Show is needed because closing by hand only hides the form.
        /// </summary>
        public void RestoreWindow() { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); BringToFront(); }
        public void ExitApplication()
        {
            // If saving fails, the window stays open and the app keeps running.
            if (!TrySave()) return;
            exitRequested = true; Close();
        }
        protected override void Dispose(bool disposing)
        {
            // The tray icon is hidden before disposal so it leaves the notification area.
            if (disposing) { timer.Stop(); timer.Dispose(); dllTimer.Stop(); dllTimer.Dispose(); tray.Visible = false; tray.Dispose(); trayMenu.Dispose(); appearanceMenu.Dispose(); emojiFont.Dispose(); monitor.Dispose(); }
            base.Dispose(disposing);
        }
        bool MaskedColumn(int column)
        {
            // Column 1 is Username and column 2 Password; each is masked unless its checkbox is
            // ticked.
            return (column == 1 && !revealUsers.Checked) || (column == 2 && !showPasswords.Checked);
        }
        void RefreshMask()
        {
            // Invalidating re-runs CellFormatting with the new mask, and an open editor is updated
            // too.
            grid.InvalidateColumn(1);
            grid.InvalidateColumn(2);
            TextBox box = grid.EditingControl as TextBox;
            if (box != null && grid.CurrentCell != null) box.UseSystemPasswordChar = MaskedColumn(grid.CurrentCell.ColumnIndex);
        }
        void Log(string value)
        {
            // The webhook URL and every non-empty password are replaced before the line is written
            // anywhere.
            if (!string.IsNullOrEmpty(settings.DiscordWebhook))
                value = value.Replace(settings.DiscordWebhook, "[webhook hidden]");
            // Longest passwords are replaced first: with "abc" and "abcdef", replacing "abc" first
            // would leave "********def".
            foreach (string secret in settings.Accounts.Select(delegate(Account a) { return a.Password; }).Where(delegate(string p) { return !string.IsNullOrEmpty(p); }).Distinct().OrderByDescending(delegate(string p) { return p.Length; }))
                value = value.Replace(secret, "********");
            MonitorEventLog.Write(value);
            // The log box is cleared once past 18000 characters, so it never grows without bound.
            if (events.TextLength > 18000) events.Clear();
            events.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + value + Environment.NewLine);
        }
    }
}
