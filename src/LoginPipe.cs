using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace ArchlordLauncher
{
    /// <summary>
    /// Easy Login: hands one saved account to the client over a named pipe whose name the client
    /// finds in the environment variable OriginsEasyLoginPipe. The launcher writes one JSON line
    /// {"Name","Password","Slot"}; the client answers with one JSON line, the account's
    /// CharacterPreview[].
    /// </summary>
    public sealed class LoginPipe : IDisposable
    {
        public const string Variable = "OriginsEasyLoginPipe";
        static readonly TimeSpan ConnectWait = TimeSpan.FromMinutes(2);
        private NamedPipeServerStream server;

        public void Configure(ProcessStartInfo psi)
        {
            string name = "OriginsEasyLogin-" + Guid.NewGuid().ToString("N");
            server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            psi.EnvironmentVariables[Variable] = name;
        }

        public async Task Send(Process game, SavedAccount account, Action<CharacterPreview[]> done)
        {
            try
            {
                Task connect = server.WaitForConnectionAsync();
                DateTime deadline = DateTime.UtcNow + ConnectWait;
                // Gives up when the client exits or never connects; Dispose then ends the wait.
                while (!connect.IsCompleted)
                {
                    if (game.HasExited || DateTime.UtcNow > deadline) return;
                    await Task.WhenAny(connect, Task.Delay(250));
                }
                await connect;
                UTF8Encoding utf8 = new UTF8Encoding(false);
                StreamWriter writer = new StreamWriter(server, utf8);
                StreamReader reader = new StreamReader(server, utf8);
                await writer.WriteLineAsync(Core.Json().Serialize(new { Name = account.Name, Password = LauncherData.Unprotect(account.Password), Slot = account.Slot }));
                await writer.FlushAsync();
                string reply = await reader.ReadLineAsync();
                if (reply != null) done(Core.Json().Deserialize<CharacterPreview[]>(reply) ?? new CharacterPreview[0]);
            }
            finally { Dispose(); }
        }

        public void Dispose()
        {
            if (server != null) server.Dispose();
        }
    }
}
