/*
 * Keeps the active layout model in a static cache and the user's choices in a key=value text file.
 * Get returns the cached model unless told to reload. Otherwise it tries the file path from
 * Settings and falls back to the model embedded in the assembly, leaving the reason in LastError.
 * Use and UseBuiltIn switch the model and write the choice through Settings.Save, so a later Get
 * with an empty cache picks the same source. Settings reads its file the first time any of its
 * members is touched.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WelmeDor.Core
{
    // The active model: the custom model file named in the settings, else the
    // one built into the add-in.
    public static class ModelStore
    {
        const string BuiltInName = "built-in model";
        static LayoutModel active;
        public static string LastError;

        public static LayoutModel Get(bool reload)
        {
            // With reload false the cached model is returned as is, and any LastError from an
            // earlier fallback is left in place. LastError is only cleared and rebuilt when a load
            // is actually attempted.
            if (active != null && !reload) return active;
            LastError = null;
            if (Settings.ModelPath != null)
            {
                // The assignment caches the model, so later calls skip the file until a reload.
                try { return active = Load(Settings.ModelPath); }
                catch (Exception e)
                {
                    // The setting is kept, so the file is tried again once it is back.
                    LastError = "The custom model " + Settings.ModelPath + " could not be read (" + e.Message + "); using the built-in model.";
                }
            }
            return active = BuiltIn();
        }

        // A file that does not load throws, and the previous model stays.
        public static void Use(string path)
        {
            // Load runs before anything is assigned, so a failing file leaves LastError, ModelPath
            // and the settings file untouched as well.
            active = Load(path);
            LastError = null;
            Settings.ModelPath = path;
            Settings.Save();
        }

        public static void UseBuiltIn()
        {
            active = BuiltIn();
            LastError = null;
            Settings.ModelPath = null;
            Settings.Save();
        }

        static LayoutModel Load(string path) { return LayoutModel.FromBytes(File.ReadAllBytes(path), path); }

        static LayoutModel BuiltIn()
        {
            // GetManifestResourceStream returns null when no resource has this name, in which case
            // CopyTo throws.
            using (var s = typeof(ModelStore).Assembly.GetManifestResourceStream("WelmeDor.model.json"))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return LayoutModel.FromBytes(ms.ToArray(), BuiltInName);
            }
        }
    }

    // The user's choices, kept in one small text file so that they last from one
    // start of AutoCAD to the next.
    public static class Settings
    {
        /// <summary>
        /// Each of these is null when unset or rejected by Load.
        /// </summary>
        public static string Type, Style, ModelPath;
        public static bool Pairing = true, Furniture = true;

        static string FilePath
        {
            // SpecialFolderOption.Create makes the application-data folder if it is missing. The
            // welmeDor subfolder is only made by Save.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "welmeDor", "settings.txt"); }
        }

        /// <summary>
        /// The static constructor runs on first use, so every field already holds the file's values
        /// before anything reads it.
        /// </summary>
        static Settings() { Load(); }

        internal static void Load()
        {
            var v = new Dictionary<string, string>();
            try
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int k = line.IndexOf('=');
                    // The k > 0 check skips lines without '=' and lines with an empty key. A later
                    // duplicate key wins. The value keeps everything after the first '=', so a
                    // path may itself contain '='.
                    if (k > 0) v[line.Substring(0, k)] = line.Substring(k + 1);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // A missing folder or file, or one that cannot be read, leaves v empty. Every setting
            // then takes its default: null strings, with pairing and furniture on.
            string s;
            // A type is kept only if LayoutModel.Classes lists it exactly; any other value becomes
            // null.
            Type = v.TryGetValue("type", out s) && Array.IndexOf(LayoutModel.Classes, s) >= 0 ? s : null;
            Style = v.TryGetValue("style", out s) && s.Length > 0 ? s : null;
            ModelPath = v.TryGetValue("model", out s) && s.Length > 0 ? s : null;
            // Only the exact value "off" disables these. Anything else, including a missing line,
            // leaves them on.
            Pairing = !(v.TryGetValue("pairing", out s) && s == "off");
            Furniture = !(v.TryGetValue("furniture", out s) && s == "off");
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Null fields are written as empty values, for example "model=", which Load reads back
            // as null.
            File.WriteAllLines(FilePath, new[]
            {
                "type=" + Type, "style=" + Style, "model=" + ModelPath,
                "pairing=" + (Pairing ? "on" : "off"), "furniture=" + (Furniture ? "on" : "off")
            });
        }
    }
}
