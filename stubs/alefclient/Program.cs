// Stand-in for the game client alefclient.exe, which no machine here has. It takes the Easy Login
// pipe named in OriginsEasyLoginPipe (see README), checks the account against accounts.json beside
// it, answers with that account's characters (none when refused), logs the login to alefclient.log
// (never the password), then stays running a while as a game would.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

class Account { public string Name; public string Password; public object[] Characters; }

class Client
{
    static void Main()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        string pipe = Environment.GetEnvironmentVariable("OriginsEasyLoginPipe");
        string entry = "manual start";
        if (!string.IsNullOrEmpty(pipe))
        {
            using (NamedPipeClientStream stream = new NamedPipeClientStream(".", pipe, PipeDirection.InOut))
            {
                stream.Connect(10000);
                StreamReader reader = new StreamReader(stream);
                StreamWriter writer = new StreamWriter(stream);
                JavaScriptSerializer json = new JavaScriptSerializer();
                Dictionary<string, object> login = json.Deserialize<Dictionary<string, object>>(reader.ReadLine());
                Account account = json.Deserialize<Account[]>(File.ReadAllText(Path.Combine(folder, "accounts.json")))
                    .FirstOrDefault(a => a.Name == (string)login["Name"] && a.Password == (string)login["Password"]);
                writer.WriteLine(json.Serialize(account == null ? new object[0] : account.Characters));
                writer.Flush();
                entry = "account " + login["Name"] + ", slot " + login["Slot"] + ", " + (account == null ? "refused" : "accepted");
            }
        }
        File.AppendAllText(Path.Combine(folder, "alefclient.log"), DateTime.Now.ToString("s") + " " + entry + Environment.NewLine);
        Console.WriteLine(entry);
        Thread.Sleep(TimeSpan.FromSeconds(20));
    }
}
