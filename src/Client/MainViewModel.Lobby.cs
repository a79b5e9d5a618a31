/*
 * Applies the server's lobby messages to the client's view model: it records the lobby id, code
 * and expiry, rebuilds the member rows and guidance text, and handles joining by code (from the
 * join box, the clipboard or the command line), copying the code and cancelling. A 10 Hz timer
 * drives the run and queue clocks, the lobby countdown, the automatic connect, Steam identity and
 * periodic game checks. Shared fields such as _hasLobby, _lobbyState, _phase, _link and _settings
 * tie these together: handlers update them, then raise property changes and push a ClientStatus so
 * the bound view and the game mod both see the change. The same partial class also exports the
 * session's runs to a text file, keeps the capped event log and manages the online switch, lobby
 * options and segments. It also reassembles the game's mod list from numbered parts, forwards it
 * to the server and reacts to the server's verdict on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using WKRace.Mod;
using WKRace.Protocol;

namespace WKRace.Client
{
    internal sealed partial class MainViewModel : ObservableObject
    {
        private void OnLobbyState(LobbyState state)
        {
            OnJoinedWatchedLobby(state);
            // Must be read before _lobbyId is overwritten below. Example: holding lobby 7, a state
            // for lobby 9 gives true, and so does the first state after having no lobby; any later
            // state for lobby 9 gives false.
            bool justJoined = !_hasLobby || _lobbyId != state.LobbyId;

            _lobbyId = state.LobbyId;
            _lobbyState = state;
            LobbyCode = WKRace.Protocol.LobbyCode.Encode(state.LobbyId);
            // A negative value keeps the previous expiry, so the countdown in UpdateLobbyText
            // keeps its old target.
            if (state.ExpiresInSeconds >= 0)
                _lobbyExpires = DateTime.UtcNow.AddSeconds(state.ExpiresInSeconds);
            HasLobby = true;

            if (justJoined)
            {
                Show(ConsoleCard.Lobby);
                if (!state.YouAreHost)
                {
                    // The first member flagged Host; FirstOrDefault gives null when none is
                    // flagged.
                    string who = state.Members.Where(x => x.Host).Select(x => x.Name).FirstOrDefault();
                    Log("Joined the " + (state.Mode == MatchMode.Party ? "party" : "1v1")
                        + " lobby of " + who + ". "
                        + RulesText.Describe(state.Rules) + ".");
                }
            }

            // Rows are rebuilt from scratch on every state, so the mute flag is re-read from
            // IsVoiceMuted each time rather than kept on the old row.
            LobbyMembers.Clear();
            // The foreach variable is fresh on each pass, so each row's MuteCommand toggles its
            // own member's name. Rows matching _welcomeName are this player: they get the Good
            // brush and no mute. A racing member shows "in a match"; Steam mode hides ratings.
            foreach (LobbyMember m in state.Members)
                LobbyMembers.Add(new LobbyMemberRow
                {
                    Name = m.Name + (m.Host ? "  (host)" : ""),
                    PlainName = m.Name,
                    Detail = m.Racing ? "in a match" : (SteamMode ? "" : m.Rating.ToString(CultureInfo.InvariantCulture)),
                    Brush = m.Name == _welcomeName ? Theme.Good : (m.Host ? Theme.Warn : Theme.Accent),
                    CanMute = m.Name != _welcomeName,
                    Muted = IsVoiceMuted(m.Name),
                    MuteCommand = new RelayCommand(() => ToggleVoiceMute(m.Name)),
                });

            // Properties first, then the text, then the status to the mod, so every consumer sees
            // the new state.
            RaiseLobby();
            UpdateLobbyText();
            PushStatus();

            // Only on the first state of a lobby, so the options correction is sent at most once
            // per lobby.
            if (justJoined)
                SendLobbyOptionsIfNeeded(state);

            OnLobbyStateEdition(state);
        }

        /// <summary>
        /// Notifies the properties computed from _lobbyState, so bindings re-read them after a
        /// state change.
        /// </summary>
        private void RaiseLobby()
        {
            Raise(nameof(LobbyTitle));
            Raise(nameof(LobbyRulesText));
            Raise(nameof(IsLobbyHost));
            Raise(nameof(StartText));
        }

        /// <summary>
        /// Sets only the id, expiry and code. HasLobby stays as it was until the first LobbyState
        /// arrives, and because _lobbyId already matches by then, that state counts as a join only
        /// while _hasLobby is false.
        /// </summary>
        private void OnLobbyCreated(LobbyCreated created)
        {
            _lobbyId = created.LobbyId;
            _lobbyExpires = DateTime.UtcNow.AddSeconds(created.ExpiresInSeconds);
            LobbyCode = WKRace.Protocol.LobbyCode.Encode(created.LobbyId);
            Show(ConsoleCard.Lobby);
            // Steam mode returns before listing and before the log line.
            if (SteamMode)
                return;   // Steam pushes list and ping updates as the server knows them
            ListNewLobby();

            Log(_lobbyBrowser && _settings.LobbyPublic
                ? "Lobby open and listed in the lobby browser. Friends can also join with the code."
                : "Lobby open. Send the code to your friends.");
        }

        /// <summary>
        /// Text is chosen in priority order: a match in progress, then a lobby with fewer than two
        /// members, then the host or guest prompt by mode. It is called from OnLobbyState and on
        /// every timer tick while a lobby is held.
        /// </summary>
        private void UpdateLobbyText()
        {
            if (!_hasLobby || _lobbyState == null)
                return;
            LobbyState s = _lobbyState;

            if (s.Racing)
            {
                LobbyText = "The lobby is in a match. Late joiners wait for the next one.";
                return;
            }

            if (s.Members.Count < 2)
            {
                if (SteamMode)
                    LobbyText = _settings.LobbyPublic
                        ? "Waiting for players: the lobby is in the lobby browser, and friends can also join with the code (LOBBY, then JOIN)."
                        : "Waiting for players: send the code to your friends. They press LOBBY, paste it under JOIN LOBBY and press JOIN.";
                else
                {
                    // Example: 125.4 s left gives whole minutes 2 and Seconds 5, shown as "2:05".
                    // A past expiry is clamped so it reads "0:00" instead of going negative.
                    TimeSpan left = _lobbyExpires - DateTime.UtcNow;
                    if (left < TimeSpan.Zero)
                        left = TimeSpan.Zero;
                    LobbyText = "Send the code to your friends: they press LOBBY, then JOIN LOBBY, and paste it. "
                        + "Closes in " + ((int)left.TotalMinutes).ToString(CultureInfo.InvariantCulture) + ":"
                        + left.Seconds.ToString("00", CultureInfo.InvariantCulture) + " if nobody joins.";
                }
                return;
            }

            // Falls back to the words "the host" when no member is flagged as host.
            string host = s.Members.Where(x => x.Host).Select(x => x.Name).FirstOrDefault() ?? "the host";
            if (s.Mode == MatchMode.Duel)
            {
                LobbyText = s.YouAreHost
                    ? "Press REMATCH to play again."
                    : "Waiting for " + host + " to start a rematch.";
            }
            else
            {
                LobbyText = s.YouAreHost
                    ? "Press START MATCH when everyone is in (up to " + s.MaxPlayers + ")."
                    : "Waiting for " + host + " to start the match.";
            }
        }

        /// <summary>
        /// The clipboard prefill happens only when the box is empty and the text is under 40
        /// characters and decodes as a lobby code. A COMException while reading the clipboard
        /// leaves the box as it was.
        /// </summary>
        private void SelectJoin()
        {
            Show(ConsoleCard.Join);
            if (string.IsNullOrWhiteSpace(_joinCode))
            {
                try
                {
                    string clip = Clipboard.ContainsText() ? Clipboard.GetText() : null;
                    if (clip != null && clip.Length < 40 && WKRace.Protocol.LobbyCode.TryDecode(clip, out _))
                        JoinCode = clip.Trim();
                }
                catch (COMException)
                {
                }
            }
            FocusJoinCode?.Invoke();   // the view moves the keyboard into the paste box
        }

        /// <summary>
        /// Makes up to five attempts, 30 ms apart, on the calling thread. On success _copiedUntil
        /// marks two seconds during which CopyText can change; OnTimer re-raises CopyText so it
        /// reverts once that time passes.
        /// </summary>
        private void CopyCode()
        {
            if (!_hasLobby)
                return;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Clipboard.SetText(_lobbyCode);
                    _copiedUntil = DateTime.UtcNow.AddSeconds(2);
                    Raise(nameof(CopyText));
                    return;
                }
                catch (COMException)
                {
                    Thread.Sleep(30);   // another program has the clipboard open
                }
            }
            Log("Could not copy to the clipboard. Select the code and copy it by hand.");
        }

        /// <summary>
        /// The server is told unless this is Steam mode with a _host present; with no _server
        /// nothing is sent. Local lobby state is cleared in every case past the _hasLobby check.
        /// </summary>
        private void CancelLobby()
        {
            if (!_hasLobby)
                return;
            if (!SteamMode || _host == null)
                _server?.Send(new LobbyCancel());
            HasLobby = false;
            LobbyText = "";
            OnLobbyLeftEdition();
        }

        /// <summary>
        /// Goes through the same checks as the JOIN button, including the wait for a connection.
        /// </summary>
        public void JoinFromCommandLine(string code)
        {
            JoinCode = code;
            JoinLobby();
        }

        /// <summary>
        /// Checks run in order: the code must decode, no join is allowed mid-match, the code must
        /// not be this player's own lobby, and a connected link is needed. The code is decoded a
        /// second time only to get the value, since the first call discards it.
        /// </summary>
        private void JoinLobby()
        {
            if (!WKRace.Protocol.LobbyCode.TryDecode(_joinCode, out _))
            {
                LobbyText = "That lobby code is not valid. Codes look like WKR-ABCD-1234; "
                    + "check it was copied completely.";
                return;
            }
            if (_phase == ClientPhase.InMatch)
                return;   // dropping the race to change lobbies is more work than this feature is worth

            LobbyCode code;
            WKRace.Protocol.LobbyCode.TryDecode(_joinCode, out code);
            if (code.LobbyId == _lobbyId && _hasLobby)
            {
                LobbyText = "That is your own lobby. Send the code to a friend instead.";
                return;
            }
            // Without a connected link the lobby id is parked in _pendingJoin, which also keeps
            // CanRename false in OnTimer. A new connection is started only when no server object
            // exists; an existing one that is not connected is left to finish.
            if (_server == null || _link != LinkState.Connected)
            {
                _pendingJoin = code.LobbyId;
                LobbyText = "Waiting for the server connection to join the lobby...";
                if (_server == null)
                    ConnectToServer();
                return;
            }
            SendLobbyJoin(code.LobbyId);
        }

        /// <summary>
        /// Dereferences _server without a null check, so callers must have a connected link first,
        /// as JoinLobby checks. Leaving the queue and cancelling any current lobby come before the
        /// join, so the server never sees this player in two places.
        /// </summary>
        private void SendLobbyJoin(uint lobbyId)
        {
            if (_phase == ClientPhase.Searching)
            {
                _server.Send(new QueueLeave());
                _phase = ClientPhase.Idle;
                QueueText = "";
                UpdateFindTitle();
            }
            if (_hasLobby)
                CancelLobby();
            _server.Send(new LobbyJoin { LobbyId = lobbyId, GameBuild = MyBuildTag() });
            LobbyText = "Joining the lobby...";
        }

        /// <summary>
        /// Outside Steam mode the mod version comes from the connected mod, or else the last one
        /// saved in settings, combined with the game build found on disk.
        /// </summary>
        private string MyBuildTag()
        {
            if (SteamMode)
                return SteamBuildTag();
            string modVersion = _modVersion ?? _settings.LastModVersion;
            return BuildTag.Compose(GameLauncher.FindGameBuild(_settings.GamePath), modVersion);
        }

        /// <summary>
        /// Launch can return both a note and an error; each is logged. WatchLaunch is only started
        /// when there is no note, which is the plain launch through Steam.
        /// </summary>
        private void LaunchGame()
        {
            if (GameLauncher.IsRunning())
            {
                Log("White Knuckle is already running.");
                return;
            }
            string error;
            string note = GameLauncher.Launch(_settings.GamePath, _settings.BepInExRoot, out error);
            if (error != null)
                Log(error);
            Log(note ?? "Launching White Knuckle through Steam...");
            if (note == null)
                WatchLaunch();
        }

        /// <summary>
        /// The info string is picked in priority order: a version mismatch, then searching, then
        /// empty when there is no lobby state or a match is running, otherwise a summary such as
        /// "In a party lobby (3/8)".
        /// </summary>
        private void PushStatus()
        {
            // Saying why each phase can be what it is matters more than anything the buttons do:
            // an empty phase otherwise reads as the mod having crashed.
            string info = MismatchText() ?? (_phase == ClientPhase.Searching
                ? "Searching for a match"
                : (!_hasLobby || _lobbyState == null || _matchActive)
                    ? ""
                    : (_lobbyState.Mode == MatchMode.Party ? "In a party lobby (" : "In a 1v1 lobby (")
                        + _lobbyState.Members.Count + "/" + _lobbyState.MaxPlayers + ")");
            // Only fills a status that would otherwise be empty.
            if (SteamMode && info.Length == 0 && !_hasLobby && !_matchActive)
                info = "Steam lobbies";   // Steam players use the lobby list, not the queue
            // Goes through ToMod, and ClientStatus is the one message that still reaches a mod
            // marked incompatible.
            ToMod(new ClientStatus
            {
                Phase = _phase,
                PlayerName = _playerName ?? "",
                Rating = _rating,
                Info = info,
            });
        }

        // Shown wherever a player might be matched against someone else: in the lobby listing,
        // under FIND A MATCH and on the status line.
        private string MismatchText()
        {
            // Null when the mod has not reported a version yet or the short versions agree.
            if (_modVersion == null || BuildTag.ShortVersion(_modVersion) == BuildTag.ShortVersion(_version))
                return null;
            return "VERSION MISMATCH: WK Race mod " + BuildTag.ShortVersion(_modVersion) + ", WKSR " + _version
                + (_modIncompatible
                    ? ". Matches cannot start until both are the same version."
                    : ". You are only matched with players on mod " + BuildTag.ShortVersion(_modVersion) + ".");
        }

        // Nothing older exists to answer when the mod is newer than us, and its messages are
        // in formats this build cannot read.
        private void ToMod(Message message)
        {
            // While incompatible, every message except ClientStatus is dropped here.
            if (_modIncompatible && !(message is ClientStatus))
                return;
            _mod.Send(message);
        }

        /// <summary>10 Hz: run timer, practice run, queue timer, mod link state.</summary>
        private void OnTimer()
        {
            // One timestamp serves the whole tick, so the queue clock, standings and game-check
            // schedules all compare against the same moment.
            DateTime now = DateTime.UtcNow;
            _practice?.Tick();
            TickEdition();
            ConnectWhenSteamIsUp();
            UpdateMatchRoom();
            SendSteamIdentityIfDue();
            CheckForUpdateWhileOffline();

            CheckLaunch();
            CheckGameGone();
            CheckReplayDownload();

            if (_phase == ClientPhase.Searching)
                QueueText = "Searching for an opponent...  " + RaceFormat.Time((long)(now - _searchStarted).TotalMilliseconds, 0);

            // The timer text is chosen in order: paused, resume countdown, start countdown, then
            // the running time. After a match with HasMatch still true it keeps its last text,
            // such as the finish time set elsewhere.
            if (_matchActive && _started && (_paused != null || _serverLost))
            {
                TimerText = "Paused";
            }
            else if (_matchActive && _started && ServerNow() < _resumeServerMs)
            {
                TimerText = "Resumes in " + ((_resumeServerMs - ServerNow()) / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s";
            }
            else if (_matchActive && _started)
            {
                // Example: with the start 1500 ms ahead of server time, ms is -1500 and the text
                // reads "Starts in 1.5 s".
                long ms = ServerNow() - _goServerMs;
                if (ms < 0)
                    TimerText = "Starts in " + ((-ms) / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s";
                else
                {
                    TimerText = RaceFormat.Time(Math.Max(0, _gameMs), 2);
                    // Moves the state from Countdown to In progress on the first tick after the
                    // start.
                    if (MatchState == "Countdown")
                        MatchState = "In progress";
                }
            }
            else if (!_matchActive && !HasMatch)
            {
                TimerText = "";
            }

            if (_hasLobby)
                UpdateLobbyText();   // the expiry countdown in the lobby text advances every second
            UpdateReadyState();
            UpdateVoice(now);

            // Party standings are rebuilt at most every 500 ms, not on every tick.
            if (IsPartyMatch && _matchActive && now >= _nextStandings)
            {
                _nextStandings = now.AddMilliseconds(500);
                UpdateStandings();
            }

            // Renaming stays off while searching, in a match, in a lobby or with a join parked for
            // the connection.
            CanRename = _phase != ClientPhase.InMatch && _phase != ClientPhase.Searching && !_hasLobby
                        && _pendingJoin == 0;
            // `_copiedUntil` expires without any event, so re-ask on every tick.
            Raise(nameof(CopyText));
            // The running-game check is throttled to once every two seconds.
            if (now >= _nextGameCheck)
            {
                _nextGameCheck = now.AddSeconds(2);
                UpdateGameText();
            }
            // Makes WPF re-evaluate every command's CanExecute each tick, since several depend on
            // fields that change without an event, such as _link.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// A version mismatch is judged on short versions, but the message shows the full versions.
        /// The mod counts as connected only once it has also reported its version.
        /// </summary>
        private void UpdateGameText()
        {
            if (_mod.Connected && _modVersion != null)
                GameText = BuildTag.ShortVersion(_modVersion) != BuildTag.ShortVersion(_version)
                    ? "Connected, but its WK Race mod is " + _modVersion + " and WKSR is " + _version
                      + ". Update the mod so you can be matched."
                    : "Connected. Mod " + _modVersion
                      + (string.IsNullOrEmpty(_gameVersion) ? "" : ", game " + _gameVersion) + ".";
            else if (GameLauncher.IsRunning())
                GameText = "Running, but the WK Race mod has not connected. Start it with LAUNCH GAME.";
            else
                GameText = "Not running.";
        }

        /// <summary>
        /// The file name has minute precision, and File.WriteAllText replaces an existing file, so
        /// two exports in the same minute leave only the second. I/O and permission failures are
        /// logged instead of thrown.
        /// </summary>
        private void ExportMatchData()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
            string path = Path.Combine(folder, "WKSR-matches-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".txt");
            try
            {
                File.WriteAllText(path, BuildExport());
                Log("Match data saved to your Documents folder as " + Path.GetFileName(path) + ".");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log("Could not save the match data: " + e.Message);
            }
        }

        /// <summary>
        /// Each run block names its kind in priority order: ranked solo, unranked practice, then
        /// the opponent when Place is 0. Party placement is written separately whenever Place is
        /// above zero.
        /// </summary>
        private string BuildExport()
        {
            var text = new StringBuilder();
            text.AppendLine("WKSR match data, exported " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            text.AppendLine("Player: " + (_welcomeName ?? _playerName) + (_rating == 0 ? "" : "   rating " + _rating + "   " + _wins + "W " + _losses + "L"));
            text.AppendLine("WKSR " + _version + "   build " + MyBuildTag());
            text.AppendLine();
            if (_records.Count == 0)
                text.AppendLine("No runs finished this session.");
            for (int i = 0; i < _records.Count; i++)
            {
                RaceRecord r = _records[i];
                text.AppendLine("=== Run " + (i + 1) + "  " + r.When.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " ===");
                if (r.RankedSolo)
                    text.AppendLine("Ranked solo run");
                else if (r.Practice)
                    text.AppendLine("Unranked run" + (r.OpponentTimeMs >= 0 ? " against your best of " + RaceFormat.Time(r.OpponentTimeMs, 2) : "") + (r.NewBest ? "   new best" : ""));
                else if (r.Place == 0)
                    text.AppendLine("Opponent: " + r.Opponent + " (" + r.OpponentRating + ")");
                if (r.Place > 0)
                    text.AppendLine("Party match: " + Standings.Ordinal(r.Place) + " of " + r.Racers);
                text.AppendLine("Seed: " + r.Seed + (r.Competitive ? "   competitive rules" : "") + (r.RankedSolo ? "   ranked solo" : r.Practice ? "   unranked solo" : r.Ranked ? "   ranked" : "   friendly (unranked)"));
                if (r.Rules != null)
                    text.AppendLine("Modifiers: " + r.Rules);
                if (r.Bans != null)
                    text.AppendLine("Artifact bans: " + r.Bans);
                text.AppendLine("Result: " + r.Title + " - " + r.Reason);
                // A negative time means none was recorded and prints as "-". In practice the
                // second column is the player's best, not an opponent.
                text.AppendLine("Your time: " + (r.YourTimeMs >= 0 ? RaceFormat.Time(r.YourTimeMs, 2) : "-")
                    + (r.Practice ? "   best: " : "   opponent: ") + (r.OpponentTimeMs >= 0 ? RaceFormat.Time(r.OpponentTimeMs, 2) : "-"));
                // A rating change is only written for ranked runs that were not aborted.
                if (r.Ranked && r.Outcome != MatchOutcome.Aborted)
                    text.AppendLine("Rating: " + r.OldRating + " > " + r.NewRating);
                if (r.Splits.Count > 0)
                {
                    // Fixed column widths, with the split name left-aligned in 34 characters, keep
                    // the table aligned in a monospaced viewer.
                    text.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0,-3} {1,-34} {2,11} {3,11} {4,10}", "#", "Split", "You", r.Practice ? "Best" : "Opponent", "Diff"));
                    foreach (SplitRow row in r.Splits)
                        text.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0,-3} {1,-34} {2,11} {3,11} {4,10}", row.Index, row.Level, row.You, row.Opp, row.Delta));
                }
                text.AppendLine();
            }
            text.AppendLine("=== Event log ===");
            foreach (string line in LogLines)
                text.AppendLine(line);
            return text.ToString();
        }

        /// <summary>
        /// Calls from other threads are queued onto the UI thread with BeginInvoke and return at
        /// once, so such a line appears later and in dispatcher order.
        /// </summary>
        public void Log(string line)
        {
            if (!_ui.CheckAccess())
            {
                _ui.BeginInvoke(new Action(() => Log(line)));
                return;
            }
            LogLines.Add(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line);
            // Keeps at most 1000 lines by dropping the oldest ones.
            while (LogLines.Count > 1000)
                LogLines.RemoveAt(0);
            LastEvent = LogLines[LogLines.Count - 1];

            // WKRACE_CLIENT_LOG mirrors the event log to a file, for diagnosing a build that
            // will not start and so has no window to show anything in.
            string logPath = Environment.GetEnvironmentVariable("WKRACE_CLIENT_LOG");
            // Failures writing the mirror file are swallowed, so logging itself never throws for
            // these errors.
            if (!string.IsNullOrEmpty(logPath))
                try
                {
                    File.AppendAllText(logPath, LogLines[LogLines.Count - 1] + Environment.NewLine);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                           || ex is ArgumentException || ex is NotSupportedException)
                {
                }
        }

        // GO ONLINE / GO OFFLINE in the settings. Offline is quiet rather than an error, and
        // the offline game reads and writes no network state at all.
        public bool WantsOnline
        {
            get { return _settings.Online; }
        }

        /// <summary>
        /// Setting _connectDue to now lets ConnectWhenSteamIsUp connect on the next tick without
        /// waiting for a Steam name.
        /// </summary>
        public void GoOnline()
        {
            if (_settings.Online)
                return;
            if (SteamMode)
                LeaveSteam();   // Steam lobbies need the server connection, which is what going online opens
            _settings.Online = true;
            _settings.Save();
            Raise(nameof(WantsOnline));
            _connectDue = DateTime.UtcNow;
        }

        /// <summary>
        /// Stopping the link, clearing the refusal status and closing chat before reporting
        /// Disconnected leaves nothing that could reconnect or post.
        /// </summary>
        public void GoOffline()
        {
            if (!_settings.Online)
                return;
            _settings.Online = false;
            _settings.Save();
            Raise(nameof(WantsOnline));
            _connectDue = DateTime.MaxValue;   // no automatic reconnect while offline
            if (_server != null)
                _server.Stop();
            _server = null;
            _refusedStatus = null;
            CloseChatRooms();   // chat is server-relayed, and this build has no offline meaning
            OnLinkState(LinkState.Disconnected, "");
            Log("Disconnected from the match server. Unranked runs work offline.");
        }

        // Find a match connects automatically, once Steam names the player: safe, because nothing
        // that can time out or strand a player is pending. The RECONNECT button stays for when an
        // established connection drops and should be tried again by hand.
        private void ConnectWhenSteamIsUp()
        {
            // The Steam name is refreshed every tick whether or not a connect is scheduled.
            string name = GameBridge.SteamName();
            if (!string.IsNullOrEmpty(name))
                _steamName = name;   // from the game, which reads it from Steam the same way

            // MaxValue means no connect is scheduled.
            if (_connectDue == DateTime.MaxValue)
                return;
            if (_steamName == null && DateTime.UtcNow < _connectDue)
                return;   // give Steam a moment before falling back to the settings name
            // Cleared before connecting, so each schedule leads to exactly one ConnectToServer
            // call.
            _connectDue = DateTime.MaxValue;
            ConnectToServer();
        }

        /// <summary>
        /// A Steam name needs at least two non-space characters; otherwise the settings name is
        /// used.
        /// </summary>
        private string HelloName()
        {
            string steamName = _steamName;
            if (!string.IsNullOrEmpty(steamName) && steamName.Trim().Length >= 2)
                return steamName;
            return _playerName;
        }

        /// <summary>
        /// Unknown action names give 0.
        /// </summary>
        public int KeyCodeOf(string action)
        {
            switch (action)
            {
                case "Ready":
                    return _keys.Ready;
                case "Forfeit":
                    return _keys.Forfeit;
                case "Splits":
                    return _keys.Splits;
                case "Ghost":
                    return _keys.Ghost;
                case "Chat":
                    return _keys.Chat;
                case "EndRun":
                    return _keys.EndRun;
                case "KeepRunning":
                    return _keys.KeepRunning;
                case "SpectateView":
                    return _keys.SpectateView;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Waits for a connected link and a welcome name. When Steam is unavailable or the account
        /// is already linked, the flag is set without sending anything. A zero Steam id leaves the
        /// flag unset, so the check repeats on the next tick.
        /// </summary>
        private void SendSteamIdentityIfDue()
        {
            if (_steamIdentitySent || _server == null || _link != LinkState.Connected || _welcomeName == null)
                return;
            if (!_steamAvailable || _steamLinked)
            {
                _steamIdentitySent = true;
                return;
            }
            ulong steamId = GameBridge.SteamId();
            if (steamId == 0)
            {
                SteamStatus = "Start the game through Steam";
                return;
            }
            _steamIdentitySent = true;
            _server.Send(new SteamIdentity { SteamId = steamId });
        }

        // A sign-in on another PC replaces the key, so this account's progress is unreachable until
        // the key is back. A new key under the same name would be turned away at the door, so the
        // key is rebuilt: fresh id, fresh token and a fresh name.
        private bool StartOverForSteam()
        {
            // Runs at most once per session, and only when the game reports a Steam id; otherwise
            // false tells the caller nothing was done.
            if (_startedOver || GameBridge.SteamId() == 0)
                return false;
            _startedOver = true;

            // The old settings are backed up before the id, token and name are overwritten.
            _settings.Backup("replaced-key");
            _settings.PlayerId = Guid.NewGuid();
            // The token is TokenLength random bytes from the cryptographic generator, stored as
            // Base64.
            var bytes = new byte[ProtocolConstants.TokenLength];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            _settings.Token = Convert.ToBase64String(bytes);
            _settings.Name = NameGenerator.Next();
            _settings.Save();
            PlayerName = _settings.Name;
            Log("This PC's key was replaced by a sign-in on another PC. Signing in again through Steam...");

            // The old link is stopped and a fresh one started, so the next handshake uses the new
            // identity.
            if (_server != null)
                _server.Stop();
            _server = null;
            ConnectToServer();
            return true;
        }

        /// <summary>
        /// Ends the run that continued after a win. The phase drops to Idle if the link is up, or
        /// Offline if not; the message type picks the text, and any type other than PlayerFinished
        /// or PlayerDied reads as a plain end.
        /// </summary>
        private void EndAfterWin(Message how)
        {
            _afterWin = Guid.Empty;
            Raise(nameof(ForfeitText));
            _matchActive = false;
            _started = false;
            _phase = _link == LinkState.Connected ? ClientPhase.Idle : ClientPhase.Offline;
            if (how is PlayerFinished done)
            {
                TimerText = RaceFormat.Time(done.RaceTimeMs, 2);
                MatchState = "Finished after the win";
                Log("Finished after the win in " + RaceFormat.Time(done.RaceTimeMs, 2) + ".");
            }
            else
            {
                MatchState = how is PlayerDied ? "Died after the win" : "Run ended";
                Log(how is PlayerDied ? "You died after the win (the win stands)." : "Run ended.");
            }
            PushStatus();
            RaiseSaveReplay();
        }

        public bool ShowLetLastFinish
        {
            get { return _lobbyState != null && _lobbyState.OptionsKnown; }
        }

        public bool LobbyLetLastFinish
        {
            get { return _lobbyState != null && _lobbyState.LetLastFinish; }
        }

        /// <summary>
        /// Only the host may change it, only when the lobby reports its options and a server
        /// exists. The choice is saved as the default for later lobbies before it is sent.
        /// </summary>
        public void SetLetLastFinish(bool value)
        {
            if (_lobbyState == null || !_lobbyState.YouAreHost || !_lobbyState.OptionsKnown
                || _server == null)
                return;
            _settings.LobbyLetLastFinish = value;
            _settings.Save();
            _server.Send(new LobbyOptions { LetLastFinish = value });
        }

        // A client that predates the setting always said yes, so a lobby it just made has to be
        // refused the option here before anyone joins it and is told otherwise.
        private void SendLobbyOptionsIfNeeded(LobbyState state)
        {
            // Sends a correction only when this player hosts and the lobby's option is on but the
            // saved preference is off. Example: preference false and lobby true sends false; every
            // other combination sends nothing.
            if (!state.YouAreHost || !state.OptionsKnown || _settings.LobbyLetLastFinish
                || !state.LetLastFinish || _server == null)
                return;
            _server.Send(new LobbyOptions { LetLastFinish = false });
        }

        public bool HasLobbySegments
        {
            get { return SteamMode || (_lobbySegments && _link == LinkState.Connected); }
        }

        public bool LobbySegmentOn
        {
            // On only when a segment id is stored and that id still exists in the table.
            get { return _settings.LobbySegment != 0 && Segments.Find(_settings.LobbySegment) != null; }
            set
            {
                if (value == LobbySegmentOn)
                    return;
                // Turning on picks the remembered index clamped into the table; for example, index
                // 7 with five segments becomes 4. Turning off stores 0.
                _settings.LobbySegment = value ? Segments.All[Math.Max(0, Math.Min(_lobbySegmentIndex, Segments.All.Length - 1))].Id : (byte)0;
                _settings.Save();
                Raise(nameof(LobbySegmentOn));
            }
        }

        public int LobbySegmentIndex
        {
            get
            {
                // Reports the stored segment's position when it is found, else the remembered
                // index clamped into the table.
                for (int i = 0; i < Segments.All.Length; i++)
                    if (Segments.All[i].Id == _settings.LobbySegment)
                        return i;
                return Math.Max(0, Math.Min(_lobbySegmentIndex, Segments.All.Length - 1));
            }
            set
            {
                // The index is always remembered, but it is saved and raised only while segments
                // are on, so choosing a segment while off takes effect when turned on.
                _lobbySegmentIndex = Math.Max(0, Math.Min(value, Segments.All.Length - 1));
                if (!LobbySegmentOn)
                    return;
                _settings.LobbySegment = Segments.All[_lobbySegmentIndex].Id;
                _settings.Save();
                Raise(nameof(LobbySegmentIndex));
            }
        }

        // A copy, so the view's lifted binding never writes back into the protocol's table.
        public string[] SegmentNames
        {
            get
            {
                var names = new string[Segments.All.Length];
                for (int i = 0; i < names.Length; i++)
                    names[i] = Segments.All[i].Name;
                return names;
            }
        }

        // The host's choice for the next lobby. Sent with LobbyCreate because the lobby does not
        // exist yet to send it to.
        private byte LobbySegmentToSend()
        {
            // Zero means no segment is requested with the new lobby.
            if (!HasLobbySegments || !LobbySegmentOn)
                return 0;
            return _settings.LobbySegment;
        }

        private static string SegmentPrefix(byte segment)
        {
            // An unknown id gives an empty prefix.
            SegmentInfo info = Segments.Find(segment);
            return info == null ? "" : info.Name + " segment. ";
        }

        public string LobbySegmentNote
        {
            get
            {
                if (!LobbySegmentOn)
                    return "";
                SegmentInfo info = Segments.Find(_settings.LobbySegment);
                // The ban note is added only for a known segment whose Artifacts flag is false.
                return info == null || info.Artifacts
                    ? "Matches end at the end of the segment."
                    : "Matches end at the end of the segment. No artifact bans: the segment ends before the artifact room.";
            }
        }

        public ICommand ModsUpCommand { get; private set; }
        public ICommand ModsDownCommand { get; private set; }
        public event Action OpenMods;

        private void InitMods()
        {
            // ModsCommand opens the view and asks for the first page. Up moves back one page,
            // floored at 0, and is enabled only when connected and not on the first page. Down is
            // enabled only while offset plus MaxRows is below the total.
            Func<bool> online = () => _link == LinkState.Connected;
            ModsCommand = new RelayCommand(() => { OpenMods?.Invoke(); RequestMods(0); });
            ModsUpCommand = new RelayCommand(() => RequestMods(Math.Max(0, _modsOffset - ModsRequest.MaxRows)), () => online() && _modsOffset > 0);
            ModsDownCommand = new RelayCommand(() => RequestMods(_modsOffset + ModsRequest.MaxRows), () => online() && _modsOffset + ModsRequest.MaxRows < _modsTotal);
        }

        /// <summary>
        /// Reassembles a list sent in numbered parts. Part 0 starts a new buffer; each later part
        /// must carry the same count and the next number. Example: Parts 3 arriving as 0, 1, 2
        /// commits the list after part 2, while 0 then 2 discards the buffer until a new part 0.
        /// </summary>
        private void OnGameMods(LoadedMods part)
        {
            if (part.Parts == 0)
                return;   // another platform's mod, or an older one
            if (part.Part == 0)
            {
                _pendingMods = new List<ModEntry>();
                _pendingModParts = part.Parts;
                _pendingModNext = 0;
            }
            if (_pendingMods == null || part.Parts != _pendingModParts || part.Part != _pendingModNext)
            {
                // Only the buffer is dropped; the last complete list in _gameMods stays as it was.
                _pendingMods = null;   // only from the first one on, so an offered list survives a drop
                return;
            }
            _pendingMods.AddRange(part.Mods);
            _pendingModNext++;
            if (_pendingModNext < part.Parts)
                return;
            _gameMods = _pendingMods;
            _pendingMods = null;
            SendModsToServer();
        }

        /// <summary>
        /// The server is told only if a list had been offered before.
        /// </summary>
        private void OnGameModsGone()
        {
            _pendingMods = null;
            if (_gameMods == null)
                return;
            _gameMods = null;
            SendModsToServer();   // so the listing marks this player as no longer offering a list
        }

        private void SendModsToServer()
        {
            // Works on a local copy of _server for the whole send.
            IServerLink server = _server;
            if (server == null || _link != LinkState.Connected)
                return;   // the handshake sends it once the connection is up
            if (_gameMods == null)
            {
                // An empty LoadedMods tells the server no list is offered; otherwise the list goes
                // out as pages from LoadedMods.Split.
                server.Send(new LoadedMods());
                return;
            }
            foreach (LoadedMods page in LoadedMods.Split(_gameMods))
                server.Send(page);
        }

        // Which of this game's mods the server does not approve. A solo run that is no longer
        // allowed with them is ended here.
        private void OnModVerdict(ModVerdict verdict)
        {
            // The old blocked state and names are captured before the verdict is applied, so the
            // log only fires on a change.
            bool wasBlocked = _unapprovedCount > 0;
            string before = string.Join(", ", _unapproved);
            _modsMarked = verdict.AnyMarked;
            _modsManager = verdict.Manager;
            // While _verdictBeforeList is set, this verdict's count and names are not applied. The
            // flag is cleared, so the next verdict applies.
            bool listed = _verdictBeforeList;
            _verdictBeforeList = false;
            if (!listed)
            {
                _unapprovedCount = verdict.Unapproved;
                _unapproved = new List<string>(verdict.Names);
            }
            RaiseMods();
            // Logs when the game newly becomes blocked or the set of unapproved names changes; it
            // does not repeat for an unchanged list.
            if (_unapprovedCount > 0 && (!wasBlocked || before != string.Join(", ", _unapproved)))
                Log("Not approved on this server: " + UnapprovedNames() + ". "
                    + "With " + (_unapprovedCount == 1 ? "it" : "them") + " in your game there is no ranked play, "
                    + "and lobbies and unranked solo runs need ALLOW UNAPPROVED MODS ticked.");
            else if (_unapprovedCount == 0 && wasBlocked)
            {
                // The reason on FIND A MATCH only applies to a player waiting for one.
                if (_phase != ClientPhase.Searching)
                    QueueText = "";
                if (_gameMods != null)
                    Log("Every mod in your game is approved.");
            }

            // A running solo run is ended with a forfeit once its mods are no longer allowed.
            if (_practice != null && _matchActive && !SoloModsAllowed())
            {
                Log("The run ended: your game has mods that are not approved, and ALLOW UNAPPROVED MODS is not ticked.");
                _practice.OnMessage(new PlayerForfeit());
            }
        }

        /// <summary>
        /// Every mods-related property is raised together, and commands are re-queried because
        /// their enablement can depend on these fields.
        /// </summary>
        private void RaiseMods()
        {
            Raise(nameof(ShowModsButton));
            Raise(nameof(ShowUnapprovedBox));
            Raise(nameof(HasUnapprovedMods));   // the practice race note changes text here alone
            Raise(nameof(ModsWarningText));
            Raise(nameof(ModsIntroText));
            Raise(nameof(IsModsManager));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Shows at most four names and counts the rest from _unapprovedCount. Example: a count of
        /// 6 with three names gives "a, b, c and 3 more".
        /// </summary>
        private string UnapprovedNames()
        {
            int more = _unapprovedCount - Math.Min(4, _unapproved.Count);
            return string.Join(", ", _unapproved.Take(4)) + (more > 0 ? " and " + more + " more" : "");
        }

        public bool ShowModsButton { get { return _modsMarked || _modsManager; } }
        public bool ShowUnapprovedBox { get { return _modsMarked; } }
        public bool IsModsManager { get { return _modsManager; } }
        public bool HasUnapprovedMods { get { return _unapprovedCount > 0; } }
        public string ModsWarningText
        {
            get
            {
                return _unapprovedCount == 0
                    ? ""
                    : "NOT APPROVED IN YOUR GAME: " + UnapprovedNames().ToUpperInvariant()
                      + ". NO RANKED PLAY WITH " + (_unapprovedCount == 1 ? "IT." : "THEM.");
            }
        }
    }
}
