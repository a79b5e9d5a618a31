using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using WKRace.Protocol;

namespace WKRace.Client
{
    /// <summary>
    /// A replay file on disk and the run it holds.
    /// </summary>
    sealed class SavedReplay
    {
        public string Path;
        public RunRecording Run;
    }

    /// <summary>
    /// Saved ghost files, one per finished race, newest first by date recorded.
    /// </summary>
    sealed class ReplayStore
    {
        readonly string _dir;

        public ReplayStore(string dir) { _dir = dir; }

        public string Folder { get { return _dir; } }

        /// <summary>A per-profile folder beside the settings file, same as practice, so accounts never share files.</summary>
        public static ReplayStore For(string settingsPath)
        {
            string profile = Path.GetFileNameWithoutExtension(settingsPath);
            // The account suffix is derived the same way as in PracticeStore.For, so both folders
            // for one profile end with the same suffix.
            string account = profile.StartsWith("client.", StringComparison.Ordinal) ? profile.Substring("client".Length) : "";
            return new ReplayStore(Path.Combine(Path.GetDirectoryName(settingsPath), "replays" + account));
        }

        public string Save(RunRecording run)
        {
            Directory.CreateDirectory(_dir);
            // Local time and InvariantCulture, so the name sorts and reads the same on every machine.
            string stamp = run.RecordedUtc.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + "-seed" + run.Seed.ToString(CultureInfo.InvariantCulture);
            string path = Path.Combine(_dir, stamp + ".wkrun");
            // A name clash gets a suffix of "-2", then "-3", and so on, so an existing replay is
            // never overwritten.
            for (int i = 2; File.Exists(path); i++)
                path = Path.Combine(_dir, stamp + "-" + i + ".wkrun");
            string partial = path + ".tmp";
            File.WriteAllBytes(partial, run.ToBytes());
            // The loop above leaves path unused, so this delete only matters if a file with that
            // name appears in the meantime.
            if (File.Exists(path)) File.Delete(path);
            File.Move(partial, path);
            return path;
        }

        /// <summary>Every replay on disk, newest first. An unreadable file is skipped, not fatal.</summary>
        public List<SavedReplay> List()
        {
            var found = new List<SavedReplay>();
            if (!Directory.Exists(_dir)) return found;
            // The .tmp files do not match this pattern and so are skipped.
            foreach (string file in Directory.GetFiles(_dir, "*.wkrun"))
            {
                try { found.Add(new SavedReplay { Path = file, Run = RunRecording.FromBytes(File.ReadAllBytes(file)) }); }
                catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException || exc is ProtocolException) { }
            }
            // This sorts by the recorded time inside each file, not by the file name or the write
            // time.
            return found.OrderByDescending(r => r.Run.RecordedUtc).ToList();
        }

        /// <summary>Only removes files inside this folder, so a stray path can never reach something else.</summary>
        public void Delete(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            // The comparison uses full paths and ignores case, so a relative path or a different
            // casing of this folder still matches. A path elsewhere is ignored without an error.
            if (!string.Equals(directory, Path.GetFullPath(_dir), StringComparison.OrdinalIgnoreCase)) return;
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
