/*
 * Stand-in for the game client (L2.exe), which cannot be had here. It prints the arguments and the
 * login-delay flag it was launched with and stays open until it is closed. It writes no status
 * block: the real client's DLL (dsetup.dll) does that, and the dsetup.dll beside this stand-in is an
 * empty placeholder, so CalviTec shows the client as starting. Tests create the blocks themselves.
 */
using System;
using System.Threading;

static class L2 {
    static void Main(string[] args) {
        Console.WriteLine("L2 stand-in " + string.Join(" ", args) + " CALVITEC_ENABLE_LOGIN_DELAYS=" + Environment.GetEnvironmentVariable("CALVITEC_ENABLE_LOGIN_DELAYS"));
        Thread.Sleep(Timeout.Infinite);
    }
}
