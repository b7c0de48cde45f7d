// Stand-in for the mod loader (MelonLoader, MelonLoader.Utils): the mod base class, the logger
// (every line goes to standard output) and preferences kept as TOML in UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tomlet;
using Tomlet.Exceptions;
using Tomlet.Models;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; }
        /// <summary>
        /// The logger here is named after the mod class's namespace, whereas MelonLoader names a
        /// mod's logger after the mod's registered name.
        /// </summary>
        protected MelonMod() { LoggerInstance = new MelonLogger.Instance(GetType().Namespace); }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    public static class MelonLogger
    {
        static void Write(string prefix, string level, object msg) =>
            Console.Out.WriteLine(prefix + (level == null ? "" : "[" + level + "] ") + msg);
        public static void Msg(object msg) => Write("", null, msg);
        public static void Warning(object msg) => Write("", "Warning", msg);
        public static void Error(object msg) => Write("", "Error", msg);

        public class Instance
        {
            readonly string prefix;
            public Instance(string name) { prefix = "[" + name + "] "; }
            public void Msg(object msg) => Write(prefix, null, msg);
            public void Warning(object msg) => Write(prefix, "Warning", msg);
            public void Error(object msg) => Write(prefix, "Error", msg);
        }
    }

    public static class MelonPreferences
    {
        internal static string FilePath => Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>A category whose entries start from the values stored in the file, if any.</summary>
        public static MelonPreferences_Category CreateCategory(string identifier) => new MelonPreferences_Category(identifier, Load());

        /// <summary>The stored preferences; a file that does not parse is reported and read as empty.</summary>
        internal static TomlDocument Load()
        {
            if (!File.Exists(FilePath)) return TomlDocument.CreateEmpty();
            try { return new TomlParser().Parse(File.ReadAllText(FilePath)); }
            catch (TomlException e) { MelonLogger.Error("Failed to load " + FilePath + ": " + e.Message); return TomlDocument.CreateEmpty(); }
        }
    }

    public class MelonPreferences_Category
    {
        readonly string identifier;
        readonly TomlTable stored;
        readonly List<(string id, Func<object> value)> entries = new List<(string, Func<object>)>();

        internal MelonPreferences_Category(string identifier, TomlDocument doc)
        {
            this.identifier = identifier;
            stored = doc.ContainsKey(identifier) ? doc.GetSubTable(identifier) : null;
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            if (stored != null && stored.ContainsKey(identifier))
            {
                try
                {
                    TomlValue v = stored.GetValue(identifier);
                    object raw = v is TomlString s ? s.Value : v is TomlLong l ? l.Value : v is TomlDouble d ? d.Value : v is TomlBoolean b ? b.Value : null;
                    if (raw != null) entry.Value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception) { }
            }
            entries.Add((identifier, () => entry.Value));
            return entry;
        }

        /// <summary>Writes every entry of this category into the file, keeping the other categories.</summary>
        public void SaveToFile(bool printmsg = true)
        {
            TomlDocument doc = MelonPreferences.Load();
            var table = new TomlTable();
            foreach (var (id, value) in entries)
            {
                object v = value();
                table.PutValue(id, v is float f ? new TomlDouble(double.Parse(f.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)) : TomletMain.ValueFrom(v.GetType(), v));
            }
            doc.PutValue(identifier, table);
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
            File.WriteAllText(MelonPreferences.FilePath, doc.SerializedValue);
            if (printmsg) MelonLogger.Msg("Saved " + MelonPreferences.FilePath);
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>The game folder: TRUEDESKTOP_BASE if set, else the working directory.</summary>
        public static string MelonBaseDirectory => Environment.GetEnvironmentVariable("TRUEDESKTOP_BASE") ?? Directory.GetCurrentDirectory();
        public static string UserDataDirectory => Path.Combine(MelonBaseDirectory, "UserData");
        public static string UnityGameDataDirectory => Path.Combine(MelonBaseDirectory, "Game_Data");
    }
}
