/*
 * Stores per-account logins and client options in a sectioned text file and builds the command
 * line and environment for each client process. Each running client is tracked through two
 * shared-memory blocks named after its process id: one is read for status and can receive a close
 * flag, the other receives a pause flag. Status snapshots are matched to accounts by username and
 * by character or slot. A throttled background probe rates internet reachability. Game windows are
 * found by process id and placed once per session, and in restore mode their later bounds are
 * copied back into the account.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace CalviTec {
public sealed class Settings {
    public string ClientPath = ""; public bool CharacterWindowTitle = true, CenterWindows, ConnectionRecovery = true; public List<Account> Accounts = new List<Account>();
    public bool DiscordNotifications; public string DiscordWebhook = "";
    public PlacementMode WindowPlacement; public bool EnableLoginDelays;
    /// <summary>
    /// Turns the older CenterWindows flag into a placement mode. The result is CenterOnce only when
    /// WindowPlacement is still the enum default and CenterWindows is set; any explicit mode wins.
    /// </summary>
    public PlacementMode EffectivePlacement { get { return WindowPlacement != default(PlacementMode) || !CenterWindows ? WindowPlacement : PlacementMode.CenterOnce; } }
    /// <summary>
    /// Shallow copy: the Accounts list and its Account objects stay shared with the original, so
    /// only the scalar options are independent.
    /// </summary>
    public Settings OptionsCopy() { return (Settings)MemberwiseClone(); }
    /// <summary>
    /// Copies every option except Accounts. Placement comes from the other instance's effective
    /// value and CenterWindows is derived from it, so the two fields agree after the call.
    /// </summary>
    public void ApplyOptions(Settings other) { ClientPath = other.ClientPath; EnableLoginDelays = other.EnableLoginDelays; CharacterWindowTitle = other.CharacterWindowTitle; ConnectionRecovery = other.ConnectionRecovery; WindowPlacement = other.EffectivePlacement; CenterWindows = WindowPlacement == PlacementMode.CenterOnce; DiscordNotifications = other.DiscordNotifications; DiscordWebhook = other.DiscordWebhook; }
    /// <summary>
    /// Backslash is escaped first so the backslashes added for CR and LF are not doubled again. For
    /// example, a\b followed by a newline is written as a\\b\n, which keeps each value on one INI
    /// line.
    /// </summary>
    private static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n"); }
    /// <summary>
    /// Reverses Escape. A backslash followed by r or n becomes CR or LF, and a backslash followed
    /// by any other character yields that character, so \\ gives \. A lone trailing backslash is
    /// kept as is.
    /// </summary>
    private static string Unescape(string s) { StringBuilder b = new StringBuilder(); for (int i = 0; i < s.Length; i++) { if (s[i] == '\\' && i + 1 < s.Length) { char c = s[++i]; b.Append(c == 'r' ? '\r' : c == 'n' ? '\n' : c); } else b.Append(s[i]); } return b.ToString(); }
    public static Settings Load(string path) {
        // cur is the account of the current section. placementSeen records whether a valid
        // WindowPlacement key was read, which decides the legacy handling after the loop.
        Settings s = new Settings(); if (!File.Exists(path)) return s; Account cur = null; string sec = ""; bool placementSeen = false;
        foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
            // Every header resets cur, so keys after a non-account section never reach the
            // previous account. An account id must parse as a Guid in N form (32 hex digits) or
            // loading throws. A repeated id still adds a new Account.
            if (raw.StartsWith("[") && raw.EndsWith("]")) { sec = raw.Substring(1, raw.Length - 2); cur = null; if (sec.StartsWith("Account:")) { string id = sec.Substring(8); Guid parsed; if (!Guid.TryParseExact(id, "N", out parsed)) throw new InvalidDataException("Invalid account identifier in INI."); cur = new Account { Id = id }; s.Accounts.Add(cur); } continue; }
            // The line is split at the first '=' only, so values may contain '='. Keys are not
            // trimmed. Lines without '=', such as the ';' comment line, are skipped.
            int i = raw.IndexOf('='); if (i < 0) continue; string k = raw.Substring(0, i), v = Unescape(raw.Substring(i + 1));
            // The booleans differ: ConnectionRecovery and EnableLoginDelays are on for any value
            // except 0, while the other flags need exactly 1.
            if (sec == "General" && k == "ConnectionRecovery") s.ConnectionRecovery = v != "0";
            // IsDefined is checked as well because Enum.TryParse accepts numeric strings such as
            // 99 that name no member. An invalid value is ignored and leaves placementSeen false.
            PlacementMode mode; if (sec == "General" && k == "WindowPlacement" && Enum.TryParse(v, out mode) && Enum.IsDefined(typeof(PlacementMode), mode)) { s.WindowPlacement = mode; placementSeen = true; }
            if (sec == "General" && k == "ClientPath") s.ClientPath = v; if (sec == "General" && k == "EnableLoginDelays") s.EnableLoginDelays = v != "0"; if (sec == "General" && k == "CenterWindows") s.CenterWindows = v == "1"; if (sec == "General" && k == "CharacterWindowTitle") s.CharacterWindowTitle = v == "1"; if (sec == "General" && k == "DiscordNotifications") s.DiscordNotifications = v == "1"; if (sec == "General" && k == "DiscordWebhookEncrypted") s.DiscordWebhook = Credentials.Decrypt(v, "DiscordWebhook");
            // Only keys inside an [Account:...] section go on from here.
            if (cur == null) continue;
            // Non-numeric sizes or positions are ignored and keep the previous value.
            int n; if (k == "WindowWidth" && int.TryParse(v, out n)) cur.WindowWidth = n; if (k == "WindowHeight" && int.TryParse(v, out n)) cur.WindowHeight = n; if (k == "WindowX" && int.TryParse(v, out n)) cur.WindowX = n; if (k == "WindowY" && int.TryParse(v, out n)) cur.WindowY = n; if (k == "WindowScreen") cur.WindowScreen = v; if (k == "HasWindowPosition") cur.HasWindowPosition = v == "1";
            // Plain Username and Password keys are accepted alongside the encrypted ones, and
            // whichever comes later in the section wins. Save writes only the encrypted form.
            if (k == "UsernameEncrypted") cur.Username = Credentials.Decrypt(v, "Username"); else if (k == "PasswordEncrypted") cur.Password = Credentials.Decrypt(v, "Password"); else if (k == "Username") cur.Username = v; else if (k == "Password") cur.Password = v; else if (k == "Character") cur.Character = v; else if (k == "Enabled") cur.Enabled = v == "1"; else if (k == "RowColor") cur.RowColor = RowAppearance.NormalizeColor(v); else if (k == "Emoji") cur.Emoji = RowAppearance.NormalizeEmoji(v);
        }
        // A file with CenterWindows=1 and no valid WindowPlacement gets CenterOnce. CenterWindows
        // is then recomputed, so an explicit mode overrides it: CenterWindows=1 with
        // WindowPlacement=RestoreSavedPosition loads with CenterWindows false.
        if (!placementSeen && s.CenterWindows) s.WindowPlacement = PlacementMode.CenterOnce;
        s.CenterWindows = s.WindowPlacement == PlacementMode.CenterOnce;
        return s;
    }
    /// <summary>
    /// Builds the whole file in memory, writes it to path.tmp as UTF-8 without a BOM and flushes it
    /// to disk. It then swaps the file in with File.Replace, or File.Move when no file exists yet,
    /// so the INI is replaced in one step instead of rewritten in place. Username, password and
    /// webhook are encrypted, each with its own label; the other strings are escaped, and RowColor
    /// and Emoji are normalized.
    /// </summary>
    public void Save(string path) { StringBuilder b = new StringBuilder("; CalviTec Auto-Login v2.23\r\n[General]\r\nClientPath=" + Escape(ClientPath) + "\r\nCharacterWindowTitle=" + (CharacterWindowTitle ? "1" : "0") + "\r\nCenterWindows=" + (CenterWindows ? "1" : "0") + "\r\nWindowPlacement=" + EffectivePlacement + "\r\nConnectionRecovery=" + (ConnectionRecovery ? "1" : "0") + "\r\nEnableLoginDelays=" + (EnableLoginDelays ? "1" : "0") + "\r\n"); b.Append("DiscordNotifications=" + (DiscordNotifications ? "1" : "0") + "\r\nDiscordWebhookEncrypted=" + Credentials.Encrypt(DiscordWebhook, "DiscordWebhook") + "\r\n"); foreach (Account a in Accounts) b.Append("\r\n[Account:" + a.Id + "]\r\nEnabled=" + (a.Enabled ? "1" : "0") + "\r\nUsernameEncrypted=" + Credentials.Encrypt(a.Username, "Username") + "\r\nPasswordEncrypted=" + Credentials.Encrypt(a.Password, "Password") + "\r\nCharacter=" + Escape(a.Character) + "\r\nHasWindowPosition=" + (a.HasWindowPosition ? "1" : "0") + "\r\nWindowX=" + a.WindowX + "\r\nWindowY=" + a.WindowY + "\r\nWindowWidth=" + a.WindowWidth + "\r\nWindowHeight=" + a.WindowHeight + "\r\nWindowScreen=" + Escape(a.WindowScreen) + "\r\nRowColor=" + RowAppearance.NormalizeColor(a.RowColor) + "\r\nEmoji=" + RowAppearance.NormalizeEmoji(a.Emoji) + "\r\n"); string temp = path + ".tmp"; using (FileStream f = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { byte[] d = new UTF8Encoding(false).GetBytes(b.ToString()); f.Write(d, 0, d.Length); f.Flush(true); } if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
}
public static class LaunchArguments {
    /// <summary>
    /// Quotes one argument for the Windows command-line parsing rules. A run of backslashes is
    /// doubled only when it comes before a quote or the closing quote. Examples: C:\a\ becomes
    /// "C:\a\\", and x\"y becomes "x\\\"y".
    /// </summary>
    public static string Quote(string value) { StringBuilder b = new StringBuilder("\""); int slashes = 0; foreach (char c in value) { if (c == '\\') { slashes++; continue; } if (c == '"') { b.Append('\\', slashes * 2 + 1); b.Append(c); } else { b.Append('\\', slashes); b.Append(c); } slashes = 0; } b.Append('\\', slashes * 2); b.Append('"'); return b.ToString(); }
    /// <summary>
    /// Each switch is quoted together with its value, so spaces or quotes in the password or
    /// character still arrive as one argument.
    /// </summary>
    public static string Build(Account a) { return Quote("-u:" + a.Username) + " " + Quote("-p:" + a.Password) + " " + Quote("-c:" + a.Character) + " " + Quote("-m:" + a.Id); }
    /// <summary>
    /// EnvironmentVariables reaches the child only when UseShellExecute is false. The block starts
    /// as a copy of this process's environment, so one variable is removed to stop it being
    /// inherited, and the login-delay flag is always set to 1 or 0.
    /// </summary>
    public static ProcessStartInfo StartInfo(Account a, string path, bool enableLoginDelays = true) { ProcessStartInfo info = new ProcessStartInfo { FileName = path, Arguments = Build(a), WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = false }; info.EnvironmentVariables.Remove("CALVITEC_DISABLE_SERVER_PING_PROBES"); info.EnvironmentVariables["CALVITEC_ENABLE_LOGIN_DELAYS"] = enableLoginDelays ? "1" : "0"; return info; }
    /// <summary>
    /// Returns null when the account is valid, otherwise the first error message. Usernames may use
    /// characters from '!' to '~', so no spaces. Passwords may contain inner spaces but none at
    /// either end. An all-digit character is treated as a slot and must fit a uint, so 4294967296
    /// is rejected.
    /// </summary>
    public static string Validate(Account a) { if (string.IsNullOrWhiteSpace(a.Username) || string.IsNullOrEmpty(a.Password) || string.IsNullOrWhiteSpace(a.Character)) return "Username, password and character/slot are required."; if (a.Username.Length > 25 || a.Username.Any(c => c < '!' || c > '~')) return "Username must contain 1–25 ASCII characters without spaces."; if (a.Password.Length > 16 || a.Password.Any(c => c < ' ' || c > '~') || a.Password.StartsWith(" ") || a.Password.EndsWith(" ")) return "Password must contain 1–16 printable ASCII characters without leading/trailing spaces."; if (a.Character.Length > 64 || a.Character.Any(char.IsControl)) return "Character/slot is invalid."; uint n; if (a.Character.All(c => c >= '0' && c <= '9') && !uint.TryParse(a.Character, out n)) return "Numeric slot is too large."; return null; }
}
public sealed class Snapshot { public int Pid; public ulong Created, Heartbeat; public ClientState State; public string Tag, Username, Selector, Character, Reason; }
public sealed class PresenceReader : IDisposable {
    MemoryMappedFile file; MemoryMappedViewAccessor view; public int Pid;
    /// <summary>
    /// The view covers the fixed 816-byte block. If creating it fails, the mapping is released
    /// before the exception is rethrown.
    /// </summary>
    public PresenceReader(int pid) { Pid = pid; file = MemoryMappedFile.OpenExisting("Local\\CalviTec.Status.v1." + pid, MemoryMappedFileRights.ReadWrite); try { view = file.CreateViewAccessor(0,816); } catch { file.Dispose(); throw; } }
    /// <summary>
    /// Reads count UTF-16 characters (count*2 bytes) and cuts at the first NUL; a full field
    /// without a NUL is returned whole.
    /// </summary>
    static string Text(byte[] b,int at,int count){string s=Encoding.Unicode.GetString(b,at,count*2);int z=s.IndexOf('\0');return z<0?s:s.Substring(0,z);}
    /// <summary>
    /// Reads under a counter at offset 24. An odd counter means the writer is mid-update, and a
    /// counter that changed across the copy means the copy may be torn; either case retries at
    /// once, up to 4 times, then returns null. Header mismatches throw instead. Offsets follow from
    /// the field sizes: Tag 40+128=168, Username ends at 296, Selector and Character take 130 bytes
    /// each up to 556, and Reason takes 256 bytes up to 812.
    /// </summary>
    public Snapshot Read() { for (int attempt=0; attempt<4; attempt++) { int seq=view.ReadInt32(24); if ((seq&1)!=0) continue; Thread.MemoryBarrier(); byte[] b=new byte[816]; view.ReadArray(0,b,0,b.Length); Thread.MemoryBarrier(); if (seq!=view.ReadInt32(24)) continue; if (BitConverter.ToUInt32(b,0)!=0x524F4D53 || BitConverter.ToUInt32(b,4)!=1 || BitConverter.ToUInt32(b,8)!=816 || BitConverter.ToInt32(b,12)!=Pid) throw new InvalidDataException("Unsupported DLL status format."); uint rawState=BitConverter.ToUInt32(b,28); if (rawState<1 || rawState>9) throw new InvalidDataException("Invalid DLL state."); return new Snapshot{Pid=Pid,Created=BitConverter.ToUInt64(b,16),Heartbeat=BitConverter.ToUInt64(b,32),State=(ClientState)rawState,Tag=Text(b,40,64),Username=Text(b,168,64),Selector=Text(b,296,65),Character=Text(b,426,65),Reason=Text(b,556,128)}; } return null; }
    /// <summary>
    /// Writes the flag at offset 812 only when the latest snapshot has the same Created value and a
    /// non-empty, matching tag, so a recycled process id or a different session is left alone. A
    /// false result means nothing was written.
    /// </summary>
    public bool RequestClose(string tag, ulong created) { var s=Read(); if (s==null || s.Created!=created || string.IsNullOrEmpty(tag) || s.Tag!=tag) return false; view.Write(812,1); return true; }
    public void Dispose(){ if(view!=null)view.Dispose(); if(file!=null)file.Dispose(); }
}
public static class Match {
    /// <summary>
    /// When both values are all digits and parse as uint they compare numerically, so 03 matches 3.
    /// Anything else, including empty or overflowing digit strings, falls back to case-insensitive
    /// ordinal text comparison.
    /// </summary>
    public static bool Selector(string a, string b) { uint x,y; if (!string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && a.All(char.IsDigit) && b.All(char.IsDigit) && uint.TryParse(a,out x) && uint.TryParse(b,out y)) return x == y; return string.Equals(a,b,StringComparison.OrdinalIgnoreCase); }
    public static bool Account(Account a,Snapshot s) { return string.Equals(a.Username,s.Username,StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// When the client is Online and the account names a character rather than a numeric slot, only
    /// the reported character name counts. Otherwise a match on either the selector or the
    /// character name is enough.
    /// </summary>
    public static bool Wanted(Account a,Snapshot s) { uint n; if (s.State == ClientState.Online && !uint.TryParse(a.Character, out n)) return string.Equals(a.Character,s.Character,StringComparison.OrdinalIgnoreCase); return Selector(a.Character,s.Selector) || string.Equals(a.Character,s.Character,StringComparison.OrdinalIgnoreCase); }
}
/// <summary>
/// Hold is true for every state except Available, which includes Checking and Unknown.
/// </summary>
public sealed class LinkSnapshot { public LinkState State; public string Detail; public DateTime Checked; public bool Hold { get { return State != LinkState.Available; } } }
public sealed class ConnectionHealth : IConnectionHealth, IDisposable {
    /// <summary>
    /// gate guards current, worker, next and disposed, because both callers and the background
    /// check touch them.
    /// </summary>
    readonly object gate = new object(); LinkSnapshot current=new LinkSnapshot{State=LinkState.Checking,Detail="Checking connection"}; Task worker; DateTime next = DateTime.MinValue; bool disposed;
    /// <summary>
    /// Evidence older than 25 seconds is reported as Unknown, so a caller that stops polling never
    /// keeps seeing an old Available. The initial Checking snapshot has no Checked time and never
    /// goes stale.
    /// </summary>
    public LinkSnapshot Current { get { lock(gate){ return current.Checked!=DateTime.MinValue && DateTime.UtcNow-current.Checked>TimeSpan.FromSeconds(25) ? new LinkSnapshot{State=LinkState.Unknown,Detail="Connection evidence is stale; cause unknown"} : current; } } }
    /// <summary>
    /// Any successful probe gives Available, whatever the adapter check said. With no probe
    /// success, a missing adapter gives Disconnected and a present one gives Unknown.
    /// </summary>
    internal static LinkSnapshot Evaluate(bool adapter,bool first,bool second){ return new LinkSnapshot{State=first||second?LinkState.Available:!adapter?LinkState.Disconnected:LinkState.Unknown,Detail=first||second?"Internet reachable (TCP); game-server availability is separate":!adapter?"No active network link; waiting for connection":"Network link exists but TCP checks failed; internet/server cause unknown",Checked=DateTime.UtcNow}; }
    /// <summary>
    /// The connect attempt to port 443, or the port after a colon, is limited to 750 ms. A timeout,
    /// a refusal and any exception all count as unreachable.
    /// </summary>
    static bool Probe(string address){ try{using(TcpClient c=new TcpClient()){ string[] part=address.Split(':'); IAsyncResult wait=c.BeginConnect(part[0],part.Length>1?int.Parse(part[1]):443,null,null); try{ if(!wait.AsyncWaitHandle.WaitOne(750)) return false; c.EndConnect(wait); return c.Connected;} finally{ wait.AsyncWaitHandle.Close(); }}}catch{return false;} }
    /// <summary>
    /// Returns at once when disposed, within 2 seconds of the last start, or while a check is still
    /// running, so it can be called on every tick. The second address is tried only when the first
    /// fails, so one check waits at most about 1.5 s on probes.
    /// </summary>
    public void Poll(){ lock(gate){ if(disposed||DateTime.UtcNow<next||(worker!=null&&!worker.IsCompleted)) return; next=DateTime.UtcNow.AddSeconds(2); worker=Task.Run(()=>{ bool adapter=false; try{adapter=NetworkInterface.GetIsNetworkAvailable();}catch{} string[] probes=Probes(); bool first=Probe(probes[0]),second=!first&&Probe(probes[probes.Length-1]); LinkSnapshot snapshot=Evaluate(adapter,first,second); lock(gate){ if(!disposed) current=snapshot; } }); } }
    /// <summary>
    /// CALVITEC_PROBE_ADDRESSES, two comma-separated host[:port] entries, replaces the two public
    /// probe addresses.
    /// </summary>
    static string[] Probes(){ string setting=Environment.GetEnvironmentVariable("CALVITEC_PROBE_ADDRESSES"); return string.IsNullOrWhiteSpace(setting)?new[]{"1.1.1.1","8.8.8.8"}:setting.Split(',').Select(a=>a.Trim()).ToArray(); }
    /// <summary>
    /// Only stops later results from being stored; a check already running is not waited for.
    /// </summary>
    public void Dispose(){ lock(gate){ disposed=true; } }
}
public sealed class RecoveryWriter : IDisposable {
    MemoryMappedFile file; MemoryMappedViewAccessor view;
    /// <summary>
    /// The block must carry the expected marker, this pid at offset 4 and the client's Created
    /// value at offset 8. A mismatch, such as a reused pid, throws and releases the mapping.
    /// </summary>
    public RecoveryWriter(int pid, ulong created){ file=MemoryMappedFile.OpenExisting("Local\\CalviTec.Recovery.v1."+pid,MemoryMappedFileRights.ReadWrite); try{view=file.CreateViewAccessor(0,48);if(view.ReadUInt32(0)!=0x52435031 || view.ReadInt32(4)!=pid || view.ReadUInt64(8)!=created) throw new InvalidOperationException("Recovery channel identity mismatch");}catch{file.Dispose();throw;} }
    /// <summary>
    /// Reader side of the counter at offset 44. It returns 0 when the writer is mid-update or the
    /// counter moved during the read, so that 0 cannot be told apart from a stored zero.
    /// </summary>
    public ulong RetryDue { get { int seq=view.ReadInt32(44);if((seq&1)!=0)return 0;Thread.MemoryBarrier();ulong due=view.ReadUInt64(32);Thread.MemoryBarrier();return seq==view.ReadInt32(44)?due:0; } }
    /// <summary>
    /// Writer side of the counter at offset 16: it becomes odd before offsets 20 and 24 change and
    /// even afterwards (for example 4, then 5, then 6). The barriers keep the writes in that order,
    /// so a reader can detect a torn update.
    /// </summary>
    public void Set(bool paused,ulong now){ int seq=view.ReadInt32(16); view.Write(16,seq+1);Thread.MemoryBarrier();view.Write(20,paused?1:0);view.Write(24,now);Thread.MemoryBarrier();view.Write(16,seq+2); }
    public void Dispose(){if(view!=null)view.Dispose();if(file!=null)file.Dispose();}
}
public static class LaunchCountdown {
    /// <summary>
    /// Order of precedence: a connection hold wins and has no deadline, then any blocking reason,
    /// then the later of the two deadlines, with ties labelled as account backoff. Example: account
    /// 3.2 s ahead and global 1 s ahead gives Account backoff: 4s, because seconds round up.
    /// </summary>
    public static string Describe(DateTime now,DateTime account,DateTime global,string blocked,bool connectionHeld){ if(connectionHeld)return "Waiting for connection (no deadline)";if(blocked!=null)return blocked;DateTime earliest=account>=global?account:global;if(earliest<=now)return "Ready";return (account>=global?"Account backoff: ":"Global launch spacing: ")+Math.Ceiling((earliest-now).TotalSeconds)+"s"; }
}
public sealed class SavedWindowPlacement {
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumCallback callback,IntPtr parameter); [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window,out uint pid); [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window); [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window); [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr window); [DllImport("user32.dll")] static extern bool IsWindow(IntPtr window); [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window,out Rect rect); [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong(IntPtr window,int index); [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr window,StringBuilder text,int count); [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window,IntPtr after,int x,int y,int width,int height,uint flags); [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr window,int attribute,out Rect rect,int size);
    delegate bool EnumCallback(IntPtr window,IntPtr parameter);
    [StructLayout(LayoutKind.Sequential)] struct Rect { public int Left,Top,Right,Bottom; }
    /// <summary>
    /// A saved size is used only when both dimensions are positive; otherwise the window keeps its
    /// current size.
    /// </summary>
    internal static Size SavedSize(Account account,Size fallback){ return account.WindowWidth>0 && account.WindowHeight>0 ? new Size(account.WindowWidth,account.WindowHeight) : fallback; }
    /// <summary>
    /// Picks the screen the desired rectangle overlaps most, or the first screen if it overlaps
    /// none, then clamps the point so the window fits on that screen. A window larger than the
    /// screen is pinned to the left or top edge. Example: screen 0,0 at 1920x1080, saved point
    /// 1800,50 and size 400x300 give 1520,50. screens must not be empty.
    /// </summary>
    internal static Point Visible(Point saved,Size size,Rectangle[] screens){ Rectangle target=screens[0];long best=-1;Rectangle desired=new Rectangle(saved,size);foreach(Rectangle screen in screens){Rectangle visible=Rectangle.Intersect(desired,screen);long area=(long)Math.Max(0,visible.Width)*Math.Max(0,visible.Height);if(area>best){best=area;target=screen;}}if(best==0)target=screens[0];return new Point(Math.Max(target.Left,Math.Min(saved.X,target.Right-Math.Min(size.Width,target.Width))),Math.Max(target.Top,Math.Min(saved.Y,target.Bottom-Math.Min(size.Height,target.Height))));}
    internal sealed class Placement { public string Identity; public Rectangle Bounds; public DateTime StableSince; public bool Done; public Rectangle Requested; public bool Awaiting; public DateTime RequestedAt; }
    /// <summary>
    /// Returns true at once the first time a window is seen under a new identity. After that it
    /// returns true only while the window is not Done and its bounds have stayed unchanged for at
    /// least 1 second. A failed move is therefore retried only once the window stops changing.
    /// </summary>
    internal static bool Once(Placement placement,string identity,Rectangle bounds,DateTime now){ if(placement.Identity!=identity){placement.Identity=identity;placement.Done=false;placement.Awaiting=false;placement.Bounds=bounds;placement.StableSince=now;return true;}if(placement.Done)return false;if(placement.Bounds!=bounds){placement.Bounds=bounds;placement.StableSince=now;return false;}return now-placement.StableSince>=TimeSpan.FromSeconds(1); }
    /// <summary>
    /// Returns whether any account window fields changed. Handles of destroyed windows are pruned
    /// first. Windows are then skipped unless they belong to pid, are visible, are neither
    /// minimized nor maximized, have style (index -16) containing 0x00C00000, have a zero value at
    /// index -8, have a class name containing one of the two substrings, have a positive size and
    /// do not cover their whole monitor. CenterOnce centers the window in the monitor's working
    /// area. In other modes a saved position is restored after subtracting the border insets found
    /// by comparing the DWM frame with GetWindowRect, so that only the visible part is clamped on
    /// screen. If SetWindowPos fails, Done stays false.
    /// </summary>
    readonly Dictionary<IntPtr,Placement> windows=new Dictionary<IntPtr,Placement>(); public bool Apply(Account account,int pid,ulong created,PlacementMode mode){ if(mode==default(PlacementMode)||created==0)return false; bool changed=false;var remove=new List<IntPtr>();foreach(var item in windows)if(!IsWindow(item.Key))remove.Add(item.Key);foreach(var window in remove)windows.Remove(window);EnumWindows((window,unused)=>{ uint windowPid;GetWindowThreadProcessId(window,out windowPid); if((int)windowPid!=pid || !IsWindowVisible(window) || IsIconic(window) || IsZoomed(window) || (GetWindowLong(window,-16)&0x00C00000)!=0x00C00000 || GetWindowLong(window,-8)!=0)return true; StringBuilder text=new StringBuilder(128);GetClassName(window,text,text.Capacity); if(text.ToString().IndexOf("L2",StringComparison.OrdinalIgnoreCase)<0 && text.ToString().IndexOf("DX",StringComparison.OrdinalIgnoreCase)<0)return true; Rect raw;if(!GetWindowRect(window,out raw))return true; Rectangle bounds=Rectangle.FromLTRB(raw.Left,raw.Top,raw.Right,raw.Bottom); if(bounds.Width<=0||bounds.Height<=0)return true; Screen current=Screen.FromHandle(window); if(bounds.Contains(current.Bounds))return true; Placement placement;if(!windows.TryGetValue(window,out placement)){placement=new Placement();windows[window]=placement;} string identity=account.Id+":"+pid+":"+created; if(Once(placement,identity,bounds,DateTime.UtcNow)){ Point target=bounds.Location;Size size=bounds.Size; if(mode==PlacementMode.CenterOnce)target=WindowCentering.Position(current.WorkingArea,bounds.Width,bounds.Height); else if(account.HasWindowPosition){size=SavedSize(account,bounds.Size);Rectangle[] screens=new Rectangle[Screen.AllScreens.Length];for(int i=0;i<screens.Length;i++)screens[i]=Screen.AllScreens[i].WorkingArea;int left=0,top=0,right=0,bottom=0;Rect frame;if(DwmGetWindowAttribute(window,9,out frame,16)==0){left=Math.Max(0,frame.Left-bounds.Left);top=Math.Max(0,frame.Top-bounds.Top);right=Math.Max(0,bounds.Right-frame.Right);bottom=Math.Max(0,bounds.Bottom-frame.Bottom);}Size visibleSize=new Size(Math.Max(1,size.Width-left-right),Math.Max(1,size.Height-top-bottom));target=Visible(new Point(account.WindowX+left,account.WindowY+top),visibleSize,screens);target.Offset(-left,-top);} Rectangle requested=new Rectangle(target,size); if(requested==bounds)placement.Done=true;else if(SetWindowPos(window,IntPtr.Zero,target.X,target.Y,size.Width,size.Height,0x4014)){placement.Done=true;placement.Awaiting=true;placement.Requested=requested;placement.RequestedAt=DateTime.UtcNow;}return true; }
      // In restore mode, the window's current outer bounds and monitor are copied into the account
      // whenever they differ, so later moves are kept. While a move is awaited, bounds that differ
      // from the request are ignored for up to 2 seconds so the old position is not recorded. This
      // step runs only on calls after the one that placed the window, because placement returns
      // early.
      if(placement.Done && mode==PlacementMode.RestoreSavedPosition){ if(placement.Awaiting){ if(bounds!=placement.Requested && DateTime.UtcNow-placement.RequestedAt<TimeSpan.FromSeconds(2))return true; placement.Awaiting=false; } if(!account.HasWindowPosition || account.WindowX!=bounds.Left || account.WindowY!=bounds.Top || account.WindowWidth!=bounds.Width || account.WindowHeight!=bounds.Height || account.WindowScreen!=current.DeviceName){account.HasWindowPosition=true;account.WindowX=bounds.Left;account.WindowY=bounds.Top;account.WindowWidth=bounds.Width;account.WindowHeight=bounds.Height;account.WindowScreen=current.DeviceName;changed=true;} } return true;},IntPtr.Zero);return changed; }
}
}
