/*
 * Holds the shapes of the launcher's saved state and of the server feed, and the helpers around
 * them. Load and Save keep Preferences as JSON in the user's local application data, and Save
 * replaces the file through a temporary copy. Saved account passwords pass through Protect before
 * storage and Unprotect before use. Open hands feed links to the shell's browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ArchlordLauncher
{
    public class CharacterPreview { public int Slot; public string Name; public int Level; public string Portrait; }

    public class SavedAccount
    {
        /// <summary>
        /// Each new account gets a fresh 32-digit hex id, and the stored one replaces it on Load,
        /// as the tests check.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Name;
        public string Description;
        public string Password;   // only ever what LauncherData.Protect returned
        public int Slot = -1;     // -1 chooses in game, 0 to 2 pick a character slot
        public CharacterPreview[] Characters;
        public bool CharacterDataLoaded;
    }

    public class Preferences
    {
        public string Language = "en";
        public string Folder;
        public List<SavedAccount> Accounts = new List<SavedAccount>();
        public DisplayOptions Display;
        public bool Minimize;
    }

    public class NewsEntry { public string Title; public string Summary; public string Url; }

    /// <summary>The server's launcher-feed.json.</summary>
    public class LauncherFeed
    {
        public NewsEntry[] News;
        public string DonationUrl;
        public string VoteUrl;
        public string HomepageUrl;
        public string RegistrationUrl;
    }

    public static class LauncherData
    {
        // Beside the legacy install-path.txt that the Launcher constructor reads.
        static string PreferencesPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ArchlordLauncher", "preferences.json");
        }

        public static Preferences Load()
        {
            Preferences preferences = null;
            // Any failure, from a missing file to broken JSON, falls back to defaults.
            try { preferences = Core.Json().Deserialize<Preferences>(File.ReadAllText(PreferencesPath())); }
            catch { }
            if (preferences == null) preferences = new Preferences();
            // A file holding "Accounts": null would otherwise leave a null list.
            if (preferences.Accounts == null) preferences.Accounts = new List<SavedAccount>();
            return preferences;
        }

        public static void Save(Preferences preferences)
        {
            string path = PreferencesPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // As in Core.Changed: an interruption leaves either the old file or the new one.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, Core.Json().Serialize(preferences));
                // File.Replace needs an existing target, hence Move on the first save. The null
                // backup name means no backup is kept.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        public static string Protect(string password)
        {
            // CurrentUser scope means only the same Windows user can unprotect the value, and
            // Base64 lets the bytes sit in JSON.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        }

        public static string Unprotect(string stored)
        {
            // Throws on text that is not Base64 or that was protected by another user.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
        }

        public static void Open(string url)
        {
            Uri uri;
            // Feed links come from the server, so only web links reach the shell.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http")) throw new Exception("Invalid link: " + url);
            // AbsoluteUri passes the parsed, normalised link, and shell execution opens it in the
            // default browser.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
