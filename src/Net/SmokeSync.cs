using System.Linq;
using Networking;

namespace QuickWardrobe.Net
{
    /// <summary>
    /// Tells the other players when this one applies a profile, and plays the poof on another player's
    /// character when they do. Players without the mod have no handler for the event code and ignore it.
    /// </summary>
    internal static class SmokeSync
    {
        private const byte PoofEventCode = 171;

        internal static void Register() => NetworkClient.EventReceived += OnEvent;

        internal static void Unregister() => NetworkClient.EventReceived -= OnEvent;

        internal static void SendPoof() => NetworkClient.RaiseEvent(PoofEventCode);

        private static void OnEvent(NetworkEvent e)
        {
            if (e.Code != PoofEventCode || !Plugin.ShowSmokeFromOthers.Value) return;
            var character = Character.allCharacters.FirstOrDefault(c => c != null && c.actorNumber == e.Sender);
            if (character != null) PoofSpawner.SpawnPoof(character.transform.position);
        }
    }
}
