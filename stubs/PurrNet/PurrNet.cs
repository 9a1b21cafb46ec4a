// Stand-in for PurrNet (the game's networking): the network manager with its synced tick clock, and
// NetworkBehaviour's ownership. Only what the plugin and the game stand-in call.
using UnityEngine;

namespace PurrNet
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager main { get; private set; }

        // Connected while we're in a Steam lobby.
        public bool isClient => Steamworks.SteamHost.Lobby != 0;
        public bool isServer => false;
        public Modules.TickManager tickModule { get; } = new();

        void Awake() => main = this;
        void Update() => tickModule.syncedPreciseTick += Time.deltaTime / tickModule.tickDeltaDouble;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        // True on the local player's own objects.
        public bool isOwner { get; internal set; }
    }
}

namespace PurrNet.Modules
{
    public sealed class TickManager
    {
        public double tickDeltaDouble => 1.0 / 20;
        // The tick, with its fraction, that everyone in the session agrees on.
        public double syncedPreciseTick { get; internal set; }
    }
}
