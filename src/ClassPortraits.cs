/*
 * Returns the portrait for one of thirteen fixed keys, decoding its embedded PNG on the first
 * request and returning the same cached Image on later calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace ArchlordLauncher
{
    /// <summary>
    /// Party-tab character thumbnails, loaded from the embedded party_face_&lt;key&gt;.png resources
    /// and cached per key.
    /// </summary>
    internal static class ClassPortraits
    {
        /// <summary>
        /// Only these exact strings are accepted; any other key, including a different case, gets
        /// null without a resource lookup.
        /// </summary>
        private static readonly string[] keys = new string[] { "hk", "ha", "hw",
                                                              "ok", "oa", "ow",
                                                              "mk", "ma", "mw",
                                                              "ds", "dk", "da", "dw" };
        private static readonly Dictionary<string, Image> images = new Dictionary<string, Image>(StringComparer.Ordinal);

        public static Image Get(string key)
        {
            if (String.IsNullOrEmpty(key) || Array.IndexOf(keys, key) < 0) return null;
            Image img;
            if (images.TryGetValue(key, out img)) return img;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Origins.Portraits.party_face_" + key + ".png"))
            {
                // A missing resource returns null and is not cached, so each later call for that
                // key looks it up again.
                if (s == null) return null;
                using (Image raw = Image.FromStream(s))
                {
                    img = new Bitmap(raw);   // detach from the stream, which the using block disposes
                }
            }
            // Every caller receives this shared instance, so disposing it would break later calls
            // for the same key.
            images[key] = img;
            return img;
        }
    }
}
