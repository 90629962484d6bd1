/*
 * Checks rules that need no running client: settings persistence to an ini file, launch-argument
 * validation, normalisation of row colours and emojis, the warning about a missing dsetup.dll
 * beside the client, and the accepted shape of Discord webhook URLs. Each test builds its own
 * inputs and uses a fresh temporary directory where files are needed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using CalviTec;
using Xunit;

namespace CalviTec.Tests
{
    public sealed class RulesTests
    {
        [Fact]
        public void SettingsRoundTripEscapesTextAndEncryptsSecrets()
        {
            string ini = Path.Combine(Support.TempDirectory(), "CalviTec.ini");
            // Loading an ini that does not exist yields empty settings rather than an error.
            Assert.Empty(Settings.Load(ini).Accounts);
            // The client path ends in a line break and holds backslashes, so the round trip must
            // escape both.
            Settings settings = new Settings { ClientPath = @"C:\Games\a\nb" + "\r\n", DiscordNotifications = true, DiscordWebhook = "https://discord.com/api/webhooks/1/secret-token", WindowPlacement = PlacementMode.RestoreSavedPosition, EnableLoginDelays = true };
            settings.Accounts.Add(new Account { Username = "alice", Password = "p=ss\\word", Character = "Hero\nTwo", WindowScreen = @"\\.\DISPLAY1", RowColor = "ff0000", Emoji = "?", Enabled = false });
            settings.Save(ini);
            string text = File.ReadAllText(ini);
            // Username, password and webhook token must not appear in plain text anywhere in the
            // file.
            foreach (string secret in new[] { "alice", "p=ss", "secret-token" }) Assert.DoesNotContain(secret, text);
            Assert.Contains("UsernameEncrypted=", text); Assert.Contains("PasswordEncrypted=", text); Assert.Contains("DiscordWebhookEncrypted=", text);
            // Backslashes are doubled and CR LF is written as the \r\n escapes, followed by the
            // real line end.
            Assert.Contains(@"ClientPath=C:\\Games\\a\\nb\r\n" + "\r\n", text);
            Settings loaded = Settings.Load(ini);
            Account a = loaded.Accounts.Single(), b = settings.Accounts[0];
            // The row colour comes back normalised to upper-case #RRGGBB, and an emoji outside the
            // allowed set loads as empty.
            Assert.Equal(new[] { settings.ClientPath, settings.DiscordWebhook, b.Id, b.Username, b.Password, b.Character, b.WindowScreen, "#FF0000", "" },
                new[] { loaded.ClientPath, loaded.DiscordWebhook, a.Id, a.Username, a.Password, a.Character, a.WindowScreen, a.RowColor, a.Emoji });
            Assert.True(loaded.DiscordNotifications && loaded.EnableLoginDelays && !a.Enabled);
            Assert.Equal(PlacementMode.RestoreSavedPosition, loaded.WindowPlacement);
            // A section whose account id is not a GUID makes Load throw instead of skipping it.
            File.WriteAllText(ini, "[Account:not-a-guid]\r\n");
            Assert.Throws<InvalidDataException>(() => Settings.Load(ini));
        }

        [Fact]
        public void LaunchArgumentsRefuseWhatTheMonitorToggleChecks()
        {
            // Validate returns null for an acceptable account and otherwise the message to show.
            Func<string, string, string, string> check = (user, password, character) => LaunchArguments.Validate(new Account { Username = user, Password = password, Character = character });
            // Spaces inside a password are allowed, and the slot may reach 4294967295, the largest
            // 32-bit unsigned value; 4294967296 is refused below.
            Assert.Null(check("alice", "in ner", "4294967295"));
            Assert.Null(check("alice", "pw", "Hero Two"));
            Assert.Equal("Username, password and character/slot are required.", check("alice", "", "0"));
            Assert.Equal("Username, password and character/slot are required.", check("alice", "pw", " "));
            // Usernames are refused when they contain a space or reach 26 characters.
            Assert.StartsWith("Username must", check("al ice", "pw", "0"));
            Assert.StartsWith("Username must", check(new string('a', 26), "pw", "0"));
            // Passwords are refused with a leading space, at 17 characters, or with a letter
            // outside ASCII such as é.
            Assert.StartsWith("Password must", check("alice", " pw", "0"));
            Assert.StartsWith("Password must", check("alice", new string('p', 17), "0"));
            Assert.StartsWith("Password must", check("alice", "pé", "0"));
            Assert.NotNull(check("alice", "pw", "4294967296"));
            // Character names are refused at 65 characters or when they contain a tab.
            Assert.NotNull(check("alice", "pw", new string('c', 65)));
            Assert.NotNull(check("alice", "pw", "He\tro"));
        }

        [Fact]
        public void RowAppearanceNormalizesColoursAndEmojisAndPicksReadableText()
        {
            // A colour is accepted as six hex digits, with or without # and surrounding spaces,
            // and comes back upper-cased. Five digits, non-hex letters and null all give an empty
            // string.
            Assert.Equal(new[] { "#ABCDEF", "#ABCDEF", "", "", "" }, new[] { "abcdef", " #abcdef", "#abcde", "ghijkl", null }.Select(RowAppearance.NormalizeColor));
            Assert.Equal(Color.Empty, RowAppearance.ColorOf("bad"));
            Assert.Equal(255, RowAppearance.ColorOf("#102030").A);
            // A light background gets a dark text colour, and a mid-grey one gets white.
            Assert.Equal(Color.FromArgb(17, 22, 32), RowAppearance.TextOn(Color.FromArgb(200, 200, 200)));
            Assert.Equal(Color.White, RowAppearance.TextOn(Color.FromArgb(150, 150, 150)));
            Assert.Equal(RowAppearance.Emojis[1], RowAppearance.NormalizeEmoji(RowAppearance.Emojis[1]));
            // Text that is not in the Emojis list normalises to empty.
            Assert.Equal("", RowAppearance.NormalizeEmoji("x"));
        }

        [Fact]
        public void RuntimePayloadWarnsOnlyWhenTheClientHasNoDllBesideIt()
        {
            string dir = Support.TempDirectory(), client = Path.Combine(dir, "L2.exe");
            // No warning is given without a path or while the client file does not exist. Only an
            // existing client with no DLL beside it warns.
            Assert.Null(RuntimePayload.Warning(""));
            Assert.Null(RuntimePayload.Warning(client));
            File.WriteAllText(client, "");
            Assert.StartsWith("dsetup.dll is missing from ", RuntimePayload.Warning(client));
            File.WriteAllText(Path.Combine(dir, "dsetup.dll"), "");
            Assert.Null(RuntimePayload.Warning(client));
        }

        [Fact]
        public void DiscordWebhooksAreAcceptedOnlyInTheirShape()
        {
            string error;
            // Accepted: https on discord.com or discordapp.com or their subdomains, in any case.
            // The path may carry an API version segment, then a numeric id, a token of letters,
            // digits, underscores and hyphens, and an optional trailing slash.
            foreach (string url in new[] { "https://discord.com/api/webhooks/123/abc_DEF-9", "https://canary.discordapp.com/api/v10/webhooks/1/t/", "https://PTB.discord.com/api/webhooks/1/t" })
                Assert.True(DiscordAlerts.Validate(url, out error), url);
            Assert.False(DiscordAlerts.Validate(" ", out error));
            Assert.Equal("Enter the Discord webhook URL.", error);
            // Refused: plain http, a host that only begins with discord.com, a non-numeric id, a
            // query string, and another domain.
            foreach (string url in new[] { "http://discord.com/api/webhooks/1/t", "https://discord.com.evil.io/api/webhooks/1/t", "https://discord.com/api/webhooks/x/t", "https://discord.com/api/webhooks/1/t?wait=1", "https://example.com/api/webhooks/1/t" })
            {
                Assert.False(DiscordAlerts.Validate(url, out error), url);
                Assert.StartsWith("Use a Discord webhook URL", error);
            }
        }
    }
}
