/*
 * Runs the client's link to the match server, or to a Steam lobby's host in Steam mode, and
 * exposes the state the view binds to. ConnectToServer builds a link through NewLink. Messages
 * arriving on the socket thread go through OnServerThread: opponent ghost states go straight to
 * the mod, and everything else is queued onto the UI dispatcher, filtered by OnServerMessage and
 * routed by type in Dispatch. Link state changes also reach OnLinkState on the UI thread; a lost
 * link there tears down the lobby, voice and spectating, and in Steam mode starts the rejoin
 * logic. A ServerWelcome resets per-connection feature flags, adopts the server's name and replays
 * pending joins and watches. TickEdition gives up on an unreachable Steam host after a minute.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using WKRace.Protocol;

namespace WKRace.Client
{
    internal sealed partial class MainViewModel : ObservableObject
    {
        // ----- Steam edition -------------------------------------------------

        private void OnLobbyLeftEdition()
        {
            // Every Steam-edition hook opens with this check, so outside Steam mode these methods
            // do nothing.
            if (!SteamMode)
                return;
            // The reason text is passed only when this client is the host (_host is set);
            // otherwise StopSteamSession gets null.
            StopSteamSession(_host != null ? "The host left." : null);
        }

        /// <summary>
        /// Called at the end of OnLinkState's disconnected branch, after the generic cleanup. In
        /// Steam mode it queues a rejoin for the next ServerWelcome and starts the grace clock that
        /// TickEdition checks.
        /// </summary>
        private void OnLinkLostEdition()
        {
            if (!SteamMode)
                return;
            Raise(nameof(SteamLobbyStatus));
            // During a handover we are deliberately switching links, and the lobby's host is gone,
            // so reconnecting (or giving up) would fight CheckHandover.
            if (_leavingSteam || !_steamLobby.HasValue || _host != null || _handoverFrom != 0)
                return;
            // Rejoin the lobby on the next connection, and give up if there is no host within the grace
            // period.
            if (_steamWatch)
            {
                // Saved as _pendingWatch so that SendPendingWatch, called from the ServerWelcome
                // branch of Dispatch, reopens the watched lobby once the link is back.
                if (_watchedLobby != null)
                    _pendingWatch = _watchedLobby.LobbyId;
            }
            else if (_lobbyId != 0 && !_matchActive)
            {
                // Dispatch consumes _pendingJoin on the next ServerWelcome: it sends SendLobbyJoin
                // and then zeroes the field. No rejoin is queued while a match is active.
                _pendingJoin = _lobbyId;
            }
            LobbyText = "Lost the connection to the lobby's host. Reconnecting...";
            // Only the first loss is recorded, so repeated drops while reconnecting do not restart
            // the 60-second grace period.
            if (_hostLostAt == DateTime.MinValue)
                _hostLostAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Periodic Steam-mode work, done in order: adopt the persona name, let CheckHandover own
        /// the tick during a handover, and otherwise end the lobby after a minute without the host.
        /// </summary>
        private void TickEdition()
        {
            if (!SteamMode)
                return;
            // Steam's persona name arrives a moment after the client starts.
            string steam = _steamName;
            // The Steam name is taken only if it has at least 2 non-space characters (the same
            // minimum CommitName enforces), differs from the current name, and no lobby is open.
            if (!string.IsNullOrEmpty(steam) && steam.Trim().Length >= 2
                && _playerName != steam && !_hasLobby)
            {
                PlayerName = steam;
                PushStatus();
            }

            // While a handover is in progress, the host-lost timer below is not checked at all.
            if (_handoverFrom != 0)
            {
                CheckHandover();
                return;
            }
            // There is nothing to time if no loss was recorded or the link is connected again.
            if (_hostLostAt == DateTime.MinValue || _link == LinkState.Connected)
                return;
            // Example: a loss recorded at 12:00:00 lets every tick up to 12:00:59.9 return here;
            // the first tick at or after 12:01:00 calls HostGone.
            if ((DateTime.UtcNow - _hostLostAt).TotalSeconds < 60)
                return;
            HostGone("The lobby's host could not be reached for a minute, so you left the lobby.");
        }

        // ----- commands -------------------------------------------------------

        public ICommand FindCardCommand { get; private set; }
        public ICommand JoinCardCommand { get; private set; }
        public ICommand LobbyCardCommand { get; private set; }
        public ICommand LaunchCommand { get; private set; }
        public ICommand ForfeitCommand { get; private set; }
        public ICommand DismissCommand { get; private set; }
        public ICommand JoinLobbyCommand { get; private set; }
        public ICommand CopyCodeCommand { get; private set; }
        public ICommand CancelLobbyCommand { get; private set; }
        public ICommand ExportCommand { get; private set; }
        public ICommand RetryCommand { get; private set; }
        public ICommand LinkSteamCommand { get; private set; }
        public ICommand PrivacyCommand { get; private set; }
        public ICommand PracticeCommand { get; private set; }
        public ICommand PracticeSeedCommand { get; private set; }
        public ICommand OpenLobbyCommand { get; private set; }
        public ICommand StartLobbyCommand { get; private set; }
        public ICommand ReadyCommand { get; private set; }
        public ICommand SendChatCommand { get; private set; }
        public RulesModel LobbyRules { get; private set; }
        public RulesModel PracticeRules { get; private set; }
        public string PracticeRulesText { get { return "MODIFIERS"; } }
        /// <summary>
        /// The lobby room shows only while a lobby is open and no match is. The HasMatch and
        /// HasLobby setters both raise this property.
        /// </summary>
        public bool ShowLobbyRoom { get { return _hasLobby && !_hasMatch; } }
        public string LobbyTitle
        {
            get
            {
                if (_lobbyState == null)
                    return "LOBBY";
                // Example: a party lobby with 3 of 8 members reads "PARTY LOBBY  3/8", with two
                // spaces before the count.
                string kind = _lobbyState.Mode == MatchMode.Party ? "PARTY LOBBY" : "1V1 LOBBY";
                return kind + "  " + _lobbyState.Members.Count + "/" + _lobbyState.MaxPlayers;
            }
        }
        public string LobbyRulesText
        {
            get
            {
                if (_lobbyState == null)
                    return "";
                // Joins the segment prefix, the rules description, a mode sentence and an optional
                // mods note. Example: a party lobby with AllowUnapproved ends "... One life, no
                // restarts, unranked. Unapproved mods allowed."
                return (SegmentPrefix(_lobbyState.Segment) + RulesText.Describe(_lobbyState.Rules))
                     + (_lobbyState.Mode == MatchMode.Party ? ". One life, no restarts, unranked." : ". Unranked.")
                     + (_lobbyState.AllowUnapproved ? " Unapproved mods allowed." : "");
            }
        }
        public bool IsLobbyHost { get { return _lobbyState != null && _lobbyState.YouAreHost; } }
        public string StartText
        {
            get
            {
                // With no lobby state, or in a party lobby, the button starts a match; in a 1v1
                // lobby it offers a rematch.
                if (_lobbyState == null || _lobbyState.Mode == MatchMode.Party)
                    return "START MATCH";
                return "REMATCH";
            }
        }
        public bool IsPartyMatch { get { return _match != null && _match.Party; } }
        /// <summary>
        /// The split table is hidden only for party matches, and shown when there is no match at
        /// all.
        /// </summary>
        public bool ShowSplitTable { get { return !IsPartyMatch; } }
        /// <summary>
        /// Needs a match, an active one, no practice run, no start yet, a roster, and your own
        /// entry at Loaded status. The pattern match also handles Find returning null.
        /// </summary>
        public bool ShowReady { get { return _match != null && _matchActive && _practice == null && !_started && _roster != null && _roster.Find(_roster.YourRacer) is RosterEntry mine && mine.Status == RacerStatus.Loaded; } }
        public string ChatDraft { get { return _chatDraft; } set { Set(ref _chatDraft, value, "ChatDraft"); } }
        public bool ChatHasLines { get { return _chatHasLines; } private set { Set(ref _chatHasLines, value, "ChatHasLines"); } }

        /// How opaque the opponent's ghost appears, in whole percent.
        public double GhostOpacity
        {
            get { return _settings.GhostOpacity; }
            set
            {
                // Clamps the value to 0..100, then rounds to a whole percent. Examples: 57.6
                // becomes 58, 140 becomes 100, -3 becomes 0. An unchanged percent returns before
                // anything is saved or pushed.
                int percent = (int)Math.Round(Math.Max(0, Math.Min(100, value)));
                if (_settings.GhostOpacity == percent)
                    return;
                _settings.GhostOpacity = percent;
                _settings.Save();
                Raise("GhostOpacity"); Raise("GhostOpacityText");
                // The mod receives a ModSettings carrying only the new opacity.
                ToMod(new ModSettings { GhostOpacityPercent = percent });
            }
        }

        public string GhostOpacityText { get { return _settings.GhostOpacity + "%"; } }

        /// The seed a solo practice run plays, in the game's own format. Empty means "a new one each run".
        public string PracticeSeed
        {
            get { return _practiceSeed; }
            // PracticeSeedEmpty is derived from the seed, so it is raised together with it.
            set { Set(ref _practiceSeed, value, "PracticeSeed"); Raise("PracticeSeedEmpty"); }
        }
        public bool PracticeSeedEmpty { get { return string.IsNullOrEmpty(_practiceSeed); } }

        /// The second column is a rival before a race and your own record in solo.
        public string OppColumnText { get { return _lastWasPractice ? "BEST" : "OPPONENT"; } }
        /// Race runners forfeit; solo players just end the run.
        public string ForfeitText { get { return Solo || _afterWin != Guid.Empty || _lastStanding ? "END RUN" : "FORFEIT"; } }
        public ICommand ReportBugCommand { get; private set; }
        internal event Action<BugReportContext> OpenBugReport;
        public bool HasPrivacyPage { get { return !_endpoint.Custom; } }    // a test server keeps its own notes

        // ----- bound state ----------------------------------------------------

        public event Action FocusJoinCode;   // the view puts the cursor in the code box for a lobby invite

        // ----- for the view ---------------------------------------------------

        public string PlayerName { get { return _playerName; } set { Set(ref _playerName, value, "PlayerName"); } }

        public bool CanRename { get { return _canRename; } private set { Set(ref _canRename, value, "CanRename"); } }
        public string LastEvent { get { return _lastEvent; } private set { Set(ref _lastEvent, value, "LastEvent"); } }
        public string FindTitle { get { return _findTitle; } private set { Set(ref _findTitle, value, "FindTitle"); } }
        public string SessionText { get { return "TOTAL " + _records.Count; } }
        public bool HasRecent { get { return _records.Count > 0; } }
        public bool IsOffline { get { return _server == null; } }
        /// <summary>
        /// The " TEST" suffix appears only for a custom endpoint.
        /// </summary>
        public string VersionText { get { return "WKSR " + _version + (_endpoint.Custom ? " TEST" : ""); } }
        /// The installed version as cards show it - no build-flavour suffix.
        public string VersionNumber { get { return _version; } }

        public ConsoleCard Selected
        {
            get { return _selected; }
            set
            {
                // Set returns false when the card did not change, and then the dependent selection
                // flags are not raised.
                if (!Set(ref _selected, value, "Selected"))
                    return;
                Raise("IsFindSelected"); Raise("IsJoinSelected"); Raise("IsLobbySelected"); Raise("IsRankedSoloSelected"); Raise("IsUnrankedSoloSelected"); Raise("IsReplaysSelected");
            }
        }
        public bool IsFindSelected { get { return _selected == ConsoleCard.Find; } }
        public bool IsJoinSelected { get { return _selected == ConsoleCard.Join; } }
        public bool IsLobbySelected { get { return _selected == ConsoleCard.Lobby; } }

        public string BansText { get { return _bansText; } private set { Set(ref _bansText, value, "BansText"); } }

        public bool SteamAvailable { get { return _steamAvailable; } private set { Set(ref _steamAvailable, value, "SteamAvailable"); } }
        public bool SteamLinked
        {
            get { return _steamLinked; }
            // SteamButtonText is raised only on an actual change of the linked flag.
            private set { if (Set(ref _steamLinked, value, "SteamLinked")) Raise("SteamButtonText"); }
        }
        public string SteamButtonText { get { return _steamLinked ? "STEAM: LINKED" : "LINK STEAM"; } }

        /// STEAM link state line, already uppercased.
        public string SteamStatus
        {
            get { return _steamStatus; }
            // Null is stored as an empty string, and text is uppercased with the invariant
            // culture.
            private set { Set(ref _steamStatus, (value ?? "").ToUpperInvariant(), "SteamStatus"); }
        }

        /// Connection text line, already uppercased.
        public string Status
        {
            get { return _status; }
            private set { Set(ref _status, (value ?? "").ToUpperInvariant(), "Status"); }
        }

        public Brush StatusBrush
        {
            get { return _statusBrush; }
            private set { Set(ref _statusBrush, value, "StatusBrush"); }
        }

        /// How long the queue has been running, for the second line under the card.
        public string QueueText
        {
            get { return _queueText; }
            private set { Set(ref _queueText, value, "QueueText"); }
        }

        public bool HasMatch
        {
            get { return _hasMatch; }
            private set
            {
                if (!Set(ref _hasMatch, value, "HasMatch"))
                    return;
                // In a match, none of the cards has a job to do - so they disappear and leave the screen nothing to scroll through.
                RaiseCards();
                Raise("ShowLobbyRoom");
            }
        }
        /// <summary>
        /// The cards show only with neither a match nor a lobby, which is why both setters call
        /// RaiseCards.
        /// </summary>
        public bool ShowCards { get { return !_hasMatch && !_hasLobby; } }
        public string OpponentText { get { return _opponentText; } private set { Set(ref _opponentText, value, "OpponentText"); } }
        public string SeedText { get { return _seedText; } private set { Set(ref _seedText, value, "SeedText"); } }
        public string MatchState { get { return _matchState; } private set { Set(ref _matchState, value, "MatchState"); } }
        public string TimerText { get { return _timerText; } private set { Set(ref _timerText, value, "TimerText"); } }
        public bool HasResult { get { return _hasResult; } private set { Set(ref _hasResult, value, "HasResult"); } }
        public string ResultText { get { return _resultText; } private set { Set(ref _resultText, value, "ResultText"); } }
        public Brush ResultBrush { get { return _resultBrush; } private set { Set(ref _resultBrush, value, "ResultBrush"); } }
        public string GameText { get { return _gameText; } private set { Set(ref _gameText, value, "GameText"); } }

        public bool HasLobby
        {
            get { return _hasLobby; }
            private set
            {
                // The rest runs only on a real change. When the lobby closes, the dependents are
                // raised first, then the lobby state and member list are cleared and RaiseLobby
                // refreshes the lobby screen.
                if (!Set(ref _hasLobby, value, "HasLobby"))
                    return;
                Raise("JoinHint");
                RaiseCards();
                Raise("ShowLobbyRoom");
                if (value)
                    return;
                _lobbyState = null;
                LobbyMembers.Clear();
                RaiseLobby();
            }
        }

        // ----- lobby screen ---------------------------------------------------

        public string LobbyCode { get { return _lobbyCode; } private set { Set(ref _lobbyCode, value, "LobbyCode"); } }
        /// <summary>
        /// JoinHint reads _lobbyText, so it is raised whenever the lobby text changes.
        /// </summary>
        public string LobbyText { get { return _lobbyText; } private set { if (Set(ref _lobbyText, value, "LobbyText")) Raise("JoinHint"); } }
        // When there is no lobby, the join card explains what it is for. The lobby screen
        // reports problems through the same field.
        public string JoinHint
        {
            get
            {
                // Lobby text replaces the help text only while no lobby is open. So a close reason
                // set right after HasLobby = false shows up on the join card.
                return !string.IsNullOrEmpty(_lobbyText) && !_hasLobby
                    ? _lobbyText
                    : "Paste the code your friend sent you and press JOIN. Friendly matches do not change ratings.";
            }
        }
        public string JoinCode { get { return _joinCode; } set { Set(ref _joinCode, value, "JoinCode"); } }
        /// <summary>
        /// Shows "COPIED!" until _copiedUntil passes, compared against UTC time.
        /// </summary>
        public string CopyText { get { return DateTime.UtcNow < _copiedUntil ? "COPIED!" : "COPY CODE"; } }

        /// <summary>
        /// A rating of 0 counts as unrated: it shows "----" with an empty record. Otherwise the
        /// number is formatted with the invariant culture.
        /// </summary>
        public string RatingText { get { return _rating == 0 ? "----" : _rating.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
        public string RecordText { get { return _rating == 0 ? "" : _wins + "W  " + _losses + "L"; } }

        /// <summary>
        /// Stops the timer first, then disposes voice, stops the server link if there is one, and
        /// stops the mod.
        /// </summary>
        public void Shutdown()
        {
            _timer.Stop();
            _voice.Dispose();
            if (_server != null)
                _server.Stop();
            _mod.Stop();
        }

        /// <summary>
        /// Does nothing while a link exists. The current name is saved before the link is built.
        /// The hello is passed as a delegate, so its fields are read when the link invokes it, not
        /// here.
        /// </summary>
        private void ConnectToServer()
        {
            if (_server != null)
                return;
            _refusedStatus = null;
            _settings.Name = _playerName;
            _settings.Save();
            _server = NewLink(() => new ClientHello
            {
                PlayerId = _settings.PlayerId,
                Token = _settings.TokenBytes(),
                Name = HelloName(),
                ClientVersion = _version,
                GameConnected = _mod.Connected
            });
            // A null link leaves _server null, so IsOffline stays true and a later call can try
            // again.
            if (_server == null)
                return;           // there is nothing to connect over yet
            _server.Received += OnServerThread;
            // State changes are marshalled onto the UI dispatcher before OnLinkState runs.
            _server.StateChanged += (state, reason) => _ui.BeginInvoke(new Action(() => OnLinkState(state, reason)));
            _server.Start();
            Raise("IsOffline");
        }

        private IServerLink NewLink(Func<ClientHello> hello)
        {
            // In Steam mode the link comes from NewSteamLink; otherwise it is a ServerConnection
            // built from the endpoint's host, port and TLS flag.
            return SteamMode ? NewSteamLink(hello) : new ServerConnection(_endpoint.Host, _endpoint.Port, _endpoint.Tls, hello);
        }

        /// <summary>
        /// _server is nulled before OnLinkState runs, so the status reads "Offline" rather than
        /// "Offline - retrying", unless a refusal status is set.
        /// </summary>
        private void Disconnect()
        {
            if (_server == null)
                return;
            _server.Stop();
            _server = null;
            OnLinkState(LinkState.Disconnected, "");   // clear the lobby, adverts, voice etc. right away
            Raise("IsOffline");
        }

        /// <summary>The name box was committed: validate it and, if it actually changes, reconnect under it.</summary>
        public void CommitName()
        {
            // Writes the trimmed name back to the box when trimming changed it.
            string name = (_playerName ?? "").Trim();
            if (name != _playerName)
                PlayerName = name;
            // Returns when renaming is off, or when the name matches the saved one while
            // connected. Offline with an unchanged name, it still goes on to connect.
            if (!_canRename || (name == _settings.Name && _server != null))
                return;
            // A name shorter than 2 characters is rejected, and the box is put back to the saved
            // name.
            if (name.Length < 2)
            {
                Log("Names need at least 2 characters.");
                PlayerName = _settings.Name;
                return;
            }
            _settings.Name = name;
            _settings.Save();
            Log("Name changed to " + name + ". Reconnecting...");
            // The link is rebuilt after the name was saved, so the new hello is produced under the
            // new name.
            Disconnect();
            ConnectToServer();
        }


        /// <summary>
        /// Runs on the UI thread, both through the StateChanged handler and from Disconnect
        /// directly.
        /// </summary>
        private void OnLinkState(LinkState state, string reason)
        {
            _link = state;
            switch (state)
            {
                case LinkState.Connecting:
                    Status = "Connecting...";
                    StatusBrush = Theme.Warn;
                    _phase = ClientPhase.Connecting;
                    break;
                case LinkState.Connected:
                    Status = OnlineText();
                    StatusBrush = Theme.Good;
                    // A match phase survives reconnects, so only the non-match phases follow the
                    // link.
                    if (_phase != ClientPhase.InMatch)
                        _phase = ClientPhase.Idle;
                    break;
                default:
                    // A refusal message, if set, wins. Otherwise the text depends on whether a
                    // link object still exists and will retry.
                    Status = _refusedStatus ?? (_server == null ? "Offline" : "Offline - retrying");
                    StatusBrush = Theme.Bad;
                    if (_phase != ClientPhase.InMatch)
                        _phase = ClientPhase.Offline;
                    QueueText = "";
                    // The reason is logged only if it is non-empty and no refusal status already
                    // explains the loss.
                    if (!string.IsNullOrEmpty(reason) && _refusedStatus == null)
                        Log(reason);
                    // Stats come from the server, so a lost connection must not leave the mod answering to state that is now out of date.
                    OnServerLost();
                    _voice.Disconnect();        // the voice server is gone too - stop talking to it
                    _voiceAvailable = false;
                    RaiseVoice();
                    // An open lobby is gone too: the server holds it, and with the connection away the button would do nothing.
                    if (_hasLobby)
                    {
                        HasLobby = false;
                        LobbyText = "Your lobby closed because the connection to the server was lost.";
                    }
                    // Set after the close message, so a pending join's waiting text replaces it.
                    if (_pendingJoin != 0)
                        LobbyText = "Waiting for the server connection to join the lobby...";
                    if (_watching != null)
                        OnSpectateEnd(new SpectateEnd { MatchId = _watching.MatchId, Reason = "Spectating stopped: the connection to the server was lost." });
                    // The Steam hook runs last, after the lobby, voice and spectating have been
                    // cleared.
                    OnLinkLostEdition();
                    break;
            }
            UpdateFindTitle();
            PushStatus();
        }

        /// <summary>The opponent's ghost is pushed to the mod from the socket thread, not via the dispatcher.
        /// Every other message is handed to the UI thread.</summary>
        private void OnServerThread(Message message)
        {
            // Ghost states skip Dispatch entirely: they are dropped while practising, and
            // otherwise they set the voice source and go to the mod from the socket thread.
            if (message is OpponentState ghost)
            {
                if (_practice == null)
                {
                    _voice.SetSource(ghost);   // whose voice the spatial feed plays
                    ToMod(message);
                }
                return;
            }
            // BeginInvoke queues the message without waiting, so the socket thread is not blocked
            // by UI work.
            _ui.BeginInvoke(new Action(() => OnServerMessage(message)));
        }

        private void OnServerMessage(Message message)
        {
            // Only the message types listed in IsMatchMessage are dropped; lobby, chat and other
            // messages still reach Dispatch during practice.
            if (_practice != null && IsMatchMessage(message))      // while practising, the server knows nothing
                return;                            // about the run - its OpponentSplit would show up in
                                                   // the solo split table, and its MatchResult would end it
            Dispatch(message);
        }

        private static bool IsMatchMessage(Message message)
        {
            return message is MatchFound || message is MatchStart || message is OpponentSplit
                || message is OpponentAttempt || message is OpponentFinished
                || message is MatchPaused || message is MatchResumed || message is BanState || message is MatchResult
                || message is OpponentState || message is MatchRoster;
        }

        /// <summary>
        /// Routes one message by its runtime type to its handler; the first matching branch
        /// returns. A message of a type not listed falls through with no effect.
        /// </summary>
        private void Dispatch(Message message)
        {
            // When RouteWatched reports the message as handled, none of the branches below run.
            if (RouteWatched(message))
                return;
            var welcome = message as ServerWelcome;
            if (welcome != null)
            {
                _welcomeName = welcome.Name;
                // A fresh connection starts without the features the server announces later.
                _lobbyBrowser = false;
                _chatTypingKnown = false;   // a feature note this connection has not had yet does not count
                _typingSent = false;
                _lobbySegments = false;
                _playerList = false;
                _spectateKnown = false;
                // A reconnect ends the watch on the spot, instead of leaving it to time out.
                if (_watching != null)
                    OnSpectateEnd(new SpectateEnd { MatchId = _watching.MatchId, Reason = "Spectating stopped: the connection to the server was lost." });
                // Whatever was last open here is gone with the server connection that made it.
                if (_watchedLobby != null && !SteamMode)
                    _pendingWatch = _watchedLobby.LobbyId;
                _watchedLobby = null;
                // The server owns names: adopt the canonical one and remember it.
                if (welcome.Name.Length > 0 && welcome.Name != _settings.Name)
                {
                    _settings.Name = welcome.Name;
                    _settings.Save();
                    PlayerName = welcome.Name;
                }
                _rating = welcome.Rating;
                _wins = welcome.Wins;
                _losses = welcome.Losses;
                SteamAvailable = welcome.SteamAvailable;
                SteamLinked = welcome.SteamLinked;
                _steamRequired = welcome.SteamRequiredForRanked;
                // Empty when Steam is unavailable or already linked; otherwise the text says
                // whether ranked play needs it.
                SteamStatus = !welcome.SteamAvailable ? ""
                    : welcome.SteamLinked ? ""                          // the badge says it already
                    : welcome.SteamRequiredForRanked ? "Needed for ranked" : "Optional";
                _playersOnline = welcome.PlayersOnline;
                Status = OnlineText();
                Raise("RatingText");
                Raise("RecordText");
                PushStatus();
                if (!SteamMode)
                    Log("Connected to the match server as " + welcome.Name + ".");
                else
                    Log(_host != null ? "Your lobby is starting..." : "Connected to the lobby's host as " + welcome.Name + ".");
                // The identity message waits until the server knows them - an old one rejects unknown types.
                _steamIdentitySent = false;
                _playersQueued = welcome.PlayersQueued;
                OnWelcomeChat();
                _verdictBeforeList = _gameMods != null;
                SendModsToServer();
                // An automatic search fires once, and only from the Idle phase; the flag is
                // cleared before ToggleSearch runs.
                if (_autoSearch && _phase == ClientPhase.Idle)
                {
                    _autoSearch = false;
                    ToggleSearch();
                }
                // Accepting an invitation finishes here, after the name is known.
                if (_pendingJoin != 0 && _phase != ClientPhase.InMatch)
                    SendLobbyJoin(_pendingJoin);
                _pendingJoin = 0;
                SendPendingWatch();
                OnWelcomedEdition();
                return;
            }
            var created = message as LobbyCreated;
            if (created != null) { OnLobbyCreated(created); return; }
            var features = message as ServerFeatures;
            if (features != null)
            {
                OnServerFeatures(features);
                _chatTypingKnown = features.ChatTyping;
                _lobbySegments = features.LobbySegments;
                _playerList = features.PlayerList;
                _spectateKnown = features.Spectate;
                Raise("HasLobbySegments");
                return;
            }
            var spectateStart = message as SpectateStart;
            if (spectateStart != null) { OnSpectateStart(spectateStart); return; }
            var spectateEnd = message as SpectateEnd;
            if (spectateEnd != null) { OnSpectateEnd(spectateEnd); return; }
            var count = message as SpectatorCount;
            if (count != null) { ToMod(count); return; }
            var watched = message as WatchedLobby;
            if (watched != null) { OnWatchedLobby(watched); return; }
            var opponentEvent = message as OpponentEvent;
            if (opponentEvent != null) { ToMod(opponentEvent); return; }
            var online = message as OnlineList;
            if (online != null) { OnOnlineList(online); return; }
            var profile = message as Profile;
            if (profile != null) { OnProfile(profile); return; }
            var typing = message as ChatTypingNote;
            if (typing != null) { OnTypingNote(typing); return; }
            var openLobbies = message as LobbyList;
            if (openLobbies != null) { OnLobbyList(openLobbies); return; }
            var lobbyState = message as LobbyState;
            if (lobbyState != null) { OnLobbyState(lobbyState); return; }
            var last = message as LastStanding;
            if (last != null)
            {
                // Applied only when the id matches the current match; otherwise the message is
                // ignored.
                if (_match != null && last.MatchId == _match.MatchId)
                {
                    ToMod(last);
                    _lastStanding = true;
                    Raise("ForfeitText");
                    MatchState = "Last one standing";
                    Log("Everyone else is out: you are the last one standing. Keep running, or end your run (" + KeyNames.Name(_keys.EndRun) + " in the game).");
                }
                return;
            }
            var closed = message as LobbyClosed;
            if (closed != null)
            {
                // Only our own lobby's close counts. HasLobby = false clears the lobby state
                // first, and the reason then shows in JoinHint because no lobby is open.
                if (closed.LobbyId == _lobbyId)
                {
                    HasLobby = false;
                    LobbyText = closed.Reason;
                    Log(closed.Reason);
                    OnLobbyClosedEdition();
                }
                return;
            }
            var roster = message as MatchRoster;
            if (roster != null) { OnRoster(roster); return; }
            var chat = message as ChatMessage;
            if (chat != null) { OnChat(chat); return; }
            var voiceHello = message as VoiceHello;
            if (voiceHello != null)
            {
                // A port of 0 marks voice as unavailable, though the voice client still gets the
                // hello. The saved enabled setting is sent back only if a link exists.
                _voiceAvailable = voiceHello.Port > 0;
                _voice.Connect(voiceHello, _endpoint.Host);
                _server?.Send(new VoiceState { Enabled = _settings.VoiceEnabled });
                RaiseVoice();
                return;
            }
            var voicePeers = message as VoicePeers;
            if (voicePeers != null) { _voice.SetPeers(voicePeers); return; }
            var status = message as ServerStatus;
            if (status != null) { OnServerStatus(status); return; }
            var page = message as BoardPage;
            if (page != null) { OnBoardPage(page); return; }
            var replayChunk = message as ReplayChunk;
            if (replayChunk != null) { OnReplayChunk(replayChunk); return; }
            var boardNote = message as BoardNote;
            if (boardNote != null) { OnBoardNote(boardNote); return; }
            var modVerdict = message as ModVerdict;
            if (modVerdict != null) { OnModVerdict(modVerdict); return; }
            var modsPage = message as ModsPage;
            if (modsPage != null) { OnModsPage(modsPage); return; }
            var queueStatus = message as QueueStatus;
            if (queueStatus != null)
            {
                // Queue updates are ignored during a match, so they cannot move the phase out of
                // InMatch.
                if (_phase != ClientPhase.InMatch)
                {
                    // An update says how long we have already waited - start the clock where it is.
                    if (queueStatus.Queued && _phase != ClientPhase.Searching)
                        _searchStarted = DateTime.UtcNow - TimeSpan.FromSeconds(queueStatus.WaitSeconds);
                    _phase = queueStatus.Queued ? ClientPhase.Searching : ClientPhase.Idle;
                    UpdateFindTitle();
                    if (!queueStatus.Queued)
                        QueueText = "";
                }
                return;
            }
            var found = message as MatchFound;
            if (found != null) { OnMatchFound(found); return; }
            var start = message as MatchStart;
            if (start != null) { OnMatchStart(start); return; }
            var ghost = message as OpponentState;
            if (ghost != null)
            {
                ToMod(ghost);
                return;
            }
            var split = message as OpponentSplit;
            if (split != null) { OnOpponentSplit(split); return; }
            var attempt = message as OpponentAttempt;
            if (attempt != null) { OnOpponentAttempt(attempt); return; }
            var opponentDone = message as OpponentFinished;
            if (opponentDone != null) { OnOpponentFinished(opponentDone); return; }
            var paused = message as MatchPaused;
            if (paused != null) { OnMatchPaused(paused); return; }
            var bans = message as BanState;
            if (bans != null) { OnBanState(bans); return; }
            var linkUrl = message as SteamLinkUrl;
            if (linkUrl != null) { OnSteamLinkUrl(linkUrl); return; }
            var linkDone = message as SteamLinkResult;
            if (linkDone != null) { OnSteamLinkResult(linkDone); return; }
            var resumed = message as MatchResumed;
            if (resumed != null) { OnMatchResumed(resumed); return; }
            var matchResult = message as MatchResult;
            if (matchResult != null) { OnMatchResult(matchResult); return; }
            var pong = message as Pong;
            if (pong != null) { OnPong(pong); return; }
            var error = message as ErrorMessage;
            if (error != null) { OnServerError(error); return; }
        }

        /// <summary>Which segment a match is for, as a prefix for the race text.</summary>
        private static string SegmentTag(MatchFound found)
        {
            // An empty segment name gives no prefix; otherwise the tag reads the name followed by
            // " SEGMENT  -  ".
            string name = Segments.Name(found.Segment);
            return name.Length > 0 ? name + " SEGMENT  -  " : "";
        }
    }
}
