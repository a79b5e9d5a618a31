extern alias mod;
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using EmbeddedClient = mod::WKRace.Mod.EmbeddedClient;
using Plugin = mod::WKRace.Mod.Plugin;

namespace WKRace.Tests
{
    /// <summary>Tests that load the plug-in into this process share the engine's static state, so they run one at a time.</summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public sealed class EngineCollection { }

    [Collection("Engine")]
    public class ModBridgeTests
    {
        [Fact]
        public void TheModAndTheEmbeddedClientExchangeTheirFirstMessages()
        {
            var folder = Path.Combine(Path.GetTempPath(), "wkrace-bridge-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(folder, "home"));
            Paths.BepInExRootPath = Path.Combine(folder, "BepInEx");
            Directory.CreateDirectory(Paths.ConfigPath);
            // A chat key the client does not have by default: the client takes the game's keys from ModKeys.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.wkrace.mod.cfg"), "[Hotkeys]\nChat = F3\n");

            GameStandIn.RegisterScenes();
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            SceneManager.LoadScene(GameStandIn.MenuScene);
            for (var i = 0; i < 30; i++)
                EngineLoop.RunFrame(1f / 60);

            var vm = EmbeddedClient.Vm;
            Assert.Contains(vm.LogLines, line => line.EndsWith("Game connected (mod 0.9.6).", StringComparison.Ordinal));
            Assert.Equal("F3", vm.KeyChatText);
            // The client's status reached the mod, whose menu line shows it.
            Assert.Contains(EngineLoop.ScreenText().Split('\n'), line => line.StartsWith("WKSR: " + vm.PlayerName, StringComparison.Ordinal));
        }
    }
}
