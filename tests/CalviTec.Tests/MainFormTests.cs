/*
 * Tests that drive MainForm through its private controls, reached by field name with
 * Support.Field, and check what lands in the grid and in the INI file. xUnit builds a new instance
 * for each test, so each test gets its own form over a fresh INI in a temporary directory. Add
 * fills new rows and clicks save, so later steps work on stored accounts. Button clicks run their
 * handlers on the test thread. Tests that need the monitor's timer pump messages through
 * Support.WaitFor with Application.DoEvents.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalviTec;
using Xunit;

namespace CalviTec.Tests
{
    public sealed class MainFormTests : IDisposable
    {
        readonly string ini = Path.Combine(Support.TempDirectory(), "CalviTec.ini");
        readonly MainForm form;
        readonly DataGridView grid;

        public MainFormTests()
        {
            // Connection recovery is off so MonitorEngine.Poll never holds launches on link
            // health, and the toggle test can launch at once.
            new Settings { ConnectionRecovery = false }.Save(ini);
            form = new MainForm(Settings.Load(ini), ini); form.Show();
            grid = Support.Field<DataGridView>(form, "grid");
        }
        void Click(string button) { Support.Field<Button>(form, button).PerformClick(); }
        Settings Add(params string[] usernames)
        {
            foreach (string username in usernames)
            {
                Click("add");
                DataGridViewRow row = grid.Rows[grid.Rows.Count - 1];
                // Cells 1, 2 and 3 are the username, password and character, as the round-trip
                // test reads them back.
                row.Cells[1].Value = username; row.Cells[2].Value = "pw-" + username; row.Cells[3].Value = "0";
            }
            Click("save");
            // The form's own Settings are returned, so tests pass the same Account objects the
            // rows are tagged with to MoveAccount and monitor.Runtime.
            return Support.Field<Settings>(form, "settings");
        }
        /// <summary>
        /// The INI text is read right after the click, so the caller can check that a menu choice
        /// is saved without pressing save.
        /// </summary>
        string Menu(ContextMenuStrip menu, string parent, string item) { ((ToolStripMenuItem)menu.Items[parent]).DropDownItems[item].PerformClick(); return File.ReadAllText(ini); }

        [Fact]
        public void AccountsAreAddedEditedRemovedAndReadBackWithoutPlainSecrets()
        {
            Add("alice", "bob");
            grid.Rows[0].Cells[3].Value = "Hero";
            // Remove acts on the row of the current cell, here bob's row.
            grid.CurrentCell = grid.Rows[1].Cells[1]; Click("remove");
            Click("save");
            string text = File.ReadAllText(ini);
            // The INI holds neither the username nor the password in plain text, yet Load gives
            // both back.
            Assert.DoesNotContain("alice", text); Assert.DoesNotContain("pw-alice", text);
            Account only = Settings.Load(ini).Accounts.Single();
            Assert.Equal(new[] { "alice", "pw-alice", "Hero" }, new[] { only.Username, only.Password, only.Character });
        }

        [Fact]
        public void UsernamesAndPasswordsAreMaskedUntilRevealed()
        {
            Add("alice");
            grid.Rows[0].Cells[2].Value = new string('x', 20);
            // A 5-character username shows 5 asterisks, and a 20-character password shows 16.
            Assert.Equal(new[] { "*****", new string('*', 16) }, new[] { grid.Rows[0].Cells[1].FormattedValue, grid.Rows[0].Cells[2].FormattedValue });
            Support.Field<CheckBox>(form, "showPasswords").Checked = true;
            Assert.Equal(new string('x', 20), grid.Rows[0].Cells[2].FormattedValue);
            // The password toggle leaves the username masked; each column has its own reveal box.
            Assert.Equal("*****", grid.Rows[0].Cells[1].FormattedValue);
            Support.Field<CheckBox>(form, "revealUsers").Checked = true;
            Assert.Equal("alice", grid.Rows[0].Cells[1].FormattedValue);
        }

        [Fact]
        public void TheClientPathIsSavedFromThePathBoxAndBrowseStartsAboveTheProgram()
        {
            string parent = Path.GetDirectoryName(ini);
            // For a program folder "<parent>/Tool/" with a trailing separator, browsing starts in
            // <parent>.
            Assert.Equal(parent, MainForm.BrowseDirectory(Path.Combine(parent, "Tool") + Path.DirectorySeparatorChar));
            Support.Field<TextBox>(form, "path").Text = Support.ClientStub();
            Click("save");
            Assert.Equal(Support.ClientStub(), Settings.Load(ini).ClientPath);
        }

        [Fact]
        public void CenterGameWindowsIsSavedAndCanBeTurnedOffAfterARestart()
        {
            Support.Field<CheckBox>(form, "centerWindows").Checked = true;
            // Ticking the box saves at once, with no save click, and turns placement into
            // CenterOnce.
            Assert.Equal(PlacementMode.CenterOnce, Settings.Load(ini).EffectivePlacement);
            // A second form over the same INI stands in for a restart; unticking there saves
            // Default.
            using (MainForm restarted = new MainForm(Settings.Load(ini), ini))
                Support.Field<CheckBox>(restarted, "centerWindows").Checked = false;
            Settings saved = Settings.Load(ini);
            Assert.False(saved.CenterWindows); Assert.Equal(PlacementMode.Default, saved.EffectivePlacement);
        }

        [Fact]
        public void TheRowMenuSetsAColourAndAnEmoji()
        {
            Add("alice", "bob");
            ContextMenuStrip menu = Support.Field<ContextMenuStrip>(form, "appearanceMenu");
            form.SelectAppearanceRow(1);
            // Only the selected row (index 1) is coloured; the first account keeps an empty
            // RowColor.
            Assert.Contains("RowColor=#233D60", Menu(menu, "RowColor", "ColorBlue"));
            Assert.Contains("Emoji=" + RowAppearance.Emojis[0], Menu(menu, "RowEmoji", "Emoji0"));
            Assert.Equal(RowAppearance.ColorOf("#233D60"), grid.Rows[1].DefaultCellStyle.BackColor);
            Assert.Equal(RowAppearance.Emojis[0], grid.Rows[1].Cells["Emoji"].Value);
            Assert.Equal("", Settings.Load(ini).Accounts[0].RowColor);
            menu.Items["ResetAppearance"].PerformClick();
            Assert.Equal("", Settings.Load(ini).Accounts[1].Emoji);
        }

        [Fact]
        public void ADraggedRowMovesToItsGapAndTheOrderIsSaved()
        {
            Settings settings = Add("a", "b", "c", "d");
            // Moving "a" to gap 3 puts it before "d": a b c d becomes b c a d.
            Assert.True(form.MoveAccount(settings.Accounts[0], 3));
            // This call returns false and leaves the order unchanged, as the next assertion shows.
            Assert.False(form.MoveAccount(settings.Accounts[0], 1));
            Assert.Equal("b c a d", string.Join(" ", grid.Rows.Cast<DataGridViewRow>().Select(r => ((Account)r.Tag).Username)));
            Assert.Equal("b c a d", string.Join(" ", Settings.Load(ini).Accounts.Select(a => a.Username)));
        }

        [Fact]
        public void ClosingHidesToTheTrayWhichOpensAndExits()
        {
            Add("alice");
            // The file is deleted first so the assertion below proves that closing writes it
            // again.
            File.Delete(ini);
            form.Close();
            Assert.False(form.Visible); Assert.False(form.IsDisposed);
            Assert.True(File.Exists(ini));
            ContextMenuStrip tray = Support.Field<ContextMenuStrip>(form, "trayMenu");
            // Tray item 0 shows the form again, and item 1 exits and disposes it.
            tray.Items[0].PerformClick();
            Assert.True(form.Visible);
            tray.Items[1].PerformClick();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void TheMonitorToggleLaunchesEnabledAccountsAndStops()
        {
            Settings settings = Add("alice");
            Support.Field<TextBox>(form, "path").Text = Support.ClientStub();
            Click("toggle");
            MonitorEngine monitor = Support.Field<MonitorEngine>(form, "monitor");
            try
            {
                // The client stub stays open, so the process is found while it runs.
                Support.WaitFor(() => monitor.Runtime(settings.Accounts[0]).Process != null, Application.DoEvents);
                Support.WaitFor(() => "Starting client".Equals(grid.Rows[0].Cells[4].Value), Application.DoEvents);
                Assert.Contains("alice · Starting client", Support.Field<TextBox>(form, "events").Text);
                Click("toggle");
                Assert.False(monitor.Active);
                // Stopping the monitor ends launching only, so the client is still running here.
                Assert.False(monitor.Runtime(settings.Accounts[0]).Process.HasExited);
            }
            finally { monitor.Runtime(settings.Accounts[0]).Process.Kill(); }
        }

        [Fact]
        public void TheDiscordDialogSavesTheEncryptedWebhook()
        {
            const string url = "https://discord.com/api/webhooks/123/token";
            EventHandler answer = null;
            // The dialog is modal and blocks the click below, so this idle handler fills it in
            // once it opens and then detaches itself so it runs a single time.
            answer = delegate
            {
                DiscordAlertsForm dialog = Application.OpenForms.OfType<DiscordAlertsForm>().FirstOrDefault();
                if (dialog == null) return;
                Application.Idle -= answer;
                Support.Field<CheckBox>(dialog, "enabled").Checked = true;
                Support.Field<TextBox>(dialog, "webhook").Text = url;
                dialog.AcceptButton.PerformClick();
            };
            Application.Idle += answer;
            Click("discordSettings");
            Assert.Equal("Discord alerts  ON", Support.Field<Button>(form, "discordSettings").Text);
            Assert.Contains("Discord recovery alerts enabled.", Support.Field<TextBox>(form, "events").Text);
            // The webhook is stored encrypted, so the host name never shows in the INI.
            Assert.DoesNotContain("discord.com", File.ReadAllText(ini));
            Settings saved = Settings.Load(ini);
            Assert.True(saved.DiscordNotifications); Assert.Equal(url, saved.DiscordWebhook);
        }

        /// <summary>
        /// The tray test has already disposed the form, so it is not disposed twice.
        /// </summary>
        public void Dispose() { if (!form.IsDisposed) form.Dispose(); }
    }
}
