// Stand-in for MelonLoader, the mod loader that hosts the mod in the game, which can't be had here: the
// mod base class, its logger, and preferences that really are saved as TOML to
// UserData/MelonPreferences.cfg through the Tomlet package, and read back when an entry is made.
using System;
using System.Collections.Generic;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger LoggerInstance { get; } = new MelonLogger();
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    public class MelonLogger
    {
        public void Msg(string text) => Console.WriteLine(text);
    }

    public static class MelonPreferences
    {
        internal static readonly string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName) =>
            new MelonPreferences_Category(identifier);

        internal static TomlDocument Load() =>
            File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
    }

    public class MelonPreferences_Category
    {
        private readonly string _identifier;
        private readonly Dictionary<string, Func<object>> _entries = new Dictionary<string, Func<object>>();
        // The file as it was when the category was made, read once for all its entries.
        private readonly TomlDocument _saved = MelonPreferences.Load();

        internal MelonPreferences_Category(string identifier) { _identifier = identifier; }

        // The entry starts with the value saved in the file, if there is one, else with the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName = null)
        {
            var entry = new MelonPreferences_Entry<T> { Value = defaultValue };
            if (_saved.ContainsKey(_identifier) && _saved.GetSubTable(_identifier).TryGetValue(identifier, out TomlValue saved))
                entry.Value = TomletMain.To<T>(saved);
            _entries[identifier] = () => entry.Value;
            return entry;
        }

        // Writes this category's entries over its table in the file, keeping the other categories.
        public void SaveToFile()
        {
            TomlDocument doc = MelonPreferences.Load();
            var table = new TomlTable();
            foreach (var pair in _entries) table.PutValue(pair.Key, TomletMain.ValueFrom(pair.Value()));
            doc.PutValue(_identifier, table);
            Directory.CreateDirectory("UserData");
            File.WriteAllText(MelonPreferences.FilePath, doc.SerializedValue);
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}
