using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using QuickWardrobe.Game;

namespace QuickWardrobe.Profiles
{
    /// <summary>
    /// A saved outfit: the name of the cosmetic worn for each kind, by kind name.
    /// </summary>
    internal sealed class Profile
    {
        public Dictionary<string, string> Cosmetics = new Dictionary<string, string>();
    }

    /// <summary>
    /// The profiles by slot and the last applied slot, kept in one JSON file that is written on every change.
    /// </summary>
    internal sealed class ProfileStore
    {
        private sealed class Contents
        {
            public int LastAppliedSlot;
            public Dictionary<int, Profile> Profiles = new Dictionary<int, Profile>();
        }

        private Contents contents = new Contents();

        internal ProfileStore(string path)
        {
            FilePath = path;
        }

        internal string FilePath { get; }
        internal int LastAppliedSlot => contents.LastAppliedSlot;

        /// <summary>
        /// No file means an empty store.
        /// </summary>
        internal void Load()
        {
            if (File.Exists(FilePath)) contents = JsonConvert.DeserializeObject<Contents>(File.ReadAllText(FilePath));
        }

        internal Profile Get(int slot) => contents.Profiles.TryGetValue(slot, out var profile) ? profile : null;

        internal Profile SaveCurrent(int slot)
        {
            var data = CosmeticSlots.GetLocalData();
            var cust = CosmeticSlots.GetCustomization();
            if (data == null || cust == null) return null;
            var profile = new Profile();
            foreach (CosmeticType kind in Enum.GetValues(typeof(CosmeticType)))
                profile.Cosmetics[kind.ToString()] = CosmeticSlots.WornName(data, cust, kind);
            contents.Profiles[slot] = profile;
            Save();
            return profile;
        }

        internal bool Clear(int slot)
        {
            if (!contents.Profiles.Remove(slot)) return false;
            Save();
            return true;
        }

        internal void MarkApplied(int slot)
        {
            contents.LastAppliedSlot = slot;
            Save();
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(contents, Formatting.Indented));
        }
    }
}
