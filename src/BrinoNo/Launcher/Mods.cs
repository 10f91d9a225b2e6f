/*
 * Holds a single client feature switch, stored in mods.json beside the launcher and turned into
 * client arguments. A missing or unreadable file leaves it off, and save errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace BrinoNo.Launcher
{
    // Mods: the launcher starts the client with feature switches. Off by default.
    public sealed class Mods
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public bool ModernLasers;

        private static string SettingsPath => Path.Combine(Config.Dir, "mods.json");

        public static Mods Load()
        {
            var m = new Mods();
            try
            {
                // Only a boolean true turns the switch on; a missing key or a non-boolean value
                // leaves it off.
                if (File.Exists(SettingsPath) && Json.DeserializeObject(File.ReadAllText(SettingsPath)) is Dictionary<string, object> d)
                    m.ModernLasers = d.Bool("modernLasers");
            }
            catch (Exception) { }
            return m;
        }

        public void Save()
        {
            // The whole file is rewritten, so any other keys in mods.json are dropped.
            try { File.WriteAllText(SettingsPath, Json.Serialize(new Dictionary<string, object> { ["modernLasers"] = ModernLasers })); }
            catch (Exception) { }
        }

        // Explicit both ways.
        public string GameArgs() => ModernLasers ? "--lasers modern" : "--lasers classic";
    }
}
