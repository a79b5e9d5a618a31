/*
 * Loads a per-profile JSON settings file from the user's application-data folder, fills in missing
 * lists and identity, and writes it back through a temporary file. It also holds an in-process
 * bridge that queues copied messages from the client to the mod and hands copied messages from the
 * mod to subscribers. Instances come from Load, which sets the path that Save and Backup write
 * next to. When the file can't be read or its token is damaged, a timestamped copy is kept and
 * nothing is saved, so the bad file stays on disk. ModBridge.Current points at the bridge most
 * recently started, and only that same bridge's Stop clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using WKRace.Protocol;

namespace WKRace.Client
{
    internal sealed class ClientSettings
    {
        /// <summary>
        /// Set only by Load, so an instance built any other way has no file to save to or back up.
        /// </summary>
        private string _path;

        /// <summary>
        /// Load replaces this with a fresh Guid whenever Token is empty, and makes a new token
        /// whenever this is Guid.Empty, so the two always change together.
        /// </summary>
        public Guid PlayerId { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Base64 of ProtocolConstants.TokenLength random bytes; Load treats a saved value that
        /// doesn't decode to exactly that length as damage.
        /// </summary>
        public string Token { get; set; }
        public string Name { get; set; } = NameGenerator.Next();
        /// <summary>
        /// Throws FormatException if Token isn't valid Base64. Load leaves a decodable token, but a
        /// value set afterwards is not checked.
        /// </summary>
        public byte[] TokenBytes() { return Convert.FromBase64String(Token); }
        public int LobbyMode { get; set; }
        public int[] Keys { get; set; }
        public string GamePath { get; set; }
        public string BepInExRoot { get; set; }
        public int ModPort { get; set; } = ProtocolConstants.DefaultLocalPort;
        public string LastModVersion { get; set; }
        public string NoticeSeen { get; set; }
        public bool Online { get; set; }
        public bool ChatGlobalOff { get; set; }
        public bool ChatPreviewOff { get; set; }
        public int LobbyRules { get; set; } = 15;
        public bool LobbyUnapproved { get; set; }
        public int PracticeRules { get; set; } = 15;
        public bool SoloUnapproved { get; set; }
        public int SegmentRules { get; set; } = 15;
        public byte LobbySegment { get; set; }
        public bool LobbyPublic { get; set; } = true;
        public bool LobbyLetLastFinish { get; set; } = true;
        public bool SteamLobbies { get; set; }
        /// Ghost translucency, in percent.
        public int GhostOpacity { get; set; } = 45;
        /// <summary>
        /// Null when the file loaded or didn't exist. Otherwise it holds "The file is empty.", the
        /// damaged-key message, or the text of the exception the read or parse threw.
        /// </summary>
        [JsonIgnore] public string LoadProblem { get; private set; }
        /// <summary>
        /// Path of the copy made of an unreadable file; null if there was no problem or the copy
        /// failed with an IOException.
        /// </summary>
        [JsonIgnore] public string DamagedCopy { get; private set; }
        [JsonIgnore] public string FilePath { get => _path; }
        /// <summary>
        /// True when no file existed at Load; the defaults are then saved at once.
        /// </summary>
        [JsonIgnore] public bool IsNew { get; private set; }

        public static ClientSettings Load(string profile)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "WKRace");
            Directory.CreateDirectory(folder);
            // An empty or null profile gives client.json; profile "race" gives client.race.json,
            // next to it in the same folder.
            string path = Path.Combine(folder, string.IsNullOrEmpty(profile) ? "client.json" : "client." + profile + ".json");
            ClientSettings loaded = null;
            string problem = null;
            bool isNew = !File.Exists(path);
            if (!isNew)
            {
                try
                {
                    // An empty file yields null rather than an exception, which the check below
                    // reports.
                    loaded = JsonConvert.DeserializeObject<ClientSettings>(File.ReadAllText(path));
                    if (loaded == null)
                    {
                        problem = "The file is empty.";
                    }
                    else if (!string.IsNullOrEmpty(loaded.Token) && !ValidToken(loaded.Token))
                    {
                        problem = "The saved identity key is damaged.";
                    }
                }
                catch (Exception ex)
                {
                    // Malformed JSON and read failures both end up here, and the message becomes
                    // LoadProblem.
                    problem = ex.Message;
                }
            }
            string damagedCopy = null;
            if (problem != null)
            {
                // The suffix is the local time as yyyyMMdd-HHmmss, and the copy overwrites, so two
                // failures within the same second keep only one copy.
                damagedCopy = path + ".damaged-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                try { File.Copy(path, damagedCopy, true); } catch (IOException) { damagedCopy = null; }
                loaded = null; // Never silently overwrite.
            }
            var s = loaded != null ? loaded : new ClientSettings();
            // A file with an explicit null list replaces the initializer with null; these lines
            // put empty lists back.
            if (s.Muted == null) { s.Muted = new List<string>(); }
            if (s.VoiceMuted == null) { s.VoiceMuted = new List<string>(); }
            // A missing token or an empty id gives a whole new identity, so a token is never
            // paired with an empty id.
            if (string.IsNullOrEmpty(s.Token) || s.PlayerId == Guid.Empty)
            {
                s.PlayerId = Guid.NewGuid();
                var t = new byte[ProtocolConstants.TokenLength];
                using (var r = RandomNumberGenerator.Create()) { r.GetBytes(t); }
                s.Token = Convert.ToBase64String(t);
            }
            s._path = path;
            s.LoadProblem = problem;
            s.IsNew = isNew;
            s.DamagedCopy = damagedCopy;
            // Saving is skipped on a problem so the damaged file stays untouched; the fresh
            // defaults held in memory are written only when something calls Save later.
            if (problem == null)
            {
                s.Save();
            }
            return s;
        }

        /// Preserves the original before the caller replaces it.
        public void Backup(string label)
        {
            try
            {
                if (File.Exists(_path))
                {
                    // The copy is named path.label-yyyyMMdd-HHmmss. A missing file means no copy,
                    // and IO or permission errors are swallowed so the caller can go on to replace
                    // the file.
                    File.Copy(_path, _path + "." + label + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        public List<string> Muted { get; set; } = new List<string>();

        public bool VoiceEnabled { get; set; } = true;
        /// Microphone name; empty is the system default.
        public string VoiceDevice { get; set; } = "";
        public int VoiceMicVolume { get; set; } = 100;
        public int VoiceOutVolume { get; set; } = 100;
        public bool VoicePushToTalk { get; set; } = true;
        /// A Keyboard.Key; 86 is V.
        public int VoiceKey { get; set; } = VoiceEngine.DefaultPushToTalkKey;
        public List<string> VoiceMuted { get; set; } = new List<string>();

        /// <summary>
        /// Writes the whole file to path.tmp first and then swaps it in, so an interrupted save
        /// never leaves a half-written settings file. Listed IO errors are swallowed, so a failed
        /// save keeps the previous file.
        /// </summary>
        public void Save()
        {
            string temp = _path + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonConvert.SerializeObject(this, Formatting.Indented));
                // File.Replace needs the destination to exist, so the first save moves the
                // temporary file into place instead.
                if (File.Exists(_path))
                {
                    File.Replace(temp, _path, null);
                }
                else
                {
                    File.Move(temp, _path);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException)
            {
            }
        }

        /// <summary>
        /// False both for text that isn't Base64 and for a value that decodes to the wrong number
        /// of bytes.
        /// </summary>
        private static bool ValidToken(string token)
        {
            try { return Convert.FromBase64String(token).Length == ProtocolConstants.TokenLength; }
            catch (FormatException) { return false; }
        }
    }

    /// In-process bridge to the mod. Messages are copied through MessageCodec, same as the client's server link.
    internal sealed class ModBridge
    {
        /// <summary>
        /// Upper bound on undelivered client-to-mod messages; Send drops anything beyond it rather
        /// than waiting.
        /// </summary>
        private const int MaxQueued = 4096;

        /// The open bridge; null until the client has opened one.
        internal static ModBridge Current;

        public event Action<Message> Received;
        public event Action<bool> ConnectionChanged;
        public bool Connected { get; private set; }

        /// <summary>
        /// Only registers this bridge as Current; Connected stays false until SetConnected(true) is
        /// called.
        /// </summary>
        public void Start(int port)
        {
            Current = this;
        }

        public void Stop()
        {
            // Clears Connected directly, without raising ConnectionChanged or emptying the queue
            // as SetConnected(false) does.
            Connected = false;
            // Leaves Current alone if another bridge has been started since, so stopping an old
            // bridge can't detach the new one.
            if (ReferenceEquals(Current, this))
            {
                Current = null;
            }
        }

        /// Client to mod. Dropped rather than queued while nothing is attached.
        public void Send(Message message)
        {
            // Messages sent while no mod is attached are lost, not held for later.
            if (!Connected || _toMod.Count >= MaxQueued)
            {
                return;
            }
            // Copied at enqueue time, so later changes the sender makes to the object don't reach
            // the mod.
            _toMod.Enqueue(Copy(message));
        }

        /// <summary>
        /// The mod side polls this; the concurrent queue lets the mod's thread take while the
        /// client's thread enqueues.
        /// </summary>
        internal bool TryTake(out Message message)
        {
            return _toMod.TryDequeue(out message);
        }

        internal void FromMod(Message message)
        {
            // The event is read once into a local so an unsubscribe between the check and the call
            // can't make it null; all subscribers share one copy per call.
            var received = Received;
            if (received != null)
            {
                received(Copy(message));
            }
        }

        internal void SetConnected(bool connected)
        {
            // Repeating the current state does nothing, so ConnectionChanged fires only on real
            // changes.
            if (Connected == connected)
            {
                return;
            }
            Connected = connected;
            if (!connected)
            {
                // A reconnected mod must not find yesterday's lobby in its pipe.
                Message dropped;
                // The queue is emptied before ConnectionChanged is raised, so handlers already see
                // an empty pipe.
                while (_toMod.TryDequeue(out dropped))
                {
                }
            }
            var changed = ConnectionChanged;
            if (changed != null)
            {
                changed(connected);
            }
        }

        // MessageCodec, same as the client's own link, so the two ends cannot disagree about a message's shape.
        private static Message Copy(Message message)
        {
            // A round trip through the codec gives an independent object built exactly as the
            // other end of a network link would build it.
            return MessageCodec.Decode(MessageCodec.Encode(message));
        }
        private readonly System.Collections.Concurrent.ConcurrentQueue<Message> _toMod = new System.Collections.Concurrent.ConcurrentQueue<Message>();
    }
}
