/*
 * Builds a diagnostics ZIP on the local disk from a log folder. Create picks allowed log files
 * changed since the period start. It adds older per-process logs whose process id appears in a
 * recent main log name. Each file goes through Lines, a timestamp filter and a redactor into a
 * temporary archive, which replaces the chosen output only after everything succeeds. A summary
 * entry is written last, holding the limits, hashes of the program files and notes on each file.
 * The dialog gathers the period, path, saved passwords and webhook address on the UI thread. It
 * runs Create on a worker task and sends both Cancel and window closing to one token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalviTec
{
    /// <summary>
    /// The limits are shared by the selection, the reading and the summary text, so changing one
    /// constant changes both the behaviour and the wording shown in the summary.
    /// </summary>
    public static class DiagnosticsExport
    {
        /// <summary>
        /// Only the last 8 MiB of a larger file is read, and the same number caps the characters
        /// counted per file.
        /// </summary>
        public const long MaxFileInput = 8L * 1024 * 1024;
        /// <summary>
        /// Caps the total UTF-8 bytes of kept lines across all entries, counted before compression,
        /// so the ZIP itself can be smaller.
        /// </summary>
        public const long MaxOutput = 32L * 1024 * 1024;
        /// <summary>
        /// Selection takes one file more than this, so an extra file is counted as skipped rather
        /// than silently dropped.
        /// </summary>
        public const int MaxFiles = 200;
        /// <summary>
        /// A name passes only with both a .log or .log.previous ending and one of the listed
        /// prefixes; "Monitor-events-123.log.previous" passes, "CalviTec.ini" does not.
        /// </summary>
        internal static bool Allowed(string name)
        {
            return (name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".log.previous", StringComparison.OrdinalIgnoreCase)) && new[] { "CalviTec-", "Monitor-events-", "Master-Dsetup-", "Master-Exit-", "Discord-integrator-", "Activity-monitor-" }.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns one summary line with the file name, file version, length in bytes and uppercase
        /// SHA-256 hex. Any failure gives only the exception type name, so the export goes on.
        /// </summary>
        private static string Metadata(string filename)
        {
            try
            {
                if (!File.Exists(filename)) return Path.GetFileName(filename) + ": unavailable";
                var version = FileVersionInfo.GetVersionInfo(filename);
                // Read and delete sharing lets the hash run while another process still has the
                // file open.
                using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var hash = SHA256.Create())
                {
                    var digest = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
                    return Path.GetFileName(filename) + ": file_version=" + version.FileVersion + " bytes=" + stream.Length + " sha256=" + digest;
                }
            }
            catch (Exception exception) { return "metadata unavailable: " + exception.GetType().Name; }
        }
        /// <summary>
        /// Requires fromUtc &lt; toUtc and a span of at most seven days; a span of exactly seven
        /// days is accepted. Returns the counts of copied files, skipped files and bytes.
        /// Cancellation or any other failure removes the partial file and rethrows.
        /// </summary>
        public static ExportResult Create(string folder, string output, DateTime fromUtc, DateTime toUtc, IEnumerable<string> secrets, string clientPath, CancellationToken cancel)
        {
            if (fromUtc >= toUtc || toUtc - fromUtc > TimeSpan.FromDays(7)) throw new ArgumentException("Select a recent period up to 7 days.");
            // A random suffix keeps the working file apart from the target, and CreateNew below
            // fails rather than reuse an existing file.
            var temporary = output + "." + Guid.NewGuid().ToString("N") + ".partial";
            var result = new ExportResult { Path = output };
            var summary = new StringBuilder("CalviTec diagnostics v2.23\r\nUTC interval: " + fromUtc.ToString("o") + " to " + toUtc.ToString("o") + "\r\nNo INI, credentials file or upload included. Original logs unchanged.\r\nLimits: " + MaxFiles + " files, last " + (MaxFileInput >> 20) + " MiB per file, " + (MaxOutput >> 20) + " MiB sanitized output.\r\nRecords with UTC timestamps are filtered to interval. Untimestamped records rely on file modification time and may include context outside it.\r\n");
            summary.AppendLine(Metadata(Process.GetCurrentProcess().MainModule.FileName));
            summary.AppendLine(Metadata(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Romans.AutoLogin.dll")));
            // The client path's folder is used, so clientPath is expected to name a file inside
            // it.
            if (!string.IsNullOrEmpty(clientPath)) summary.AppendLine(Metadata(Path.Combine(Path.GetDirectoryName(clientPath), "dsetup.dll")));
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    var files = Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles() : new FileInfo[0];
                    var recentPids = new HashSet<string>();
                    // Process ids come only from main log names of files changed since the period
                    // start. For example, CalviTec-12345678-123456-4120-x.log yields 4120.
                    foreach (var file in files.Where(f => f.LastWriteTimeUtc >= fromUtc))
                    {
                        var match = Regex.Match(file.Name, @"^CalviTec-\d{8}-\d{6}-(\d+)-");
                        if (match.Success) recentPids.Add(match.Groups[1].Value);
                    }
                    // Files are ordered newest first, so if limits are hit, the oldest files are
                    // the ones skipped. Older Master-Dsetup, Master-Exit and Discord-integrator
                    // logs come in only by exact name match with a collected id.
                    var selected = files.Where(f => Allowed(f.Name) && (f.LastWriteTimeUtc >= fromUtc || recentPids.Any(pid => f.Name == "Master-Dsetup-" + pid + ".log" || f.Name == "Master-Exit-" + pid + ".log" || f.Name == "Discord-integrator-" + pid + ".log"))).OrderByDescending(f => f.LastWriteTimeUtc).Take(MaxFiles + 1).ToArray();
                    foreach (var item in selected)
                    {
                        // This marks the files that were included only through the process id
                        // match.
                        if (item.LastWriteTimeUtc < fromUtc) summary.AppendLine(item.Name + ": earlier Master/integrator context matched by recent native PID");
                        cancel.ThrowIfCancellationRequested();
                        // Checked before each file, so a file that started under the byte limit
                        // may still stop mid-way at the quota check below.
                        if (result.Files >= MaxFiles || result.Bytes >= MaxOutput) { result.Skipped++; continue; }
                        try
                        {
                            using (var source = new FileStream(item.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            {
                                var tail = source.Length > MaxFileInput;
                                // Seeking lands the read at most 8 MiB before the end, usually in
                                // the middle of a line.
                                if (tail) source.Seek(-MaxFileInput, SeekOrigin.End);
                                // The final true leaves the source stream open for its own using
                                // block; UTF-8 is the fallback when no byte order mark is found.
                                using (var reader = new StreamReader(new BoundedLogStream(source, Math.Min(MaxFileInput, source.Length - source.Position)), Encoding.UTF8, true, 4096, true))
                                {
                                    if (tail) summary.AppendLine(item.Name + ": tail only (input limit); first partial line discarded");
                                    var redactor = new DiagnosticRedactor(secrets);
                                    var entry = zip.CreateEntry(item.Name, CompressionLevel.Optimal);
                                    using (var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
                                    {
                                        long input = 0;
                                        // In tail mode the first line is dropped because it is
                                        // likely cut off, even if the seek happened to land on a
                                        // line start.
                                        var discard = tail;
                                        foreach (var line in Lines(reader, cancel))
                                        {
                                            if (discard) { discard = false; continue; }
                                            // The count is in characters plus one per newline, not
                                            // bytes, and it stops the file once the total exceeds
                                            // MaxFileInput.
                                            input += line.Length + 1;
                                            if (input > MaxFileInput) { summary.AppendLine(item.Name + ": active input bound reached"); break; }
                                            // A timestamp is taken only at the start of a line or
                                            // after "utc=", starting with a yyyy-MM-ddT date and
                                            // running to the next whitespace.
                                            var utc = Regex.Match(line, @"(?:^|\butc=)(\d{4}-\d{2}-\d{2}T[^\s]+)");
                                            DateTime moment;
                                            // A line is kept when it has no timestamp, when its
                                            // timestamp does not parse, or when the UTC time falls
                                            // within the closed range from fromUtc to toUtc.
                                            if (!utc.Success || !DateTime.TryParse(utc.Groups[1].Value, null, DateTimeStyles.RoundtripKind, out moment) || (moment.ToUniversalTime() >= fromUtc && moment.ToUniversalTime() <= toUtc))
                                            {
                                                var clean = redactor.Clean(line);
                                                // Adds 2 for the CRLF that WriteLine writes on
                                                // Windows; a cleaned line "abc" counts as 5 bytes.
                                                var size = Encoding.UTF8.GetByteCount(clean) + 2;
                                                // Hitting the quota ends this file, and the outer
                                                // check then skips every later file.
                                                if (result.Bytes + size > MaxOutput) { summary.AppendLine("Output quota reached."); break; }
                                                writer.WriteLine(clean); result.Bytes += size;
                                            }
                                        }
                                    }
                                    // A file counts as copied even if its entry ended early at a
                                    // limit.
                                    result.Files++;
                                }
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception exception) { result.Skipped++; summary.AppendLine(item.Name + ": skipped/read incomplete (" + exception.GetType().Name + ")"); }
                    }
                    summary.AppendLine("Files copied=" + result.Files + " skipped=" + result.Skipped + " sanitized_bytes=" + result.Bytes);
                    var info = zip.CreateEntry("DIAGNOSTICS-METADATA.txt");
                    // The summary is redacted too, since it contains file names and other values
                    // that could include a secret.
                    using (var writer = new StreamWriter(info.Open(), new UTF8Encoding(false))) writer.Write(new DiagnosticRedactor(secrets).Clean(summary.ToString()));
                }
                // This check runs after the archive is closed, so a cancel during the final writes
                // still discards the file instead of publishing it.
                cancel.ThrowIfCancellationRequested();
                // File.Replace is needed because File.Move fails when the target exists; the save
                // dialog has already confirmed overwriting.
                if (File.Exists(output)) File.Replace(temporary, output, null); else File.Move(temporary, output);
                return result;
            }
            catch { try { File.Delete(temporary); } catch { } throw; }
        }
        /// <summary>
        /// Yields lines split on '\n' with a trailing '\r' removed. A line longer than 16384
        /// characters becomes a fixed placeholder, and the rest of it is ignored up to the next
        /// newline. This keeps memory bounded for a file with no line breaks.
        /// </summary>
        private static IEnumerable<string> Lines(StreamReader reader, CancellationToken cancel)
        {
            var line = new StringBuilder();
            var skip = false;
            var buffer = new char[4096];
            for (int read; (read = reader.Read(buffer, 0, buffer.Length)) > 0; )
            {
                cancel.ThrowIfCancellationRequested();
                for (var index = 0; index < read; index++)
                {
                    var current = buffer[index];
                    if (current == '\n')
                    {
                        yield return skip ? "[oversized log line omitted]" : line.ToString().TrimEnd('\r');
                        line.Clear();
                        skip = false;
                        continue;
                    }
                    if (!skip)
                    {
                        // With a 20000-character line, the first 16384 characters are stored, then
                        // the next character clears the buffer and sets skip.
                        if (line.Length >= 16384) { line.Clear(); skip = true; }
                        else line.Append(current);
                    }
                }
            }
            // Emits a last line that has no final newline. An empty file, or one that ends with a
            // newline, yields nothing more.
            if (line.Length > 0 || skip) yield return skip ? "[oversized log line omitted]" : line.ToString();
        }
    }

    internal sealed class DiagnosticsExportForm : Form
    {
        private readonly ComboBox period = new ComboBox();
        private readonly Button export = new Button { Text = "Create ZIP", AutoSize = true }, cancel = new Button { Text = "Close", AutoSize = true };
        private readonly Label message = new Label { AutoSize = true };
        /// <summary>
        /// While running is set, the Cancel button and closing the window both trigger cancellation
        /// instead of closing, and cancellation exists only while an export runs.
        /// </summary>
        private readonly Settings settings; private CancellationTokenSource cancellation; private bool running;
        [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);
        internal DiagnosticsExportForm(Settings source)
        {
            settings = source; Text = "Export diagnostics"; ClientSize = new Size(660, 340); Font = new Font("Segoe UI", 10F); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; BackColor = Color.FromArgb(17, 22, 32); ForeColor = Color.FromArgb(226, 232, 242);
            // GetHicon creates a native handle that must be freed. The icon is cloned first so the
            // form keeps a copy that does not depend on the freed handle.
            using (var logo = Assembly.GetExecutingAssembly().GetManifestResourceStream("CalviTec.Logo.png")) if (logo != null) using (var bitmap = new Bitmap(logo)) { var icon = bitmap.GetHicon(); try { Icon = (Icon)Icon.FromHandle(icon).Clone(); } finally { DestroyIcon(icon); } }
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 6 };
            foreach (var height in new[] { 58, 28, 40, 65, 56, 40 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            Controls.Add(layout);
            layout.Controls.Add(new Label { Text = "EXPORT DIAGNOSTICS", Dock = DockStyle.Fill, BackColor = Color.FromArgb(8, 17, 42), ForeColor = Color.White, Padding = new Padding(14, 12, 0, 0), Font = new Font("Segoe UI Semibold", 16F) });
            layout.Controls.Add(new Label { Text = "RECENT TIME PERIOD", Dock = DockStyle.Fill, Padding = new Padding(0, 7, 0, 0), ForeColor = Color.FromArgb(164, 182, 206), Font = new Font("Segoe UI", 9F) });
            // The item order must match the hours table in the export handler, where index 4 means
            // 168 hours.
            period.DropDownStyle = ComboBoxStyle.DropDownList; period.Width = 300; period.BackColor = Color.FromArgb(28, 34, 47); period.ForeColor = ForeColor; period.FlatStyle = FlatStyle.Flat; period.Margin = new Padding(0, 3, 0, 0); period.Items.AddRange(new object[] { "Last hour", "Last 6 hours", "Last 24 hours", "Last 48 hours", "Last 7 days" }); period.SelectedIndex = 0; layout.Controls.Add(period);
            layout.Controls.Add(new Label { Text = "Creates a ZIP on this computer. Nothing is sent automatically.\r\nPasswords and webhook URLs are removed from exported copies.\r\nOriginal logs and saved accounts are left unchanged.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(164, 182, 206), Padding = new Padding(0, 5, 0, 0) });
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
            foreach (var button in new[] { cancel, export }) { button.AutoSize = false; button.Size = new Size(160, 36); button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0; button.ForeColor = ForeColor; button.BackColor = button == export ? Color.FromArgb(23, 126, 88) : Color.FromArgb(28, 34, 47); button.Cursor = Cursors.Hand; button.Margin = new Padding(8, 0, 0, 0); actions.Controls.Add(button); }
            layout.Controls.Add(actions);
            message.AutoSize = false; message.Dock = DockStyle.Fill; message.ForeColor = Color.FromArgb(164, 182, 206); layout.Controls.Add(message);
            export.Click += async (s, e) =>
            {
                using (var save = new SaveFileDialog { Filter = "Diagnostics ZIP|*.zip", FileName = "CalviTec-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip", OverwritePrompt = true })
                {
                    bool accepted;
                    // The wrapper is disposed right after the dialog closes.
                    using (new FileDialogIcon(this)) accepted = save.ShowDialog(this) == DialogResult.OK;
                    if (accepted)
                    {
                        // Secrets, folder and client path are read here on the UI thread, so the
                        // worker task never touches the settings.
                        var hours = new[] { 1, 6, 24, 48, 168 }[this.period.SelectedIndex]; var end = DateTime.UtcNow; var secrets = settings.Accounts.Select(a => a.Password).Concat(new[] { settings.DiscordWebhook }).ToArray(); var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalviTec", "logs"); var client = settings.ClientPath;
                        // Disabling the export button and the period list keeps a second export
                        // from starting while one is running.
                        running = true; cancellation = new CancellationTokenSource(); export.Enabled = this.period.Enabled = false; cancel.Text = "Cancel export"; message.Text = "Preparing sanitized copies...";
                        // Create runs on the thread pool so file reading and compression do not
                        // block the window; the await brings the result back to the UI thread.
                        try { var result = await Task.Run(() => DiagnosticsExport.Create(folder, save.FileName, end.AddHours(-hours), end, secrets, client, cancellation.Token)); message.Text = "Created locally: " + result.Files + " files, " + result.Skipped + " skipped."; }
                        catch (OperationCanceledException) { message.Text = "Export cancelled."; }
                        catch (Exception exception) { message.Text = "Export failed: " + exception.GetType().Name; }
                        finally { running = false; export.Enabled = this.period.Enabled = true; cancel.Text = "Close"; cancellation.Dispose(); cancellation = null; }
                    }
                }
            };
            cancel.Click += delegate { if (running) cancellation.Cancel(); else Close(); };
            // Closing during an export is refused and turned into a cancel; the user can close
            // once the finally block clears running.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (running) { e.Cancel = true; cancellation.Cancel(); } };
        }
    }
}
