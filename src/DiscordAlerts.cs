/*
 * Discord alerts: the webhook check, the post of one short JSON message off the UI thread, and the
 * modal dialog that edits the enable flag and the webhook address.
 */
using System;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalviTec
{
    public static class DiscordAlerts
    {
        /// <summary>
        /// Accepts https on discord.com or discordapp.com (canary. and ptb. too) with the path
        /// /api/webhooks/&lt;numeric id&gt;/&lt;token&gt;, an optional /v10 style version included.
        /// </summary>
        public static bool Validate(string url, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(url)) error = "Enter the Discord webhook URL.";
            else if (!Regex.IsMatch(url.Trim(), @"^https://(?:(?:canary|ptb)\.)?discord(?:app)?\.com/api(?:/v\d+)?/webhooks/\d+/[A-Za-z0-9_\-]+/?$", RegexOptions.IgnoreCase))
                error = "Use a Discord webhook URL: https://discord.com/api/webhooks/<id>/<token>.";
            return error == null;
        }

        /// <summary>
        /// Posts {"content": message} on a worker thread and reports "sent" or the failure.
        /// </summary>
        public static Task Send(string webhook, string message, Action<string> report)
        {
            return Task.Run(delegate
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/json";
                        client.Encoding = Encoding.UTF8;
                        client.UploadString(webhook, "POST", "{\"content\":" + Json(message) + "}");
                    }
                    report("Discord alert sent: " + message);
                }
                catch (Exception e) { report("Discord alert failed: " + e.Message); }
            });
        }

        static string Json(string value)
        {
            StringBuilder b = new StringBuilder("\"");
            foreach (char c in value)
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            return b.Append('"').ToString();
        }
    }

    /// <summary>
    /// Callers read AlertsEnabled and WebhookUrl after DialogResult.OK; Cancel changes nothing.
    /// </summary>
    public sealed class DiscordAlertsForm : Form
    {
        readonly CheckBox enabled = new CheckBox { Text = "Send Discord alerts for disconnections, critical errors and recoveries", AutoSize = true };
        readonly TextBox webhook = new TextBox { Width = 520, BackColor = Color.FromArgb(28, 34, 47), ForeColor = Color.FromArgb(226, 232, 242), BorderStyle = BorderStyle.FixedSingle };
        public bool AlertsEnabled { get; private set; }
        public string WebhookUrl { get; private set; }

        public DiscordAlertsForm(Settings settings)
        {
            Text = "Discord alerts"; Font = new Font("Segoe UI", 10); BackColor = Color.FromArgb(17, 22, 32); ForeColor = Color.FromArgb(226, 232, 242);
            ClientSize = new Size(580, 200); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            enabled.Checked = settings.DiscordNotifications; webhook.Text = settings.DiscordWebhook;
            FlowLayoutPanel layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20) };
            layout.Controls.Add(enabled);
            layout.Controls.Add(new Label { Text = "Webhook URL", AutoSize = true, Margin = new Padding(3, 12, 3, 3) });
            layout.Controls.Add(webhook);
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Width = 524, Margin = new Padding(0, 16, 0, 0) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(28, 34, 47) };
            Button ok = new Button { Text = "OK", AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(88, 101, 242) };
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok); layout.Controls.Add(buttons);
            Controls.Add(layout);
            AcceptButton = ok; CancelButton = cancel;
            // OK has no DialogResult of its own, so a refused URL keeps the dialog open.
            ok.Click += delegate
            {
                string url = webhook.Text.Trim(), error;
                if (enabled.Checked && !DiscordAlerts.Validate(url, out error)) { MessageBox.Show(this, error); return; }
                AlertsEnabled = enabled.Checked; WebhookUrl = url; DialogResult = DialogResult.OK; Close();
            };
        }
    }
}
