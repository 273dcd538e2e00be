using System;
using System.Linq;
using QuickWardrobe.Profiles;

namespace QuickWardrobe.Game
{
    /// <summary>
    /// Reads what the local player wears from the game's own cosmetics.
    /// </summary>
    internal static class CosmeticSlots
    {
        internal static PlayerData GetLocalData() => Character.localCharacter != null ? Character.localCharacter.data : null;

        internal static Customization GetCustomization() => Customization.instance;

        /// <summary>
        /// The game's cosmetic kind of that name, or null when the game has no such kind.
        /// </summary>
        internal static CosmeticType? KindOf(string kind) =>
            Enum.TryParse(kind, out CosmeticType type) && Enum.IsDefined(typeof(CosmeticType), type) ? type : (CosmeticType?)null;

        internal static string WornName(PlayerData data, Customization cust, CosmeticType kind) =>
            cust.options[(int)kind][data.cosmetics[(int)kind]].name;

        /// <summary>
        /// True when every entry of the profile is what the player wears now; false for an empty slot.
        /// </summary>
        internal static bool IsWorn(Profile profile, PlayerData data, Customization cust) =>
            profile != null && data != null && cust != null
            && profile.Cosmetics.All(e => KindOf(e.Key) is CosmeticType kind && WornName(data, cust, kind) == e.Value);
    }
}
