/*
 * Runs the client's MainViewModel inside the game process. Start attaches a dispatcher to the
 * calling thread, loads the settings for the configured profile and builds the view model against
 * the official endpoint or a configured test server. Update must then be called regularly on that
 * same thread to pump the queued dispatcher actions, and Stop shuts the view model down. Start
 * catches its own failures and keeps them in StartProblem, leaving Vm null.
 */
using System;
using System.IO;
using System.Windows.Threading;
using BepInEx.Logging;
using HarmonyLib;
using WKRace.Client;
using WKRace.Protocol;

namespace WKRace.Mod
{
    //The embedded client's lifetime: starts the MainViewModel with the Unity
    //main thread adopted as its dispatcher thread, and pumps the queued
    //actions from the plugin's Update.
    internal static class EmbeddedClient
    {
        /// <summary>
        /// Null until Start succeeds and again after Stop; Update and Stop do nothing while it is
        /// null.
        /// </summary>
        public static MainViewModel Vm { get; private set; }
        /// <summary>
        /// A player-facing explanation when the settings file was damaged or startup failed;
        /// otherwise null.
        /// </summary>
        public static string StartProblem { get; private set; }

        public static void Start()
        {
            // Calling Start again after a success does nothing; after a failure Vm is still null,
            // so a later call tries again.
            if (Vm != null)
            {
                return;
            }
            Dispatcher.CurrentDispatcher.Attach();
            Dispatcher.Failed += e => Plugin.Log.LogError("WKSR: " + e);
            try
            {
                // The profile name is trimmed before loading; a damaged settings file still yields
                // settings, with the problem reported through LoadProblem.
                var settings = ClientSettings.Load(RaceConfig.Profile.Value.Trim());
                if (settings.LoadProblem != null)
                {
                    StartProblem = "Your WKSR settings file could not be read (" +
                                   settings.LoadProblem + "). A copy was kept" +
                                   (settings.DamagedCopy != null ? " as " + Path.GetFileName(settings.DamagedCopy) : "") +
                                   ". You are playing as a new player.";
                    Plugin.Log.LogWarning(StartProblem);
                }
                Vm = new MainViewModel(settings, Endpoint(), false);

                Plugin.Log.LogInfo("WKSR runs inside the game: player " + settings.Name +
                                   (settings.IsNew ? " (new)" : "") + ".");
            }
            catch (Exception e)
            {
                StartProblem = "WKSR could not start: " + e.Message;
                Plugin.Log.LogError("WKSR could not start: " + e);
            }
        }

        //The release server - or a dev server for testing a server change
        //(Debug/TestServer, host or host:port) before it reaches clients.
        private static ServerEndpoint Endpoint()
        {
            var test = RaceConfig.TestServer.Value.Trim();
            if (test.Length == 0)
            {
                return OfficialServer.Endpoint();
            }
            var host = test;
            var port = ProtocolConstants.DefaultServerPort;
            var colon = test.LastIndexOf(':');
            // Example: localhost:7000 gives host localhost and port 7000, while myhost, or text
            // whose part after the last colon is not a number, stays whole as the host with the
            // default port; colon > 0 ignores a leading colon.
            if (colon > 0 && int.TryParse(test.Substring(colon + 1), out var given))
            {
                port = given;
                host = test.Substring(0, colon);
            }
            Plugin.Log.LogWarning("WKSR uses the test server " + host + ":" + port +
                                  " (Debug/TestServer in the config).");
            // A test server is always reached over plain TCP, never TLS, and is flagged as custom.
            return new ServerEndpoint { Host = host, Port = port, Tls = false, Custom = true };
        }

        public static void Update()
        {
            if (Vm != null)
            {
                Dispatcher.CurrentDispatcher.Pump();
            }
        }

        public static void Stop()
        {
            if (Vm == null)
            {
                return;
            }
            try
            {
                Vm.Shutdown();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("WKSR shutdown: " + e.Message);
            }
            // Cleared even when Shutdown threw, so a later Start can build a fresh view model.
            Vm = null;
        }
    }
}
