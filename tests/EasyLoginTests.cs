/*
 * xUnit tests for saved accounts, the LoginPipe hand-over to the game client and the
 * ClassPortraits lookup. The constructor points the per-user folders at a fresh temp home before
 * any test runs, so Load and Save never touch real preferences, and Dispose removes that home. The
 * pipe tests play the client's side themselves: they read the pipe name that Configure put into
 * the start info, then exchange one JSON line each way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using ArchlordLauncher;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>Saved accounts and their hand-over to the client, with the per-user folders in a temp folder.</summary>
    public class EasyLoginTests : IDisposable
    {
        readonly string home = Path.Combine(Path.GetTempPath(), "launcher-home-" + Guid.NewGuid().ToString("N"));

        public EasyLoginTests()
        {
            // Mono takes LocalApplicationData and ApplicationData (the DPAPI keys) from these.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        }

        [Fact]
        public void AccountsAreSavedAndLoadedWithoutThePasswordInClear()
        {
            Preferences preferences = LauncherData.Load();
            Assert.Empty(preferences.Accounts);
            SavedAccount account = new SavedAccount { Name = "Knight_1", Password = LauncherData.Protect("Secret!42"), Slot = 2 };
            preferences.Accounts.Add(account);
            preferences.Language = "de";
            LauncherData.Save(preferences);

            // The preferences file is the only JSON under the temp home, so the first match is
            // that file.
            string file = Directory.GetFiles(home, "*.json", SearchOption.AllDirectories)[0];
            Assert.DoesNotContain("Secret!42", File.ReadAllText(file));
            Preferences loaded = LauncherData.Load();
            Assert.Equal("de", loaded.Language);
            SavedAccount back = Assert.Single(loaded.Accounts);
            // Slot is compared as text so that all three values fit in one string array.
            Assert.Equal(new[] { account.Id, "Knight_1", "2" }, new[] { back.Id, back.Name, back.Slot.ToString() });
            Assert.Equal("Secret!42", LauncherData.Unprotect(back.Password));

            // An unreadable file gives fresh preferences, never a null account list.
            File.WriteAllText(file, "{ broken");
            Assert.Empty(LauncherData.Load().Accounts);
        }

        [Fact]
        public async Task LoginPipeHandsTheAccountToTheClientAndDeliversItsCharacters()
        {
            SavedAccount account = new SavedAccount { Name = "Knight_1", Password = LauncherData.Protect("Secret!42"), Slot = 0 };
            ProcessStartInfo psi = new ProcessStartInfo("alefclient.exe") { UseShellExecute = false };
            LoginPipe pipe = new LoginPipe();
            pipe.Configure(psi);
            CharacterPreview[] delivered = null;
            // The test's own process is passed as the game, so it stays alive while the test acts
            // as the client.
            Task send = pipe.Send(Process.GetCurrentProcess(), account, characters => delivered = characters);

            using (NamedPipeClientStream client = new NamedPipeClientStream(".", psi.EnvironmentVariables[LoginPipe.Variable], PipeDirection.InOut))
            {
                client.Connect(5000);
                StreamReader reader = new StreamReader(client);
                Dictionary<string, object> login = Core.Json().Deserialize<Dictionary<string, object>>(reader.ReadLine());
                // The password arrives unprotected, and the slot arrives as a JSON number that
                // deserializes to an int.
                Assert.Equal(new object[] { "Knight_1", "Secret!42", 0 }, new[] { login["Name"], login["Password"], login["Slot"] });
                StreamWriter writer = new StreamWriter(client);
                writer.WriteLine("[{\"Slot\":0,\"Name\":\"Arthas\",\"Level\":42,\"Portrait\":\"hk\"}]");
                writer.Flush();
                // This is awaited inside the using block, so the pipe is still open while Send
                // reads the reply. By the time it completes, the callback has set delivered.
                await send;
            }
            CharacterPreview character = Assert.Single(delivered);
            Assert.Equal("Arthas", character.Name);
            Assert.Equal(42, character.Level);
        }

        [Fact]
        public async Task LoginPipeGivesUpWhenTheClientExitsWithoutConnecting()
        {
            // The true command exits at once without ever opening the pipe.
            ProcessStartInfo psi = new ProcessStartInfo("true") { UseShellExecute = false };
            LoginPipe pipe = new LoginPipe();
            pipe.Configure(psi);
            Process game = Process.Start(psi);
            game.WaitForExit();
            bool called = false;
            Task send = pipe.Send(game, new SavedAccount(), characters => called = true);
            // Send must finish on its own within 5 seconds of the exit instead of waiting for a
            // connection that never comes, and it must not call back.
            Assert.Same(send, await Task.WhenAny(send, Task.Delay(5000)));
            Assert.False(called);
        }

        [Fact]
        public void TilePortraitsAreFoundForListedKeysOnly()
        {
            Assert.NotNull(ClassPortraits.Get("hk"));
            // The same key returns the same Image instance each time, and lookups are
            // case-sensitive.
            Assert.Same(ClassPortraits.Get("dw"), ClassPortraits.Get("dw"));
            Assert.Null(ClassPortraits.Get("HK"));
            Assert.Null(ClassPortraits.Get(""));
        }

        public void Dispose()
        {
            if (Directory.Exists(home)) Directory.Delete(home, true);
        }
    }
}
