/*
 * Connects the mod to the embedded client through the IModLink interface. Start launches the
 * client, takes the ModBridge it exposes, and announces the mod and game versions and the current
 * key bindings. Send and TryReceive pass messages through that bridge and do nothing while there
 * is no bridge.
 */
using WKRace.Client;
using WKRace.Protocol;

namespace WKRace.Mod
{
    //The mod's link to the embedded client through its ModBridge. Stop()
    //shuts the embedded client down as well.
    internal sealed class EmbeddedLink : IModLink
    {
        private readonly string _modVersion;
        private readonly string _gameVersion;
        private ModBridge _bridge;

        public EmbeddedLink(string modVersion, string gameVersion)
        {
            _modVersion = modVersion;
            _gameVersion = gameVersion;
        }

        public bool Connected { get { return _bridge != null && _bridge.Connected; } }
        public bool SawUnreadable { get { return false; } }

        public void Start()
        {
            EmbeddedClient.Start();
            // Taken right after the client starts; when it is null the link stays inert but the
            // client keeps running.
            _bridge = ModBridge.Current;
            if (_bridge == null)
            {
                return; //creation failed; the embedded client still runs alone
            }
            // The bridge is marked connected before the hello and key bindings go out, so
            // Connected is true from the first message.
            _bridge.SetConnected(true);
            _bridge.FromMod(new ModHello { ModVersion = _modVersion, GameVersion = _gameVersion });
            _bridge.FromMod(new ModKeys { Keys = RaceConfig.CurrentKeys() });
        }

        public void Stop()
        {
            if (_bridge != null)
            {
                _bridge.SetConnected(false);
            }
            EmbeddedClient.Stop();
        }

        public bool TryReceive(out Message message)
        {
            message = null;
            // With no bridge this returns false and leaves the message null.
            return _bridge != null && _bridge.TryTake(out message);
        }

        public void Send(Message message)
        {
            if (_bridge != null && _bridge.Connected)
            {
                _bridge.FromMod(message);
            }
        }
    }
}
