using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WKRace.Tests
{
    /// <summary>
    /// Runs examples/GameHost as a process in a fresh game folder, with the plug-in's [Debug] settings in its config
    /// file and its own HOME, and keeps what it leaves: the log, the screen text it prints and its files.
    /// </summary>
    internal sealed class GameHostRun
    {
        public string Folder { get; private set; }
        public string Home { get; private set; }
        public string Log { get; private set; }
        public string Output { get; private set; }

        /// <summary>The screen text printed on stopping.</summary>
        public string Screen { get { return Output.Substring(Output.IndexOf("--- screen ---", StringComparison.Ordinal) + 1); } }

        public static GameHostRun Start(string name, IDictionary<string, string> debug, string args, string home = null)
        {
            var run = new GameHostRun { Folder = Path.Combine(Path.GetTempPath(), "wkrace-" + name + "-" + Guid.NewGuid().ToString("N")) };
            Directory.CreateDirectory(Path.Combine(run.Folder, "BepInEx", "config"));
            run.Home = home ?? Path.Combine(run.Folder, "home");
            File.WriteAllLines(Path.Combine(run.Folder, "BepInEx", "config", "com.wkrace.mod.cfg"),
                new[] { "[Debug]" }.Concat(debug.Select(d => d.Key + " = " + d.Value)));
            run._process = Process.Start(new ProcessStartInfo("dotnet", "\"" + HostDll() + "\" " + args)
            {
                WorkingDirectory = run.Folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Environment = { ["HOME"] = run.Home, ["XDG_CONFIG_HOME"] = null, ["XDG_DATA_HOME"] = null },
            });
            run._output = run._process.StandardOutput.ReadToEndAsync();
            run._process.StandardError.ReadToEndAsync();
            return run;
        }

        /// <summary>Waits for the process to end (it stops by itself), then reads what it left.</summary>
        public GameHostRun Wait(int seconds = 240)
        {
            if (!_process.WaitForExit(seconds * 1000))
            {
                _process.Kill(true);
                throw new TimeoutException("GameHost did not stop within " + seconds + " s");
            }
            Output = _output.Result;
            var log = Path.Combine(Folder, "BepInEx", "LogOutput.log");
            Log = File.Exists(log) ? File.ReadAllText(log) : "";
            return this;
        }

        /// <summary>The [Debug] settings that open the WKSR window and walk it with this action (none: no walk).</summary>
        public static Dictionary<string, string> Debug(string action, string profile = "a")
        {
            return new Dictionary<string, string>
            {
                ["OpenMenu"] = action == null ? "false" : "true", ["MenuAction"] = action ?? "", ["AutoScreenshots"] = "true", ["Profile"] = profile,
            };
        }

        /// <summary>A loopback port nothing listens on now.</summary>
        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The text of the screenshots with this tag, in order ("" when none).</summary>
        public string Shots(string tag)
        {
            var dir = Path.Combine(Folder, "BepInEx", "WKRace-screenshots");
            return Directory.Exists(dir) ? string.Join("\n", Directory.GetFiles(dir, "*-" + tag + ".png").OrderBy(f => f).Select(File.ReadAllText)) : "";
        }

        public static GameHostRun Play(string name, IDictionary<string, string> debug, string args)
        {
            return Start(name, debug, args).Wait();
        }

        private static string HostDll()
        {
            // tests/bin/<configuration>/net10.0 -> examples/GameHost/bin/<configuration>/net10.0
            var bin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var configuration = Path.GetFileName(Path.GetDirectoryName(bin));
            return Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "examples", "GameHost", "bin", configuration, "net10.0", "GameHost.dll"));
        }

        private Process _process;
        private System.Threading.Tasks.Task<string> _output;
    }
}
