/*
 * The small shared types of the monitor: the account record, the enums written to the INI file and
 * read from the client-side DLL, the connection-health contract, the DPAPI wrapper for stored
 * secrets, the runtime-DLL check and the window helpers. User32 is called only on Windows.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CalviTec {
/// <summary>
/// Strings are never null, because Save escapes and encrypts them. A new account gets an Id in
/// Guid N form, the only form Load accepts.
/// </summary>
public sealed class Account {
    public string Id = Guid.NewGuid().ToString("N"); public bool Enabled = true;
    public string Username = "", Password = "", Character = "", WindowScreen = "", RowColor = "", Emoji = "";
    public bool HasWindowPosition; public int WindowX, WindowY, WindowWidth, WindowHeight;
}
/// <summary>
/// The settings combo casts its index to this enum, so the order is fixed.
/// </summary>
public enum PlacementMode { Default = 0, CenterOnce = 1, RestoreSavedPosition = 2 }
/// <summary>
/// The state word the client-side DLL writes; PresenceReader rejects values outside 1-9.
/// </summary>
public enum ClientState : uint { Starting = 1, LoginScreen = 2, LoggingIn = 3, CharacterSelect = 4, EnteringWorld = 5, Online = 6, Disconnected = 7, Reconnecting = 8, LoginFailed = 9 }
public enum LinkState { Checking, Available, Disconnected, Unknown }
public interface IConnectionHealth { LinkSnapshot Current { get; } void Poll(); }
/// <summary>
/// DPAPI in the CurrentUser scope with the label's UTF-8 bytes as entropy, stored as Base64. An
/// empty value stays empty.
/// </summary>
public static class Credentials {
    public static string Encrypt(string value, string label) { return string.IsNullOrEmpty(value) ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(label), DataProtectionScope.CurrentUser)); }
    public static string Decrypt(string text, string label) { return string.IsNullOrEmpty(text) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), Encoding.UTF8.GetBytes(label), DataProtectionScope.CurrentUser)); }
}
public static class RuntimePayload {
    /// <summary>
    /// The client loads the monitor's runtime DLL, dsetup.dll, from its own folder. An empty or
    /// missing client path gives null, because other checks report those.
    /// </summary>
    public static string Warning(string clientPath) { if (string.IsNullOrEmpty(clientPath) || !File.Exists(clientPath)) return null; string folder = Path.GetDirectoryName(Path.GetFullPath(clientPath)); return File.Exists(Path.Combine(folder, "dsetup.dll")) ? null : "dsetup.dll is missing from " + folder + "; copy the runtime DLL beside L2.exe."; }
}
public static class WindowCentering {
    public static Point Position(Rectangle workingArea, int width, int height) { return new Point(workingArea.Left + (workingArea.Width - width) / 2, workingArea.Top + (workingArea.Height - height) / 2); }
}
public static class GameWindow {
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window); [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command); [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
    /// <summary>
    /// The process's main window on Windows; IntPtr.Zero elsewhere, so no user32 call follows.
    /// </summary>
    internal static IntPtr Handle(Process process) { return Environment.OSVersion.Platform == PlatformID.Win32NT ? process.MainWindowHandle : IntPtr.Zero; }
    /// <summary>
    /// False when the process is gone, was started at another time than birthTime (a reused pid)
    /// or has no main window. A minimized window is restored (SW_RESTORE, 9) first.
    /// </summary>
    public static bool Activate(int pid, ulong birthTime) { try { using (Process process = Process.GetProcessById(pid)) { if (process.HasExited || (ulong)process.StartTime.ToFileTimeUtc() != birthTime) return false; IntPtr window = Handle(process); if (window == IntPtr.Zero) return false; if (IsIconic(window)) ShowWindow(window, 9); return SetForegroundWindow(window); } } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; } }
}
}
