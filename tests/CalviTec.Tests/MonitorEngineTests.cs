/*
 * Drives MonitorEngine end to end against a built client executable. Each test launches the client
 * through Poll, then writes the client's status and recovery blocks by hand through ClientBlocks
 * and polls again to see how the engine reacts. All tests share one engine, one Settings with
 * recovery off and one enabled account. Launch must come first, because it creates the blocks
 * under the new process id. Dispose kills any client still running, then disposes the engine and
 * the blocks, so a failing test leaves no processes behind.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CalviTec;
using Xunit;

namespace CalviTec.Tests
{
    public sealed class MonitorEngineTests : IDisposable
    {
        readonly MonitorEngine engine = new MonitorEngine();
        /// <summary>
        /// Recovery starts off so no connectivity probing runs; only the recovery test turns it on.
        /// </summary>
        readonly Settings settings = new Settings { ConnectionRecovery = false };
        readonly Account account = new Account { Username = "alice", Password = "secret", Character = "Hero" };
        /// <summary>
        /// Set by Launch; it stays null in a test that never launches, which Dispose checks.
        /// </summary>
        ClientBlocks blocks;

        /// <summary>
        /// ClientStub throws when the client has not been built, so every test then fails at
        /// construction.
        /// </summary>
        public MonitorEngineTests() { settings.ClientPath = Support.ClientStub(); settings.Accounts.Add(account); }

        /// <summary>
        /// One Poll after Start is expected to launch the account at once, and the assert fails the
        /// test otherwise. The blocks are created only after launch because their names carry the
        /// new process id.
        /// </summary>
        AccountRuntime Launch()
        {
            engine.Start(); engine.Poll(settings);
            AccountRuntime runtime = engine.Runtime(account);
            Assert.NotNull(runtime.Process);
            blocks = new ClientBlocks(runtime);
            return runtime;
        }
        /// <summary>
        /// Waiting for the exit before polling lets the engine see the process as gone in that same
        /// Poll.
        /// </summary>
        void Kill(AccountRuntime runtime) { runtime.Process.Kill(); runtime.Process.WaitForExit(); engine.Poll(settings); }

        [Fact]
        public void LaunchedClientShowsStartingThenOnlineWithItsTime()
        {
            AccountRuntime runtime = Launch();
            Assert.Equal("Starting client", runtime.Status);
            // The engine passes a username flag, and with EnableLoginDelays left unset the child's
            // environment carries 0 for the delay variable.
            Assert.Contains("-u", runtime.Process.StartInfo.Arguments);
            Assert.Equal("0", runtime.Process.StartInfo.EnvironmentVariables["CALVITEC_ENABLE_LOGIN_DELAYS"]);
            // A failure reason written to the block is appended to the status after a middle dot.
            blocks.Set(ClientState.LoginFailed, "", "", "", "Wrong password");
            engine.Poll(settings);
            Assert.Equal("Login failed · Wrong password", runtime.Status);
            blocks.Set(ClientState.Online, "alice", "0", "Hero");
            engine.Poll(settings);
            Assert.Equal("Online · Hero", runtime.Status);
            Assert.Equal(1, engine.OnlineCount);
            // Online time is shown as h:mm:ss, and just after going online it must still be under
            // ten seconds.
            Assert.Matches(@"^0:00:0\d$", runtime.Online.Text);
            int pid; ulong created;
            Assert.True(engine.ClientIdentity(account, out pid, out created));
            Assert.Equal(runtime.Pid, pid);
        }

        [Fact]
        public void StatisticsCountEachEventAndAlertsReachTheWebhook()
        {
            int port = Support.FreePort();
            using (WebhookReceiver receiver = new WebhookReceiver(port))
            {
                string log = "";
                // The log callback may run on another thread, hence the lock on the test instance
                // around the shared string.
                engine.SetDiscordLog(delegate(string line) { lock (this) log += line + "\n"; });
                settings.DiscordNotifications = true; settings.DiscordWebhook = "http://127.0.0.1:" + port + "/";
                AccountRuntime runtime = Launch();
                blocks.Set(ClientState.Online, "alice", "0", "Hero"); engine.Poll(settings);
                blocks.Set(ClientState.Disconnected, "alice", "0", "Hero"); engine.Poll(settings);
                // Going from Online to Disconnected clears the online-since time.
                Assert.Null(runtime.Online.Since);
                blocks.Set(ClientState.Online, "alice", "0", "Hero"); engine.Poll(settings);
                Kill(runtime);
                SessionStatistics s = engine.Statistics;
                // Expected counts: two Online states give 2 logins. The Disconnected state and the
                // killed process give 2 disconnections. The kill is the 1 critical error. Coming
                // back online after the disconnect is 1 recovery. There is a single launch.
                Assert.Equal(new[] { 2, 2, 1, 1, 1 }, new[] { s.Logins, s.Disconnections, s.CriticalErrors, s.Recoveries, s.Launches });
                // Alerts are posted asynchronously, so the test polls for up to about ten seconds
                // until four posts have arrived.
                Support.WaitFor(delegate { lock (receiver.Posts) return receiver.Posts.Count == 4; });
                lock (receiver.Posts)
                {
                    // The webhook body is a JSON object carrying the message under content.
                    Assert.Contains("{\"content\":\"CalviTec: Hero disconnected.\"}", receiver.Posts);
                    Assert.Contains(receiver.Posts, p => p.Contains("Hero recovered"));
                    Assert.Contains(receiver.Posts, p => p.Contains("exited with error code"));
                }
                // Each delivered alert also writes one log line that starts with the sent text.
                Support.WaitFor(delegate { lock (this) return log.Split('\n').Count(l => l.StartsWith("Discord alert sent")) == 4; });
            }
        }

        [Fact]
        public void ExitedClientWaitsForItsBackoffAndStopLeavesClientsOpen()
        {
            AccountRuntime runtime = Launch();
            Kill(runtime);
            // This second Poll finds no process, and because the account is in its backoff it does
            // not relaunch.
            engine.Poll(settings);
            Assert.Null(runtime.Process);
            Assert.StartsWith("Account backoff: ", engine.Notice);
            Assert.Equal(1, engine.Statistics.Launches);
            // The backoff and the global spacing are let run out at once.
            runtime.NextLaunch = DateTime.UtcNow; Support.SetField(engine, "nextGlobal", DateTime.MinValue);
            engine.Poll(settings);
            Assert.Equal(2, engine.Statistics.Launches);
            // Stop halts further launches but leaves the running client alive, so the launch count
            // stays at two.
            engine.Stop();
            engine.Poll(settings);
            Assert.False(runtime.Process.HasExited);
            Assert.Equal(2, engine.Statistics.Launches);
        }

        /// <summary>
        /// Both rows differ from the configured account: another username at character select, or
        /// the right user on another slot and character.
        /// </summary>
        [Theory]
        [InlineData(ClientState.CharacterSelect, "bob", "", "")]
        [InlineData(ClientState.Online, "alice", "1", "Villain")]
        public void ClientInAnotherAccountOrCharacterIsAskedToCloseAndItsExitIsNoError(ClientState state, string username, string selector, string character)
        {
            AccountRuntime runtime = Launch();
            blocks.Set(state, username, selector, character);
            engine.Poll(settings);
            // The engine asks the client to close through a flag byte in the status block.
            Assert.True(blocks.CloseRequested);
            Assert.Equal("Wrong account or character · closing", runtime.Status);
            Kill(runtime);
            // The exit that follows a close request is not counted as a critical error.
            Assert.Equal(0, engine.Statistics.CriticalErrors);
        }

        [Fact]
        public void RecoveryHoldsLaunchesAndPausesClientsUntilTheLinkIsBack()
        {
            // A listener on a port picked by the OS is the reachable probe target used later.
            TcpListener open = new TcpListener(IPAddress.Loopback, 0); open.Start();
            // The engine reads probe addresses from the environment, so the previous value is
            // restored in finally.
            string previous = Environment.GetEnvironmentVariable("CALVITEC_PROBE_ADDRESSES");
            try
            {
                AccountRuntime runtime = Launch();
                settings.ConnectionRecovery = true;
                Account second = new Account { Username = "carol", Password = "secret", Character = "0" };
                settings.Accounts.Add(second);
                // FreePort gives a port with no listener, so probing fails and the engine pauses
                // the running client through its recovery block.
                Environment.SetEnvironmentVariable("CALVITEC_PROBE_ADDRESSES", "127.0.0.1:" + Support.FreePort());
                engine.Poll(settings);
                Assert.True(blocks.Paused);
                // Probing runs in the background, so the test keeps polling until the notice
                // leaves its checking state.
                Support.WaitFor(() => !engine.Notice.Contains("Checking"), () => engine.Poll(settings));
                Assert.StartsWith("Waiting for connection (no deadline) · ", engine.Notice);
                Assert.True(blocks.Paused);
                // While the engine waits for the link, the newly added account is not launched.
                Assert.Null(engine.Runtime(second).Process);
                // Pointing the probe at the open listener brings connectivity back, which should
                // unpause the client and launch the second account.
                Environment.SetEnvironmentVariable("CALVITEC_PROBE_ADDRESSES", "127.0.0.1:" + ((IPEndPoint)open.LocalEndpoint).Port);
                Support.WaitFor(() => !blocks.Paused, () => engine.Poll(settings));
                Support.WaitFor(() => engine.Runtime(second).Process != null, () => engine.Poll(settings));
                engine.Runtime(second).Process.Kill();
                // Breaking the link again must bring the pause back.
                Environment.SetEnvironmentVariable("CALVITEC_PROBE_ADDRESSES", "127.0.0.1:" + Support.FreePort());
                Support.WaitFor(() => blocks.Paused, () => engine.Poll(settings));
                // Turning recovery off releases the pause on the very next Poll.
                settings.ConnectionRecovery = false;
                engine.Poll(settings);
                Assert.False(blocks.Paused);
            }
            finally { Environment.SetEnvironmentVariable("CALVITEC_PROBE_ADDRESSES", previous); open.Stop(); }
        }

        public void Dispose()
        {
            foreach (Account a in settings.Accounts)
            {
                Process p = engine.Runtime(a).Process;
                if (p != null && !p.HasExited) p.Kill();
            }
            engine.Dispose();
            if (blocks != null) blocks.Dispose();
        }
    }
}
