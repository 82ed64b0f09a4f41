/*
 * Reads and writes the client's display settings in the ini file under a game folder. Read starts
 * from the field defaults and overrides them with whatever recognised keys the file holds. Write
 * merges back into the existing file, rewriting matching lines in place and appending the rest, so
 * unrelated lines and sections survive. Neither calls Validate, so range checks happen only where
 * a caller asks for them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ArchlordLauncher
{
    /// <summary>
    /// The client's display options in ini/COption.ini, one "Key=Value" line each. Texture
    /// values: -1 keep current, 0 high, 1 medium, 2 low.
    /// </summary>
    public class DisplayOptions
    {
        /// <summary>
        /// These defaults remain for any key the file lacks.
        /// </summary>
        public int Width = 1280;
        public int Height = 720;
        public bool Windowed = true;
        public int TexWorld = -1;
        public int TexObject = -1;
        public int TexCharacter = -1;
        public int TexEffect = -1;

        static string OptionFile(string folder) { return Core.Target(folder, "ini/COption.ini"); }

        public static DisplayOptions Read(string folder)
        {
            DisplayOptions options = new DisplayOptions();
            foreach (string line in File.ReadAllLines(OptionFile(folder)))
            {
                // Splitting at most once keeps a value that itself holds '=' in one piece; lines
                // with no '=', such as "[Option]", are skipped.
                string[] pair = line.Split(new[] { '=' }, 2);
                if (pair.Length < 2) continue;
                string value = pair[1].Trim();
                // Keys match case-insensitively after trimming, unknown keys are ignored, and a
                // repeated key ends with its last value.
                switch (pair[0].Trim().ToLowerInvariant())
                {
                    // int.Parse throws on a non-numeric value, so one bad line fails the whole
                    // Read.
                    case "width": options.Width = int.Parse(value); break;
                    case "height": options.Height = int.Parse(value); break;
                    // Only exactly "1" means windowed; any other value reads as false.
                    case "windowed": options.Windowed = value == "1"; break;
                    case "texworld": options.TexWorld = int.Parse(value); break;
                    case "texobject": options.TexObject = int.Parse(value); break;
                    case "texcharacter": options.TexCharacter = int.Parse(value); break;
                    case "texeffect": options.TexEffect = int.Parse(value); break;
                }
            }
            return options;
        }

        public void Write(string folder)
        {
            string path = OptionFile(folder);
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Width", Width.ToString() }, { "Height", Height.ToString() }, { "Windowed", Windowed ? "1" : "0" }
            };
            // -1 leaves the client's current texture value alone.
            if (TexWorld >= 0) values["TexWorld"] = TexWorld.ToString();
            if (TexObject >= 0) values["TexObject"] = TexObject.ToString();
            if (TexCharacter >= 0) values["TexCharacter"] = TexCharacter.ToString();
            if (TexEffect >= 0) values["TexEffect"] = TexEffect.ToString();
            List<string> lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
            for (int i = 0; i < lines.Count; i++)
            {
                string key = lines[i].Split('=')[0].Trim();
                // Only the first line with a key is rewritten, and it keeps the file's own
                // spelling of the key. Removing the key from values leaves later duplicates
                // untouched and stops the key being appended. In the tests "Width=800" becomes
                // "Width=1920".
                if (lines[i].Contains("=") && values.ContainsKey(key)) { lines[i] = key + "=" + values[key]; values.Remove(key); }
            }
            // Keys not found in the file, such as Height on a first write, go to the end of the
            // file.
            foreach (KeyValuePair<string, string> rest in values) lines.Add(rest.Key + "=" + rest.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        public void Validate()
        {
            if (Width < 640 || Width > 7680 || Height < 480 || Height > 4320) throw new Exception("Invalid resolution: " + Width + " x " + Height);
            foreach (int texture in new[] { TexWorld, TexObject, TexCharacter, TexEffect })
                if (texture < -1 || texture > 2) throw new Exception("Invalid texture quality: " + texture);
        }
    }
}
