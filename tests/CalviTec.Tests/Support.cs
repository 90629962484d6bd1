/*
 * Helpers shared by the tests: reflection access to private fields, temporary directories, finding
 * the built client, picking free loopback ports and polling for a condition. ClientBlocks creates
 * the two named shared-memory blocks through which a launched client is read. The assembly
 * attribute runs tests one at a time, since they share process-wide state such as environment
 * variables and named maps.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CalviTec;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalviTec.Tests
{
    static class Support
    {
        /// <summary>
        /// Both accessors look up non-public instance fields on the owner's runtime type; a wrong
        /// name makes GetField return null, and the call then throws.
        /// </summary>
        public static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }
        public static void SetField(object owner, string name, object value) { owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value); }
        /// <summary>
        /// A fresh GUID in the name gives each call its own directory; nothing deletes it
        /// afterwards.
        /// </summary>
        public static string TempDirectory() { string dir = Path.Combine(Path.GetTempPath(), "calvitec-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
        /// <summary>The game client stand-in as the README's build command leaves it.</summary>
        public static string ClientStub()
        {
            // Walks up from the test output folder until the built client is found.
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, "stubs", "L2", "bin", "Debug", "net48", "L2.exe");
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException("stubs/L2 is not built.");
        }
        /// <summary>
        /// Binding port 0 lets the OS choose a port, which is released before returning, so another
        /// process could take it in between.
        /// </summary>
        public static int FreePort() { TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
        public static void WaitFor(Func<bool> condition, Action poll = null)
        {
            // Checks up to 200 times with 50 ms pauses, about ten seconds, polling between checks,
            // then asserts once more so that a timeout fails the test.
            for (int i = 0; i < 200 && !condition(); i++) { if (poll != null) poll(); Thread.Sleep(50); }
            Assert.True(condition());
        }
    }

    /// <summary>
    /// The status and recovery blocks that dsetup.dll creates inside a client, created here in the
    /// test process for a client that the monitor launched (Mono keeps named maps per process).
    /// </summary>
    sealed class ClientBlocks : IDisposable
    {
        readonly MemoryMappedFile status, recovery; readonly MemoryMappedViewAccessor statusView, recoveryView;
        public ClientBlocks(AccountRuntime runtime)
        {
            // The status block is 816 bytes, named after the client pid. Header words sit at
            // offsets 0 to 8, the pid at 12, the creation value at 16, the state at 28 and the
            // text fields from 40.
            status = MemoryMappedFile.CreateNew("Local\\CalviTec.Status.v1." + runtime.Pid, 816); statusView = status.CreateViewAccessor(0, 816);
            statusView.Write(0, 0x524F4D53u); statusView.Write(4, 1u); statusView.Write(8, 816u); statusView.Write(12, runtime.Pid); statusView.Write(16, runtime.Created);
            Text(40, runtime.Tag); Set(ClientState.LoginScreen, "", "", "");
            recovery = MemoryMappedFile.CreateNew("Local\\CalviTec.Recovery.v1." + runtime.Pid, 48); recoveryView = recovery.CreateViewAccessor(0, 48);
            recoveryView.Write(0, 0x52435031u); recoveryView.Write(4, runtime.Pid); recoveryView.Write(8, runtime.Created);
        }
        /// <summary>
        /// Each text field is a 128-byte UTF-16 slot padded with zeros; a value longer than 64
        /// characters does not fit, and CopyTo throws.
        /// </summary>
        void Text(int at, string value) { byte[] b = new byte[128]; Encoding.Unicode.GetBytes(value).CopyTo(b, 0); statusView.WriteArray(at, b, 0, b.Length); }
        public void Set(ClientState state, string username, string selector, string character, string reason = "")
        {
            // Offsets: username 168, selector 296, character 426, reason 556; the state word at 28
            // is written last.
            Text(168, username); Text(296, selector); Text(426, character); Text(556, reason); statusView.Write(28, (uint)state);
        }
        /// <summary>
        /// The engine pauses a client by writing 1 at offset 20 of the recovery block.
        /// </summary>
        public bool Paused { get { return recoveryView.ReadInt32(20) == 1; } }
        /// <summary>
        /// A close request is a 1 in byte 812 of the status block.
        /// </summary>
        public bool CloseRequested { get { return statusView.ReadByte(812) == 1; } }
        public void Dispose() { statusView.Dispose(); status.Dispose(); recoveryView.Dispose(); recovery.Dispose(); }
    }
}
