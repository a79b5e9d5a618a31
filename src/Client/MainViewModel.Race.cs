/*
 * Turns incoming match messages (account link, artifact bans, opponent splits and resets, pauses,
 * rosters, chat) into the window's display state, and backs the voice, chat, queue and lobby
 * controls. Each message handler first checks that the message belongs to the current match where
 * it carries an id, updates fields such as _paused, _serverLost, _roster and _oppSplits, sets the
 * status texts, and usually forwards the message to the game mod with ToMod. The split table keeps
 * one row per level key and merges your times and an opponent's times into the same row. Pause,
 * resume and ready prompts depend on _started, _matchActive and _practice. Voice and chat settings
 * write through to _settings, save right away, and then push the change to the voice engine or
 * server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WKRace.Protocol;

namespace WKRace.Client
{
    /// <summary>The state behind the match-window UI. Properties raise PropertyChanged so the
    /// window updates automatically.</summary>
    internal sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Set to true once a resume arrives. SendPauseState, OnServerLost, UpdateReadyState and
        /// the standings places all check it, so nothing here pauses the match or shows places
        /// before it has begun.
        /// </summary>
        private bool _started;

        /// <summary>
        /// A differing player id means the server has handed back another account. The settings are
        /// backed up before anything is overwritten, and the name and rating fields are replaced
        /// only in that case.
        /// </summary>
        private void OnSteamLinkResult(SteamLinkResult result)
        {
            Log(result.Message);
            if (!result.Ok)
            {
                SteamStatus = "Not linked: see the last event";
                return;
            }

            // Worked example: saved id 7 and result id 12 give swap = true, so this method backs
            // up the settings, then overwrites the name, rating, wins and losses.
            bool swap = result.PlayerId != _settings.PlayerId;
            if (swap)
            {
                _settings.Backup("before-steam");
            }

            _settings.PlayerId = result.PlayerId;
            // The token is replaced only when it has exactly TokenLength bytes, so an empty or
            // short token keeps the one already stored.
            if (result.Token.Length == ProtocolConstants.TokenLength)
            {
                _settings.Token = Convert.ToBase64String(result.Token);
            }

            if (swap)
            {
                _settings.Name = result.Name;
                PlayerName = result.Name;
                // These fields are set directly and not through properties, so the two Raise calls
                // below are what refresh the rating and record texts.
                _rating = result.Rating;
                _wins = result.Wins;
                _losses = result.Losses;
                Raise("RatingText");
                Raise("RecordText");
            }

            _settings.Save();
            SteamLinked = true;
            // When the account is unchanged the status is cleared, not set to a message.
            SteamStatus = swap ? "Player restored" : "";
            if (_steamRequired)
            {
                QueueText = "";
            }
        }

        /// <summary>
        /// Ban updates for any other match, or arriving when no match is open, are ignored.
        /// </summary>
        private void OnBanState(BanState state)
        {
            if (_match == null || state.MatchId != _match.MatchId)
            {
                return;
            }

            _banState = state;
            ToMod(state);
            if (state.Done)
            {
                BansText = "Artifact bans: " + BansSummary(state, "none");
                // This text is replaced only while it still shows a ban message, so a later state
                // such as a pause or "In progress" is left alone.
                if (MatchState.StartsWith("Artifact bans", StringComparison.Ordinal))
                {
                    MatchState = "Waiting for your game";
                }

                Log(BansText + ".");
                return;
            }

            // An empty pool means the pool has not been dealt yet, so there is no turn to show.
            if (state.Pool.Count == 0)
            {
                BansText = "Artifact bans: waiting for both games";
                return;
            }

            string whose = state.YourTurn ? "your turn (ban in the game)" : "waiting for " + state.TurnName;
            BansText = "Artifact bans: " + whose + (state.Banned.Count > 0
                ? "  -  banned " + BansSummary(state, "") : "");
            MatchState = state.YourTurn ? "Artifact bans: your turn (in the game)" : "Artifact bans: waiting for " + state.TurnName;
        }

        /// <summary>
        /// Returns `none` for a null state or an empty ban list. Otherwise it gives "label (by),
        /// label (by)", reading BannedBy at the same index as Banned.
        /// </summary>
        private static string BansSummary(BanState state, string none)
        {
            if (state == null || state.Banned.Count == 0)
            {
                return none;
            }

            List<string> parts = new List<string>();
            for (int i = 0; i < state.Banned.Count; i++)
            {
                parts.Add(RaceFormat.ItemLabel(state.Banned[i]) + " (" + state.BannedBy[i] + ")");
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Packs the racer into the high 32 bits and the index into the low 32. The uint cast keeps
        /// a negative index from sign-extending into the racer bits. Example: racer 2, index 5
        /// gives 0x0000000200000005.
        /// </summary>
        private static long SplitKey(byte racer, int index)
        {
            return ((long)racer << 32) | (uint)index;
        }

        /// <summary>Drops a racer's splits from attempts before the given one.</summary>
        private void DropSplitsOf(byte racer, int belowAttempt)
        {
            // The keys are copied with ToList before any removal, because removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            foreach (long key in _oppSplits.Where(p => p.Value.Racer == racer && p.Value.Attempt < belowAttempt)
                .Select(p => p.Key).ToList())
            {
                _oppSplits.Remove(key);
            }
        }

        private void OnOpponentSplit(OpponentSplit split)
        {
            // Any split from an earlier attempt of this racer is dropped before the new one is
            // stored, so _oppSplits only ever holds splits from the racer's newest attempt.
            DropSplitsOf(split.Racer, split.Attempt);
            _oppSplits[SplitKey(split.Racer, split.Index)] = split;
            // In a party match the split table is not used for opponents; their splits go into the
            // standings instead.
            if (!IsPartyMatch)
            {
                SetOpponentSplit(split);
            }

            ToMod(split);
        }

        private void OnOpponentAttempt(OpponentAttempt attempt)
        {
            // The +1 also drops splits of the reported attempt itself. Example: Attempt 3 removes
            // splits from attempts 0 to 3.
            DropSplitsOf(attempt.Racer, attempt.Attempt + 1);
            if (!IsPartyMatch)
            {
                ClearOpponentTimes();
            }

            ToMod(attempt);
            Log(RacerName(attempt.Racer) + " reset.");
        }

        private void OnOpponentFinished(OpponentFinished finished)
        {
            _oppFinished[finished.Racer] = finished;
            // Practice is checked first, so in practice the finish text speaks of your own best
            // and not of an opponent.
            if (_practice != null)
            {
                MatchState = "Your best finished in " + RaceFormat.Time(finished.RaceTimeMs, 2);
            }
            else if (IsPartyMatch)
            {
                MatchState = RacerName(finished.Racer) + " finished in " + RaceFormat.Time(finished.RaceTimeMs, 2);
            }
            else
            {
                MatchState = "Opponent finished in " + RaceFormat.Time(finished.RaceTimeMs, 2);
            }
            ToMod(finished);
        }

        /// <summary>
        /// Lookup order is the roster name first, then "Player N" with N one-based (racer 0 becomes
        /// "Player 1") for a party match or when there is no match, and otherwise the solo
        /// opponent's name.
        /// </summary>
        private string RacerName(byte racer)
        {
            RosterEntry entry = _roster == null ? null : _roster.Find(racer);
            if (entry != null)
            {
                return entry.Name;
            }

            if (_match == null || _match.Party)
            {
                return "Player " + (racer + 1);
            }

            return _match.OpponentName;
        }

        private void OnMatchPaused(MatchPaused paused)
        {
            if (_match == null || paused.MatchId != _match.MatchId)
            {
                return;
            }

            // Only the first pause message is logged. Later pause messages during the same pause
            // only refresh the state and the countdown sent to the mod.
            bool wasClear = _paused == null;
            _paused = paused;
            // A pause message proves the server is reachable again, so the lost-connection state
            // is cleared.
            _serverLost = false;
            MatchState = "Paused - " + PauseReason(paused);
            if (wasClear)
            {
                Log("Match paused: " + PauseReason(paused) + ".");
            }
            SendPauseState();
        }

        private void OnMatchResumed(MatchResumed resumed)
        {
            if (_match == null || resumed.MatchId != _match.MatchId)
            {
                return;
            }

            // "Match resumes." is logged only if something was actually paused or lost, so a
            // resume that only starts the match writes no log line.
            if (_paused != null || _serverLost)
            {
                Log("Match resumes.");
            }
            _paused = null;
            _serverLost = false;
            // Both times are on the server clock. SendPauseState turns them into countdowns
            // against ServerNow.
            _goServerMs = resumed.GoServerTimeMs;
            _resumeServerMs = resumed.ResumeServerTimeMs;
            _started = true;
            MatchState = "In progress";
            SendPauseState();
        }

        /// <summary>The link to the server dropped mid-match. A ranked solo run ends as aborted;
        /// any other started match pauses while the client reconnects.</summary>
        private void OnServerLost()
        {
            // In a ranked solo run a lost link ends the run at once. The client builds its own
            // Aborted result with the rating unchanged (old = new), and no times (-1).
            if (_rankedSolo && _matchActive && _match != null)
            {
                Log("The connection to the match server was lost, so this ranked solo run has ended.");
                OnMatchResult(new MatchResult
                {
                    MatchId = _match.MatchId,
                    Outcome = MatchOutcome.Aborted,
                    YourTimeMs = -1,
                    OpponentTimeMs = -1,
                    OldRating = _rating,
                    NewRating = _rating,
                    Reason = "The connection to the match server was lost.",
                    End = MatchEnd.Other
                });
                return;
            }

            // Nothing else pauses before the start, during practice, or twice. The guard on
            // _serverLost keeps _serverLostAt at the first loss, so the grace countdown is not
            // restarted.
            if (!_matchActive || !_started || _serverLost || _practice != null)
            {
                return;
            }

            _serverLost = true;
            _serverLostAt = DateTime.UtcNow;
            MatchState = "Paused - reconnecting to the server";
            SendPauseState();
        }

        /// <summary>
        /// Prefers "you are disconnected" when the away name is your own welcome name. An empty
        /// name gives a generic text.
        /// </summary>
        private string PauseReason(MatchPaused paused)
        {
            if (string.IsNullOrEmpty(paused.AwayName))
            {
                return "a player is disconnected";
            }

            if (paused.AwayName == _welcomeName)
            {
                return "you are disconnected";
            }

            return paused.AwayName + " disconnected";
        }

        /// <summary>Tell the game mod that the match is paused or that it has resumed.</summary>
        private void SendPauseState()
        {
            // The order matters: a lost server link wins over a server pause, and a server pause
            // wins over a resume.
            if (_match == null || !_matchActive || !_started)
            {
                return;
            }

            if (_serverLost)
            {
                // Worked example: GraceSeconds 60 and 15.7 s since the loss give 60 - 15 = 45. The
                // result is floored at 0 once the grace time has run out.
                int seconds = _match.GraceSeconds - (int)(DateTime.UtcNow - _serverLostAt).TotalSeconds;
                ToMod(new RacePaused
                {
                    MatchId = _match.MatchId,
                    Reason = "Lost connection to the match server. Reconnecting...",
                    SecondsLeft = Math.Max(0, seconds),
                    RaceTimeMs = -1
                });
            }
            else if (_paused != null)
            {
                ToMod(new RacePaused
                {
                    MatchId = _match.MatchId,
                    Reason = PauseReason(_paused),
                    SecondsLeft = _paused.SecondsLeft,
                    RaceTimeMs = _paused.RaceTimeMs
                });
            }
            else
            {
                // MsUntilGo can be negative once the start time has passed. MsUntilResume is
                // floored at 0.
                long now = ServerNow();
                ToMod(new RaceResumed
                {
                    MatchId = _match.MatchId,
                    MsUntilGo = Clamp(_goServerMs - now),
                    MsUntilResume = Clamp(Math.Max(0, _resumeServerMs - now))
                });
            }
        }

        /// <summary>
        /// Limits a millisecond span to about ±1.07 billion (half the int range), so the long
        /// difference fits in an int. Example: 5,000,000,000 becomes 1,073,741,823.
        /// </summary>
        private static int Clamp(long ms)
        {
            return (int)Math.Max(int.MinValue / 2, Math.Min(int.MaxValue / 2, ms));
        }


        /// <summary>
        /// Returns the existing row with this key and ignores timeMs in that case. A new row is
        /// inserted after every row whose FirstMs is not greater than timeMs. Example: FirstMs 10,
        /// 20, 30 and timeMs 25 insert it at position 2, between 20 and 30.
        /// </summary>
        private SplitRow RowFor(string key, string level, int timeMs)
        {
            foreach (SplitRow row in Splits)
            {
                if (row.Key == key)
                {
                    return row;
                }
            }

            SplitRow added = new SplitRow { Key = key, Level = RaceFormat.LevelLabel(level) };
            int at = Splits.Count;
            while (at > 0 && Splits[at - 1].FirstMs > timeMs)
            {
                at--;
            }

            Splits.Insert(at, added);
            // Inserting in the middle shifts every later row, so all display numbers are
            // rewritten.
            Renumber();
            return added;
        }

        private void Renumber()
        {
            for (int i = 0; i < Splits.Count; i++)
            {
                Splits[i].Index = i + 1;
            }
        }

        /// <summary>
        /// Builds keys for all stored levels, in ascending index order, and returns the one at the
        /// position of `index` among the sorted keys. Returns null if the index is not stored. Both
        /// callers store it just before calling.
        /// </summary>
        private static string KeyAt(SortedDictionary<int, string> levels, int index)
        {
            List<string> keys = SplitKeys.Build(levels.Values);
            int at = 0;
            foreach (int existing in levels.Keys)
            {
                if (existing == index)
                {
                    return keys[at];
                }

                at++;
            }

            return null;
        }

        private void SetMySplit(SplitReached split)
        {
            // Null levels are stored as "" so the key list stays aligned with the indices.
            _myLevels[split.Index] = split.Level ?? "";
            SplitRow row = RowFor(KeyAt(_myLevels, split.Index), split.Level, split.RaceTimeMs);
            row.YouMs = split.RaceTimeMs;
            row.Refresh();
        }

        private void SetOpponentSplit(OpponentSplit split)
        {
            _oppLevels[split.Index] = split.Level ?? "";
            SplitRow row = RowFor(KeyAt(_oppLevels, split.Index), split.Level, split.RaceTimeMs);
            row.OppMs = split.RaceTimeMs;
            row.Refresh();
        }

        /// <summary>
        /// Runs backwards so RemoveAt does not skip the next row. Rows that still hold an opponent
        /// time are kept and refreshed; rows left with no time at all are removed.
        /// </summary>
        private void ClearMyTimes()
        {
            _myLevels.Clear();
            for (int i = Splits.Count - 1; i >= 0; i--)
            {
                Splits[i].YouMs = -1;
                if (Splits[i].OppMs < 0)
                {
                    Splits.RemoveAt(i);
                }
                else
                {
                    Splits[i].Refresh();
                }
            }

            Renumber();
        }

        /// <summary>
        /// The opponent half of ClearMyTimes: rows without your own time go, and the rest lose only
        /// the opponent time.
        /// </summary>
        private void ClearOpponentTimes()
        {
            _oppLevels.Clear();
            for (int i = Splits.Count - 1; i >= 0; i--)
            {
                Splits[i].OppMs = -1;
                if (Splits[i].YouMs < 0)
                {
                    Splits.RemoveAt(i);
                }
                else
                {
                    Splits[i].Refresh();
                }
            }

            Renumber();
        }

        public System.Windows.Input.ICommand VoiceCommand { get; private set; }

        public event Action OpenVoice;

        public bool VoiceEnabled
        {
            get { return _settings.VoiceEnabled; }
            // A repeated value returns early, so no save happens and the server gets no message.
            // The server is told only while a connection object exists.
            set
            {
                if (_settings.VoiceEnabled == value)
                {
                    return;
                }

                _settings.VoiceEnabled = value;
                _settings.Save();
                _voice.Enabled = value;
                if (_server != null)
                {
                    _server.Send(new VoiceState { Enabled = value });
                }

                RaiseVoice();
            }
        }

        /// <summary>The microphone list, with "Default microphone" first. If a saved choice is
        /// no longer plugged in it is kept in the list: so nothing is switched without the
        /// player's say-so, and the combo shows what they chose.</summary>
        public List<string> VoiceDevices
        {
            get
            {
                List<string> devices = new List<string> { DefaultMicrophone };
                devices.AddRange(VoiceEngine.Devices());
                if (!string.IsNullOrEmpty(_settings.VoiceDevice) && !devices.Contains(_settings.VoiceDevice))
                {
                    devices.Add(_settings.VoiceDevice);
                }

                return devices;
            }
        }

        public string VoiceDevice
        {
            get
            {
                return string.IsNullOrEmpty(_settings.VoiceDevice) ? DefaultMicrophone : _settings.VoiceDevice;
            }

            set
            {
                // The default entry is stored as "", and null is stored as "" too, so both mean
                // the system default.
                string device = value == DefaultMicrophone ? "" : (value ?? "");
                if (_settings.VoiceDevice == device)
                {
                    return;
                }

                _settings.VoiceDevice = device;
                _settings.Save();
                _voice.Device = device;
                Raise("VoiceDevice");
            }
        }

        public double VoiceMicVolume
        {
            get { return _settings.VoiceMicVolume; }
            set
            {
                // Clamped to 0-200 and rounded before saving, so the engine gets a factor from 0
                // to 2. Example: 150.6 becomes 151, which is 1.51f.
                int percent = (int)Math.Round(Math.Max(0, Math.Min(200, value)));
                if (_settings.VoiceMicVolume == percent)
                {
                    return;
                }

                _settings.VoiceMicVolume = percent;
                _settings.Save();
                _voice.MicVolume = percent / 100f;
                Raise("VoiceMicVolume");
                Raise("VoiceMicVolumeText");
            }
        }

        public double VoiceOutVolume
        {
            get { return _settings.VoiceOutVolume; }
            set
            {
                // Same 0-200 clamp and rounding as the mic volume, applied to playback.
                int percent = (int)Math.Round(Math.Max(0, Math.Min(200, value)));
                if (_settings.VoiceOutVolume == percent)
                {
                    return;
                }

                _settings.VoiceOutVolume = percent;
                _settings.Save();
                _voice.OutputVolume = percent / 100f;
                Raise("VoiceOutVolume");
                Raise("VoiceOutVolumeText");
            }
        }

        public string VoiceMicVolumeText { get { return _settings.VoiceMicVolume + "%"; } }

        public string VoiceOutVolumeText { get { return _settings.VoiceOutVolume + "%"; } }

        public bool VoicePushToTalk
        {
            get { return _settings.VoicePushToTalk; }
            // A false here never flips the switch. Only a true on this property, or a true on
            // VoiceOpenMic, changes the mode.
            set { SetPushToTalk(value || _settings.VoicePushToTalk); }
        }

        public bool VoiceOpenMic
        {
            get { return !_settings.VoicePushToTalk; }
            // Mirror of VoicePushToTalk: a true turns push-to-talk off, and a false leaves the
            // mode as it is.
            set { SetPushToTalk(!value && _settings.VoicePushToTalk); }
        }

        private void SetPushToTalk(bool on)
        {
            if (_settings.VoicePushToTalk != on)
            {
                _settings.VoicePushToTalk = on;
                _settings.Save();
                _voice.PushToTalk = on;
            }

            // The properties are the two halves of one switch: both need updating afterwards,
            // and the window reads the other's change too.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke((Action)RaiseVoice);
        }

        /// <summary>A mouse button works just as well as a key for push-to-talk.</summary>
        public void SetVoiceKey(int vk)
        {
            // Zero and negative codes are ignored, so the saved key stays as it was.
            if (vk <= 0)
            {
                return;
            }

            _settings.VoiceKey = vk;
            _settings.Save();
            _voice.PushToTalkKey = vk;
            RaiseVoice();
        }

        public string VoiceKeyText
        {
            get { return KeyName(_settings.VoiceKey); }
        }

        /// <summary>
        /// 0x04, 0x05 and 0x06 are the Windows virtual-key codes for the middle, first extra and
        /// second extra mouse buttons. Any other code is shown as its number.
        /// </summary>
        public static string KeyName(int vk)
        {
            switch (vk)
            {
                case 0x04: return "MIDDLE MOUSE";
                case 0x05: return "MOUSE 4";
                case 0x06: return "MOUSE 5";
                default: return "KEY " + vk;
            }
        }

        public string VoiceStatusText
        {
            get
            {
                // Checked in this order: off, then not connected, then the talk mode.
                if (!_settings.VoiceEnabled)
                {
                    return "OFF";
                }

                if (!_voiceAvailable)
                {
                    return "NOT CONNECTED";
                }

                if (!_settings.VoicePushToTalk)
                {
                    return "OPEN MIC";
                }

                return "PUSH TO TALK (" + VoiceKeyText + ")";
            }
        }

        public string VoiceHelpText
        {
            get
            {
                return "Your voice goes to the players in your lobby, and in a match to the players within " +
                       _voice.RangeMeters + " m of you: they hear it from where you are. Nothing is recorded. " +
                       "Headphones keep others from hearing themselves.";
            }
        }

        /// <summary>The mic-test meter width.</summary>
        public double VoiceMeterWidth
        {
            // MicLevel is clamped to 0..1 and scaled to 512 units. Example: 0.25 gives 128.
            get { return 512 * Math.Max(0, Math.Min(1, _voice.MicLevel)); }
        }

        public System.Windows.Media.Brush VoiceMeterBrush
        {
            get { return _voice.Transmitting ? Theme.Good : Theme.Muted; }
        }

        public bool VoiceTalking
        {
            get { return _voice.Transmitting; }
        }

        /// <summary>
        /// Raises every voice property whose text depends on the enabled flag, the mode or the key.
        /// The meter properties are refreshed on the timer instead.
        /// </summary>
        private void RaiseVoice()
        {
            Raise("VoiceEnabled");
            Raise("VoicePushToTalk");
            Raise("VoiceOpenMic");
            Raise("VoiceKeyText");
            Raise("VoiceStatusText");
            Raise("VoiceHelpText");
        }

        /// <summary>Local voice mutes, saved in the settings. Nothing is sent to the server.</summary>
        private bool IsVoiceMuted(string name)
        {
            return _settings.VoiceMuted.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        private void ToggleVoiceMute(string name)
        {
            // Every spelling of the name, in any case, is removed first, so toggling never leaves
            // duplicates behind. The name is added back only if it was not muted before.
            bool muted = IsVoiceMuted(name);
            _settings.VoiceMuted.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (!muted)
            {
                _settings.VoiceMuted.Add(name);
            }

            _settings.Save();
            _voice.SetMuted(_settings.VoiceMuted);
            foreach (LobbyMemberRow row in LobbyMembers)
            {
                if (string.Equals(row.PlainName, name, StringComparison.OrdinalIgnoreCase))
                {
                    row.Muted = !muted;
                }
            }

            Log((muted ? "Unmuted " : "Muted ") + name + "'s voice.");
        }

        /// <summary>Run on the client's timer: refresh the meter and, when the answer changes,
        /// tell the game who is talking and whether our own voice is on.</summary>
        private void UpdateVoice(DateTime now)
        {
            Raise("VoiceMeterWidth");
            Raise("VoiceMeterBrush");
            Raise("VoiceTalking");

            // Speaking ids with no known peer are skipped. Peers without a racer count toward the
            // lobby names but are not sent to the game.
            List<ushort> speaking = _voice.Speaking();
            HashSet<string> speakingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<byte> racers = new List<byte>();
            foreach (ushort id in speaking)
            {
                VoicePeer peer = _voice.Peer(id);
                if (peer == null)
                {
                    continue;
                }

                speakingNames.Add(peer.Name);
                if (peer.Racer != VoicePeer.NoRacer)
                {
                    racers.Add(peer.Racer);
                }
            }

            foreach (LobbyMemberRow row in LobbyMembers)
            {
                // Your own row is lit from local transmission, because your own voice is not in
                // the speaking list.
                row.Speaking = speakingNames.Contains(row.PlainName ?? "") ||
                    (row.PlainName == _welcomeName && _voice.Transmitting);
            }

            // Sorting makes the state string independent of the order ids arrive in. Example:
            // "on;me;1,3".
            racers.Sort();
            bool connected = _settings.VoiceEnabled && _voice.Connected;
            string state = (connected ? "on;" : "off;") + (_voice.Transmitting ? "me;" : ";") + string.Join(",", racers);
            // The mod is sent an update when the state changes, and at least once a second even if
            // nothing changed.
            if (state != _lastActivity || now >= _nextActivity)
            {
                _lastActivity = state;
                _nextActivity = now.AddSeconds(1);
                ToMod(new VoiceActivity { On = connected, Me = _voice.Transmitting, Racers = racers });
            }
        }

        private void OnRoster(MatchRoster roster)
        {
            if (_match == null || roster.MatchId != _match.MatchId)
            {
                return;
            }

            _roster = roster;
            // A negative ReadySecondsLeft means there is no ready countdown. The deadline is
            // turned into a local clock time so UpdateReadyState can count down between rosters.
            if (roster.ReadySecondsLeft >= 0)
            {
                _readyDeadline = DateTime.UtcNow.AddSeconds(roster.ReadySecondsLeft);
            }

            ToMod(roster);
            UpdateReadyState();
            if (IsPartyMatch)
            {
                UpdateStandings();
            }
        }

        private void PressReady()
        {
            // Pressing is refused unless the READY button would show; a press then only sends
            // PlayerReady and logs it.
            if (_match == null || _server == null || !ShowReady)
            {
                return;
            }

            _server.Send(new PlayerReady { MatchId = _match.MatchId });
            Log("Ready.");
        }

        private void UpdateReadyState()
        {
            // ShowReady is raised even when the method returns early, so the button follows every
            // roster and state change.
            Raise("ShowReady");
            if (_match == null || !_matchActive || _started || _practice != null || _roster == null)
            {
                return;
            }

            // The artifact bans come first.
            if (_banState != null && !_banState.Done)
            {
                return;
            }

            RosterEntry me = _roster.Find(_roster.YourRacer);
            if (me == null)
            {
                return;
            }

            // Racers who left are not counted in the total. Example: 3 ready out of 5 with 1 left
            // shows "3 of 4".
            int ready = _roster.Racers.Count(r => r.Status == RacerStatus.Ready);
            int total = _roster.Racers.Count(r => r.Status != RacerStatus.Left);
            // Rounded up so the count reaches 0 only at the deadline. Example: 4.2 s left shows "5
            // s".
            int seconds = (int)Math.Ceiling((_readyDeadline - DateTime.UtcNow).TotalSeconds);
            string counter = _roster.ReadySecondsLeft >= 0 ? "  " + Math.Max(0, seconds) + " s" : "";
            switch (me.Status)
            {
                case RacerStatus.Loading:
                    MatchState = "Start your run in the game (F9 on the menu) to load the match world";
                    break;
                case RacerStatus.Loaded:
                    MatchState = _roster.ReadySecondsLeft >= 0
                        ? "Ready check: press F9 in the game or READY here" + counter
                        : "Loaded. Press F9 or READY when you are ready";
                    break;
                case RacerStatus.Ready:
                    MatchState = "Ready (" + ready + " of " + total + ")" +
                        (_roster.ReadySecondsLeft >= 0 ? counter : ", waiting for the others to load");
                    break;
                // Any other status leaves the match text unchanged.
                default:
                    break;
            }
        }

        private void UpdateStandings()
        {
            if (_roster == null || _match == null)
            {
                return;
            }

            // The game time is floored at 0 before ranking.
            int now = Math.Max(0, _gameMs);
            List<RacerProgress> racers = new List<RacerProgress>();
            foreach (RosterEntry e in _roster.Racers)
            {
                RacerProgress p = new RacerProgress { Racer = e.Racer, Name = e.Name };
                if (e.Racer == _roster.YourRacer)
                {
                    foreach (SplitReached s in _mySplits.Values)
                    {
                        p.AddSplit(s.Level, s.Region, s.RaceTimeMs);
                    }
                }
                else
                {
                    // Opponent splits are ordered by index, because _oppSplits is keyed by the
                    // packed racer/index value.
                    foreach (OpponentSplit s in _oppSplits.Values
                                 .Where(x => x.Racer == e.Racer).OrderBy(x => x.Index))
                    {
                        p.AddSplit(s.Level, s.Region, s.RaceTimeMs);
                    }
                }

                p.Finished = e.Status == RacerStatus.Finished;
                p.FinishMs = e.Status == RacerStatus.Finished ? e.TimeMs : -1;
                p.Out = e.Status == RacerStatus.Out || e.Status == RacerStatus.Left;
                // OutMs is set from TimeMs for every racer, not only those who are out.
                p.OutMs = e.TimeMs;
                racers.Add(p);
            }

            List<RacerProgress> ranked = Standings.Rank(racers, now);
            StandingsRows.Clear();
            for (int i = 0; i < ranked.Count; i++)
            {
                RacerProgress p = ranked[i];
                RosterEntry entry = _roster.Find(p.Racer);
                string detail;
                if (p.Finished)
                {
                    detail = RaceFormat.Time(p.FinishMs, 1);
                }
                else if (entry.Status == RacerStatus.Out)
                {
                    detail = "died  " + p.Levels + " lv";
                }
                else if (entry.Status == RacerStatus.Left)
                {
                    detail = "left  " + p.Levels + " lv";
                }
                else if (!_started)
                {
                    detail = entry.Status.ToString().ToLowerInvariant();
                }
                else if (p.OnShortcut)
                {
                    detail = "shortcut  " + p.Levels + " lv";
                }
                else
                {
                    detail = p.Levels + " lv";
                }

                bool mine = p.Racer == _roster.YourRacer;
                StandingsRows.Add(new StandingRow
                {
                    Place = !_started ? "" : (p.OnShortcut ? "?" : Standings.Ordinal(i + 1)),
                    Name = p.Name + (mine ? " (you)" : ""),
                    Detail = detail,
                    Brush = mine ? Theme.Good : (p.Out ? Theme.Muted : Theme.Accent)
                });
            }
        }

        /// <summary>
        /// Uses the places sent by the server and does not re-rank. An Out racer shows the server's
        /// note if one is given, otherwise "died".
        /// </summary>
        private void ShowFinalStandings(MatchResult result)
        {
            StandingsRows.Clear();
            foreach (Standing s in result.Standings)
            {
                bool mine = _roster != null && s.Racer == _roster.YourRacer;
                string detail;
                switch (s.Status)
                {
                    case RacerStatus.Finished: detail = RaceFormat.Time(s.TimeMs, 1); break;
                    case RacerStatus.Out: detail = (string.IsNullOrEmpty(s.Note) ? "died" : s.Note) + "  " + s.Levels + " lv"; break;
                    case RacerStatus.Left: detail = "left  " + s.Levels + " lv"; break;
                    default: detail = "dnf  " + s.Levels + " lv"; break;
                }

                StandingsRows.Add(new StandingRow
                {
                    Place = Standings.Ordinal(s.Place),
                    Name = s.Name + (mine ? " (you)" : ""),
                    Detail = detail,
                    Brush = mine ? Theme.Good : Theme.Accent
                });
            }
        }

        private void SendChatFromBox()
        {
            // The draft is cleared before sending, so the box empties even when SendChat refuses
            // the text.
            string text = _chatDraft;
            ChatDraft = "";
            SendChat(text);
        }

        private void SendChat(string text)
        {
            // Null and whitespace-only text is dropped without any message.
            text = (text ?? "").Trim();
            if (text.Length == 0)
            {
                return;
            }

            // Mute commands stay local: only the player needs to know who to hide.
            if (text.StartsWith("/mute ", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("/unmute ", StringComparison.OrdinalIgnoreCase))
            {
                bool mute = text.StartsWith("/mute ", StringComparison.OrdinalIgnoreCase);
                // 6 and 8 are the lengths of "/mute " and "/unmute ". Example: "/mute Bob" gives
                // "Bob".
                string name = text.Substring(mute ? 6 : 8).Trim();
                // The name is removed first on both commands, so muting twice keeps one entry and
                // unmuting clears every case variant.
                _settings.Muted.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (mute && name.Length > 0)
                {
                    _settings.Muted.Add(name);
                }

                _settings.Save();
                LocalChat(name.Length == 0 ? "Usage: /mute name, /unmute name" : (mute ? "Muted " : "Unmuted ") + name + ".");
                return;
            }

            // Any other slash command only prints the help, so text starting with "/" never
            // reaches the server.
            if (text.StartsWith("/", StringComparison.Ordinal))
            {
                LocalChat("Commands: /mute name, /unmute name");
                return;
            }

            if (_server == null || _link != LinkState.Connected)
            {
                LocalChat("Not connected to the match server.");
                return;
            }

            // Overlong text is cut to MaxChatLength characters without a warning.
            if (text.Length > ProtocolConstants.MaxChatLength)
            {
                text = text.Substring(0, ProtocolConstants.MaxChatLength);
            }

            // The match room is refreshed before the selected room is looked up, so that the
            // lookup sees the current room list.
            UpdateMatchRoom();
            ChatRoomModel room = Room(_selectedRoom);
            if (room == null || !room.Joined)
            {
                Log("No chat room is open: add one with the + next to the chat tabs.");
                return;
            }

            _server.Send(new ChatSend { Text = text, Room = _selectedRoom });
        }

        private void LocalChat(string text)
        {
            OnChat(new ChatMessage { System = true, Text = text });
        }

        private void OnChat(ChatMessage chat)
        {
            // Muted senders are hidden only for player lines. System and local lines always show.
            if (!chat.System && _settings.Muted.Any(n => string.Equals(n, chat.From, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            OnRoomChat(chat);
            ChatLines.Add(new ChatLine
            {
                Text = chat.System ? "* " + chat.Text : chat.From + ": " + chat.Text,
                Brush = chat.System ? Theme.Warn : (chat.From == _welcomeName ? Theme.Good : Theme.Accent)
            });
            // Only the newest 60 lines are kept. Example: adding a 61st line removes the oldest.
            while (ChatLines.Count > 60)
            {
                ChatLines.RemoveAt(0);
            }

            ChatHasLines = true;
            ToMod(chat);
        }

        private void ToggleSearch()
        {
            // The button is ignored during a match or without a connected server. Otherwise it
            // toggles between joining and leaving the ranked queue.
            if (_server == null || _link != LinkState.Connected || _phase == ClientPhase.InMatch)
            {
                return;
            }

            if (_phase == ClientPhase.Searching)
            {
                _server.Send(new QueueLeave());
                _phase = ClientPhase.Idle;
                QueueText = "";
            }
            else
            {
                // Nothing is sent if the mod check fails, so the phase stays Idle.
                if (!RankedModsAllowed("Ranked matches"))
                {
                    return;
                }

                HasResult = false;
                _searchStarted = DateTime.UtcNow;
                _phase = ClientPhase.Searching;

                // Searching takes you out of any lobby you were in.
                if (_hasLobby)
                {
                    HasLobby = false;
                    LobbyText = "You left the lobby to search for a ranked match.";
                }

                _server.Send(new QueueJoin { GameBuild = MyBuildTag() });
            }

            // Both branches update the title and status, so the button text always matches _phase.
            UpdateFindTitle();
            PushStatus();
        }

        private void UpdateFindTitle()
        {
            FindTitle = _phase == ClientPhase.Searching ? "SEARCHING" : "1V1";
            Raise("RankedTitle");
        }

        private void CreateLobby()
        {
            if (_server == null || _link != LinkState.Connected || _phase == ClientPhase.InMatch)
            {
                return;
            }

            // Opening a lobby leaves the ranked queue first, so the player is never searching and
            // hosting at once.
            if (_phase == ClientPhase.Searching)
            {
                _server.Send(new QueueLeave());
                _phase = ClientPhase.Idle;
                QueueText = "";
                UpdateFindTitle();
            }

            _server.Send(new LobbyCreate
            {
                GameBuild = MyBuildTag(),
                Mode = LobbyRules.Mode,
                Rules = LobbyRules.Rules,
                AllowUnapproved = _modsMarked && _settings.LobbyUnapproved,
                Segment = LobbySegmentToSend()
            });
            LobbyText = "Opening a lobby...";
        }

        private void StartLobbyRace()
        {
            // The start request is sent only while you are in a lobby.
            if (_server == null || !_hasLobby)
            {
                return;
            }

            _server.Send(new LobbyStart());
        }
    }
}
