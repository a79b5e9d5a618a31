/*
 * Holds a race server's state in memory and applies its rules. A connection first signs in with a
 * hello. After that, each message is dispatched by type to a handler that changes players, the
 * ranked queue, lobbies, matches, chat or spectator audiences, and answers through the players'
 * connections. The host calls OnMessage and OnDisconnected as traffic arrives and calls Tick
 * regularly. Tick drives the time-based rules from the injected clock: ban turns, ready checks,
 * grace periods, settle windows, lobby expiry, matchmaking, status broadcasts and store flushes.
 * Players, lobbies and matches point at each other, and the handlers keep both ends of each link
 * in step. Several members near the end answer with fixed values or do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using WKRace.Protocol;

namespace WKRace.Server
{
    /// <summary>
    /// The server's state and rules, kept apart from sockets and threads: time comes from a clock function
    /// and clients through <see cref="IConnection"/>, so it can be driven by a fake clock and in-memory
    /// connections.
    /// </summary>
    public sealed partial class ServerCore
    {
        /// <summary>
        /// The refusal text for features this server turns down. RankedModsRefusal returns it for
        /// every player, and HandleSoloStart sends it back as an error.
        /// </summary>
        const string OfficialOnly = "That needs the match server (CONNECT): Steam lobbies only have lobbies and unranked runs.";
        /// <summary>
        /// Intervals read by Tick. Queued players hear their wait every 5 s. The online and queued
        /// counts are compared every 3 s, and rebroadcast when they change or at least every 30 s.
        /// The player store is flushed every 30 s.
        /// </summary>
        const int QueueStatusIntervalMs = 5000;
        const int ServerStatusCheckMs = 3000;
        const int ServerStatusRepeatMs = 30000;
        const int StoreFlushIntervalMs = 30000;

        /// <summary>
        /// Only connections that passed HandleHello are keys here. OnMessage treats any other
        /// connection as unauthenticated and expects a ClientHello from it. OnlineCount is the size
        /// of this map.
        /// </summary>
        readonly Dictionary<IConnection, Player> _byConnection = new Dictionary<IConnection, Player>();
        /// <summary>
        /// Players by id. An entry can outlive its connection: OnDisconnected keeps it while the
        /// player's match runs or a result waits in PendingResult. A reconnecting hello then finds
        /// the same Player with its Match, Lobby and Tag.
        /// </summary>
        readonly Dictionary<Guid, Player> _players = new Dictionary<Guid, Player>();
        /// <summary>
        /// Kept in join order. Matchmake tries pairs from the front, so among compatible candidates
        /// the earliest entry is paired first. Each entry is also linked from Player.Queue, and
        /// RemoveFromQueue clears both sides.
        /// </summary>
        readonly List<QueueEntry> _queue = new List<QueueEntry>();
        /// <summary>
        /// Live matches by id. This includes a decided duel whose winner still runs
        /// (Match.Survivor). Complete, CompleteParty and EndSurvivor remove entries.
        /// </summary>
        readonly Dictionary<Guid, Match> _matches = new Dictionary<Guid, Match>();
        /// <summary>
        /// Lobbies by their random code. HandleLobbyCreate draws codes until it finds one that is
        /// not a key here, so a code is unique among open lobbies.
        /// </summary>
        readonly Dictionary<uint, Lobby> _lobbies = new Dictionary<uint, Lobby>();
        /// <summary>
        /// Recent lines of the Global room, replayed to players who add the room. PruneChat caps
        /// the list at 300 lines and one day of age.
        /// </summary>
        readonly List<ChatMessage> _globalChat = new List<ChatMessage>();
        readonly ServerOptions _options;
        readonly PlayerStore _store;
        readonly MatchLog _matchLog;
        readonly Func<long> _now;
        readonly Action<string> _log;

        /// <summary>
        /// Clock readings of Tick's last periodic jobs. They start at 0, so each job runs on the
        /// first Tick whose clock reading reaches its interval.
        /// </summary>
        long _lastQueueStatusMs;
        long _lastStatusCheckMs, _lastStatusSentMs;
        /// <summary>
        /// -1 never equals a count, so the first status check always sees a change and broadcasts.
        /// </summary>
        int _lastStatusOnline = -1, _lastStatusQueued = -1;
        long _lastFlushMs;
        /// <summary>
        /// The last Player.Tag handed out. Pre-increment makes the first tag 1, which leaves 0 free
        /// to mean "no player" in a SpectateRequest.
        /// </summary>
        uint _lastTag;
        /// <summary>
        /// Connections refused for a protocol version mismatch. A later message from one of them is
        /// dropped silently instead of drawing a Violation. OnDisconnected removes the entry.
        /// </summary>
        readonly HashSet<IConnection> _refused = new HashSet<IConnection>();
        /// <summary>
        /// For each remote address, the times new players were created from it, oldest first.
        /// RegistrationRefusal and PruneRegistrations drop times older than RegistrationWindowMs.
        /// </summary>
        readonly Dictionary<string, Queue<long>> _registrations =
            new Dictionary<string, Queue<long>>();
        long _lastRegistrationPruneMs;
        /// <summary>
        /// Keyed by BuildPair of two game builds. Slot [0] counts matches where both made the same
        /// world, slot [1] matches where the worlds differed.
        /// </summary>
        readonly Dictionary<string, int[]> _buildPairs = new Dictionary<string, int[]>();

        static readonly string ServerVersion =
            (typeof(ServerCore).Assembly.GetName().Version ?? new Version(0, 0, 0)).ToString(3);

        /// <summary>The exact text of the protocol-violation close: clients match on it.</summary>
        public const string ViolationReason = "protocol violation";
        /// <summary>
        /// 24 h: 24 × 60 × 60 × 1000 = 86,400,000 ms.
        /// </summary>
        const long RegistrationWindowMs = 24 * 60 * 60 * 1000;

        /// <summary>
        /// How many different worlds it takes before two game builds are no longer matched with each other.
        /// </summary>
        const int DifferentWorldsBeforeSplit = 2;

        /// <summary>
        /// The 1.5 s margin that MinGameMs and MaxGameMs add or take off.
        /// </summary>
        const int MaxLatencyAllowanceMs = 1500;
        const int SplitFutureToleranceMs = 1500;

        /// <summary>How far a reported game timer may run ahead of the server's race clock: three times it, plus 1.5 s.</summary>
        const int MaxTimerFactor = 3;
        /// <summary>How far a finish timer may lag behind the server's race clock: 15 % of it, less 1.5 s.</summary>
        const int MinTimerPercent = 15;

        /// <summary>The racer number a roster carries for someone who is only watching.</summary>
        internal const byte SpectatorRacer = 255;

        /// <summary>Artifact ban turns in a match: one for each player.</summary>
        const int TurnsPerMatch = 2;

        /// <summary>
        /// Chat limits. Lines inside a 5 s window count against ChatLinesPer5Seconds, and tripping
        /// the limit silences the sender for 5 s. Stored rooms keep at most 300 lines, none older
        /// than a day, and the last 150 are replayed. "Typing" notices go out at most every 400 ms
        /// per player.
        /// </summary>
        const long ChatWindowMs = 5000;
        const int ChatSilenceMs = 5000;
        const long ChatKeepMs = 24 * 60 * 60 * 1000;
        const int ChatKeepLines = 300;
        const int ChatHistoryLines = 150;
        const int TypingIntervalMs = 400;

        /// <summary>
        /// Minimum client versions for optional features, compared with BuildTag.AtLeast. Older
        /// clients are left out of ServerFeatures flags, typing notices, segment lobbies,
        /// LastStanding and spectator counts.
        /// </summary>
        const string BrowserVersion = "0.9.6";
        internal const string TypingVersion = "0.9.6";
        internal const string SegmentsVersion = "0.9.6";
        internal const string PlayerListVersion = "0.9.6";
        /// <summary>
        /// Minimum gap between lobby list answers to one player. A request inside the gap gets no
        /// reply.
        /// </summary>
        const int LobbyListIntervalMs = 1500;
        internal const string KeepRunningVersion = "0.9.6";
        /// <summary>
        /// Minimum gaps between counted RunNotes from one player: one finished run per minute and
        /// one restart per second. Notes inside a gap are dropped.
        /// </summary>
        const int RunNoteFinishGapMs = 60000;
        const int RunNoteRestartGapMs = 1000;
        internal const string SpectateVersion = "0.9.6";
        /// <summary>
        /// Run events. Each slot keeps its last 400 for watchers who arrive later, and a player may
        /// send at most 40 within any 5 s.
        /// </summary>
        const int MaxKeptEvents = 400;
        const int EventWindowMs = 5000;
        const int MaxEventsPerWindow = 40;

        /// <summary>
        /// nowMs supplies the milliseconds that every deadline is measured in. A null log becomes a
        /// no-op, so call sites never have to check it.
        /// </summary>
        public ServerCore(ServerOptions options, PlayerStore store, MatchLog matchLog, Func<long> nowMs, Action<string> log)
        {
            _options = options;
            _store = store;
            _matchLog = matchLog;
            _now = nowMs;
            _log = log ?? (_ => { });
        }

        public int OnlineCount => _byConnection.Count;
        public int QueuedCount => _queue.Count;
        public int ActiveMatchCount => _matches.Count;

        // ------------------------------------------------------------------ input

        public void OnMessage(IConnection conn, Message message)
        {
            // An unknown connection may send only ClientHello. Anything else is a violation,
            // except from a connection already refused for its version: that message is ignored,
            // so the connection is not closed a second time.
            if (!_byConnection.TryGetValue(conn, out var player))
            {
                if (!(message is ClientHello hello))
                {
                    if (!_refused.Contains(conn))
                        Violation(conn, "Expected hello");
                    return;
                }
                HandleHello(conn, hello);
                return;
            }

            // Solo runs come first: what a solo run handles itself goes there, everything else falls
            // through to the handling below.
            if (player.Solo != null && RouteSolo(player, message))
                return;

            // Each message type goes to its handler, and a type without a case closes the
            // connection as a violation. Handlers take the Player rather than the connection, so
            // they keep working after a reconnect has swapped Player.Conn.
            switch (message)
            {
                case Ping ping:
                    // The client's own timestamp comes back next to the server clock, so the
                    // client can pair the reply with its ping and read server time.
                    conn.Send(new Pong { ClientTimeMs = ping.ClientTimeMs, ServerTimeMs = _now() });
                    break;
                case QueueJoin join:
                    HandleQueueJoin(player, join);
                    break;
                case SoloStart start:
                    HandleSoloStart(player, start);
                    break;
                case BoardRequest request:
                    HandleBoardRequest(player, request);
                    break;
                case ReplayRequest request:
                    HandleReplayRequest(player, request);
                    break;
                case LoadedMods loaded:
                    HandleLoadedMods(player, loaded);
                    break;
                case ModsRequest request:
                    HandleModsRequest(player, request);
                    break;
                case ModMark mark:
                    HandleModMark(player, mark);
                    break;
                case PracticeRestart restart:
                    RestartEndedSolo(player, restart);
                    break;
                case QueueLeave _:
                    RemoveFromQueue(player);
                    // The reply is always "not queued", even when the player was not queued, so
                    // the client's view settles either way.
                    player.Send(new QueueStatus { Queued = false, PlayersQueued = _queue.Count });
                    break;
                case MatchReady ready:
                    HandleLoaded(player, ready);
                    break;
                case PlayerReady ready:
                    HandlePlayerReady(player, ready);
                    break;
                case LobbyStart _:
                    HandleLobbyStart(player);
                    break;
                case ChatSend chat:
                    HandleChat(player, chat);
                    break;
                case ChatJoin chatJoin:
                    HandleChatJoin(player, chatJoin);
                    break;
                case ChatTyping typing:
                    HandleChatTyping(player, typing);
                    break;
                case EndRun endRun:
                    HandleEndRun(player, endRun);
                    break;
                case LobbyOptions options:
                    HandleLobbyOptions(player, options);
                    break;
                case OnlineListRequest request:
                    HandleOnlineListRequest(player, request);
                    break;
                case ProfileRequest profile:
                    HandleProfileRequest(player, profile);
                    break;
                case RunNote note:
                    HandleRunNote(player, note);
                    break;
                case SpectateRequest request:
                    HandleSpectateRequest(player, request);
                    break;
                case SpectateStop _:
                    HandleSpectateStop(player);
                    break;
                case RunEvent e:
                    HandleRunEvent(player, e);
                    break;
                case VoiceState voice:
                    HandleVoiceState(player, voice);
                    break;
                case PlayerState state:
                    HandleState(player, state);
                    break;
                case SplitReached split:
                    HandleSplit(player, split);
                    break;
                case AttemptStarted attempt:
                    HandleAttempt(player, attempt);
                    break;
                case PlayerFinished finished:
                    HandleFinished(player, finished);
                    break;
                case PlayerForfeit _:
                    HandleForfeit(player);
                    break;
                case PlayerDied died:
                    HandleDied(player, died);
                    break;
                case LobbyCreate create:
                    HandleLobbyCreate(player, create);
                    break;
                case LobbyJoin join:
                    HandleLobbyJoin(player, join);
                    break;
                case LobbyCancel _:
                    HandleLobbyCancel(player);
                    break;
                case LobbyVisibility visibility:
                    HandleLobbyVisibility(player, visibility);
                    break;
                case LobbyListRequest _:
                    HandleLobbyListRequest(player);
                    break;
                case BanReady ready:
                    HandleBanReady(player, ready);
                    break;
                case BanPick pick:
                    HandleBanPick(player, pick);
                    break;
                case SteamLinkStart _:
                    HandleSteamLinkStart(player);
                    break;
                case SteamIdentity identity:
                    HandleSteamIdentity(player, identity);
                    break;
                case GameStatus status:
                    // Whether the player's game is running. From the countdown on, IsPresent
                    // requires it, so a change here can pause or resume a duel through
                    // UpdatePresence.
                    player.GameConnected = status.Connected;
                    if (player.Match != null) UpdatePresence(player.Match);
                    break;
                default:
                    Violation(conn, $"Unexpected message {message.Type}");
                    break;
            }
        }

        /// <summary>
        /// Detaches a closed connection from its player. Watching, voice and the queue end at once,
        /// and so does the lobby seat outside a match. In a running match the player is only marked
        /// away; Tick's CheckAway turns that into a forfeit or an out once the reconnect grace runs
        /// out. The Player leaves _players only when nothing will need it on return.
        /// </summary>
        public void OnDisconnected(IConnection conn)
        {
            // This runs before the lookup because a refused connection never reached
            // _byConnection.
            _refused.Remove(conn);
            if (!_byConnection.TryGetValue(conn, out var player)) return;
            _byConnection.Remove(conn);
            // A newer connection for this player already replaced it; this one just closed late.
            if (player.Conn != conn) return;

            EndSolo(player, "disconnected");

            player.Conn = null;
            player.PendingMods = null;
            StopWatching(player, null);
            StopWatchingLobby(player);
            DropVoice(player);
            RemoveFromQueue(player);
            // A lobby member who is in a match keeps the seat. ReturnToLobby drops them after the
            // match if they have not come back.
            if (player.Match == null) LeaveLobby(player, null);

            var match = player.Match;
            // A survivor has already won, so leaving ends the post-win run immediately instead of
            // waiting out a grace period.
            if (match != null && SurvivorOf(match, player) != null)
            {
                // Winner who walked off: the run simply ends there.
                EndSurvivor(match, "left after the win");
                if (player.PendingResult == null)
                    _players.Remove(player.Id);
                return;
            }
            if (match != null && match.Phase != MatchPhase.Completed)
            {
                UpdatePresence(match);
                return;                  // the match's own timers handle the grace period and forfeits
            }
            // Keeping the player while a result is pending lets HandleHello find it again and
            // deliver that result on the next sign-in.
            if (player.PendingResult == null)
                _players.Remove(player.Id);
        }

        // ------------------------------------------------------------------ time

        public void Tick()
        {
            // One clock reading serves the whole tick. Match deadlines run first, then expiries,
            // then pairing. Matchmake also runs on every QueueJoin; calling it here lets pairs
            // form as rating windows widen with waiting time.
            long now = _now();
            TickMatches(now);
            TickSurvivors(now);
            TickSolo(now);
            TickLobbyWatchers();
            ExpireLobbies(now);
            Matchmake();

            // Every 5 s, each queued player hears the queue size and their own wait.
            if (now - _lastQueueStatusMs >= QueueStatusIntervalMs)
            {
                _lastQueueStatusMs = now;
                foreach (var entry in _queue)
                    SendQueueStatus(entry, now);
            }

            // The counts are checked every 3 s. A status goes out when they moved, or when 30 s
            // have passed since the last broadcast. With nothing changing, that is about every
            // tenth check.
            if (now - _lastStatusCheckMs >= ServerStatusCheckMs)
            {
                _lastStatusCheckMs = now;
                bool changed = _byConnection.Count != _lastStatusOnline || _queue.Count != _lastStatusQueued;
                if (changed || now - _lastStatusSentMs >= ServerStatusRepeatMs)
                    BroadcastStatus(now);
            }

            if (now - _lastFlushMs >= StoreFlushIntervalMs)
            {
                _lastFlushMs = now;
                _store.Flush();
            }

            // Once an hour, addresses whose registrations have all left the 24 h window are
            // forgotten, so one-off addresses do not accumulate.
            if (now - _lastRegistrationPruneMs >= 60 * 60 * 1000)
            {
                _lastRegistrationPruneMs = now;
                PruneRegistrations(now);
            }
        }

        public void FlushStore() => _store.Flush();

        /// <summary>
        /// Closes every client, telling it why, and writes the player file, so a shutdown ends cleanly
        /// instead of the server just vanishing.
        /// </summary>
        public void Shutdown()
        {
            // The loop walks a copy of the keys, so any change to _byConnection caused by closing
            // a connection does not break it. Each client gets the shutdown error before its
            // close.
            foreach (var conn in _byConnection.Keys.ToArray())
            {
                conn.Send(new ErrorMessage(ErrorCode.ServerShuttingDown, "Server is shutting down"));
                conn.Close("shutdown");
            }
            _store.Flush();
        }

        // ------------------------------------------------------------------ hello

        /// <summary>
        /// Rejecting a connection for doing something it is not allowed to (sending some other message
        /// first) says exactly that and cuts it off with the ViolationReason close.
        /// </summary>
        void Violation(IConnection conn, string text)
        {
            _log($"protocol violation from {LogAddress.Short(conn.RemoteAddress)}: {text}");
            conn.Send(new ErrorMessage(ErrorCode.ProtocolViolation, text));
            conn.Close(ViolationReason);
        }

        /// <summary>
        /// The refusal for a new player on this connection, or null to allow it. Two independent limits:
        /// the size of the player file, and how many new players one address may create a day.
        /// Reconnects are never refused.
        /// </summary>
        string RegistrationRefusal(IConnection conn, long now)
        {
            // MaxPlayers of 0 or less means no cap. Otherwise a full store refuses every new id,
            // whatever the address.
            if (_options.MaxPlayers > 0 && _store.Count >= _options.MaxPlayers)
                return "The server is not accepting new players right now. Try again later.";

            // A per-day limit of 0 or less turns the address check off, and NoteRegistration then
            // records nothing. An address with no history is always allowed.
            if (_options.NewPlayersPerIpPerDay <= 0) return null;
            // Times older than the window are dropped before counting. Example: with a limit of 3
            // and registrations 25 h, 10 h and 1 h ago, the first is dequeued, and the remaining
            // count of 2 is under the limit.
            if (!_registrations.TryGetValue(conn.RemoteAddress, out var times)) return null;
            while (times.Count > 0 && times.Peek() <= now - RegistrationWindowMs) times.Dequeue();
            if (times.Count >= _options.NewPlayersPerIpPerDay)
                return "Too many new players were created from your network today. Use your existing player file, or try again tomorrow.";
            return null;
        }

        /// <summary>
        /// Called only after the refusal check has passed, so a refused attempt does not use up the
        /// address's allowance.
        /// </summary>
        void NoteRegistration(IConnection conn, long now)
        {
            if (_options.NewPlayersPerIpPerDay <= 0) return;
            if (!_registrations.TryGetValue(conn.RemoteAddress, out var times))
                _registrations[conn.RemoteAddress] = times = new Queue<long>();
            times.Enqueue(now);
        }

        ServerStatus CurrentStatus() => new ServerStatus
        {
            PlayersOnline = _byConnection.Count,
            LatestVersion = LatestVersion,
            PlayersQueued = _queue.Count,
        };

        /// <summary>
        /// Records what was sent, so Tick's next check compares against it.
        /// </summary>
        void BroadcastStatus(long now)
        {
            _lastStatusSentMs = now;
            _lastStatusOnline = _byConnection.Count;
            _lastStatusQueued = _queue.Count;
            var status = CurrentStatus();
            foreach (var p in _byConnection.Values) p.Send(status);
        }

        /// <summary>
        /// A configured latest version wins. Without one, the server's own short version is
        /// advertised.
        /// </summary>
        string LatestVersion => string.IsNullOrEmpty(_options.LatestVersion)
            ? BuildTag.ShortVersion(ServerVersion)
            : _options.LatestVersion;

        /// <summary>
        /// Applies the same trimming as RegistrationRefusal to every address. Empty queues are
        /// collected and removed after the loop, because a Dictionary cannot change while it is
        /// enumerated.
        /// </summary>
        void PruneRegistrations(long now)
        {
            var dead = new List<string>();
            foreach (var kv in _registrations)
            {
                while (kv.Value.Count > 0 && kv.Value.Peek() <= now - RegistrationWindowMs)
                    kv.Value.Dequeue();
                if (kv.Value.Count == 0) dead.Add(kv.Key);
            }
            foreach (var ip in dead) _registrations.Remove(ip);
        }

        /// <summary>
        /// Signs a connection in. The checks run in this order: protocol version, player id, name,
        /// then the stored record. A known id needs a matching token and no ban; a new id must pass
        /// the capacity and per-address limits. Only after every check passes is the connection
        /// bound to a Player and marked authenticated. It is then sent the welcome and what it
        /// needs to resume: a pending result, its match, its lobby and that lobby's chat.
        /// </summary>
        void HandleHello(IConnection conn, ClientHello hello)
        {
            // Either side can be the newer one. The text tells an older client to update and
            // reports both protocol numbers to a newer one.
            if (hello.ProtocolVersion != ProtocolConstants.ProtocolVersion)
            {
                conn.Send(new ErrorMessage(ErrorCode.VersionMismatch,
                    hello.ProtocolVersion < ProtocolConstants.ProtocolVersion
                        ? "This server needs a newer WKSR. Update the WKRace mod in your mod manager (WKSR comes with it), then start the game again."
                        : $"This WKSR is newer than the server (protocol {hello.ProtocolVersion}, the server speaks {ProtocolConstants.ProtocolVersion})."));
                // The client still gets its message out; the refusal is marked separately from an orderly
                // close so a later stray message from it is not answered as a protocol violation.
                _refused.Add(conn);
                conn.Close("version mismatch");
                return;
            }
            // Guid.Empty cannot identify a player, so it is treated as a protocol violation.
            if (hello.PlayerId == Guid.Empty)
            {
                Violation(conn, "Missing player id");
                return;
            }

            var now = _now();
            // A null from CleanName means the name was rejected, which ends the sign-in with
            // InvalidName before the store is touched.
            var cleanName = NameSanitizer.CleanName(hello.Name);
            if (cleanName == null)
            {
                conn.Send(new ErrorMessage(ErrorCode.InvalidName, "Pick a name with at least 2 letters or digits."));
                conn.Close("invalid name");
                return;
            }

            // Only a hash of the token is compared and stored. A new record keeps this hash as the
            // player's credential.
            var hash = PlayerStore.HashToken(hello.Token);
            var record = _store.Find(hello.PlayerId);
            if (record == null)
            {
                // The free name is chosen before the refusal check, but nothing is stored until
                // the checks pass.
                cleanName = FreeName(cleanName, null);
                var refusal = RegistrationRefusal(conn, now);
                if (refusal != null)
                {
                    _log($"refused a new player from {LogAddress.Short(conn.RemoteAddress)}: registration limit");
                    conn.Send(new ErrorMessage(ErrorCode.RegistrationLimited, refusal));
                    conn.Close("registration limited");
                    return;
                }
                NoteRegistration(conn, now);
                record = _store.Add(new PlayerRecord
                {
                    Id = hello.PlayerId,
                    Name = cleanName,
                    TokenHash = hash,
                });
                _log($"new player {cleanName} ({hello.PlayerId})");
            }
            else
            {
                // A wrong token for an existing id ends the sign-in. The ban is checked only after
                // the token, so a ban reason is shown only to a client holding that player's
                // token.
                if (!PlayerStore.TokenMatches(record.TokenHash, hash))
                {
                    conn.Send(new ErrorMessage(ErrorCode.BadToken, "This player id belongs to someone else."));
                    conn.Close("bad token");
                    return;
                }
                if (record.Banned)
                {
                    conn.Send(new ErrorMessage(ErrorCode.BadToken, "This player is banned from the server" + (string.IsNullOrEmpty(record.BanReason) ? "." : ": " + record.BanReason)));
                    conn.Close("banned");
                    return;
                }
                // A locked name keeps the stored one whatever the client sends. Otherwise a
                // changed name goes through FreeName, with the player's own record passed as self.
                if (record.Name != cleanName && !record.NameLocked)
                    record.Name = FreeName(cleanName, record);
            }

            // Marked dirty on every sign-in, so the next flush writes LastSeenUnixMs.
            record.LastSeenUnixMs = now;
            _store.MarkDirty(record);

            // Reconnecting: a previous connection for this player may still be waiting out the grace period.
            if (!_players.TryGetValue(record.Id, out var player))
                _players[record.Id] = player = new Player { Record = record, Tag = ++_lastTag };
            // A second sign-in for the same player takes over. The old connection leaves
            // _byConnection first, so its later OnDisconnected finds nothing and leaves the player
            // alone.
            if (player.Conn != null && !ReferenceEquals(player.Conn, conn))
            {
                var old = player.Conn;
                _byConnection.Remove(old);
                old.Send(new ErrorMessage(ErrorCode.ProtocolViolation, "Signed in from another location."));
                old.Close("replaced");
            }
            player.Conn = conn;
            player.InGlobalChat = false;      // every sign-in re-asks; the client re-adds the Global room itself
            player.GameConnected = hello.GameConnected;
            player.ClientVersion = hello.ClientVersion ?? "";
            _byConnection[conn] = player;
            conn.MarkAuthenticated();

            player.Send(new ServerWelcome
            {
                PlayerId = record.Id,
                Name = record.Name,
                Rating = record.Rating,
                Wins = record.Wins,
                Losses = record.Losses,
                ServerTimeMs = now,
                PlayersOnline = _byConnection.Count,
                PlayersQueued = _queue.Count,
                SteamAvailable = SteamEnabled,
                SteamLinked = record.SteamHash != null,
                SteamRequiredForRanked = SteamRequiredForRanked,
            });
            player.Send(CurrentStatus());
            SendFeatures(player);
            SendModVerdict(player);
            // A result produced while the player was offline (Deliver stored it) is shown now and
            // then cleared, so it is shown once.
            if (player.PendingResult != null)
            {
                player.Send(player.PendingResult);
                player.PendingResult = null;
            }
            GiveVoice(player);
            // ResumeMatch also marks the player present again, which can lift a pause in a duel.
            if (player.Match != null)
                ResumeMatch(player);
            // Resends the lobby screen and its stored chat to a player who kept a lobby seat.
            if (player.Lobby != null)
            {
                SendLobbyState(player.Lobby, player, now);
                SendChatHistory(player, player.Lobby.Chat);
            }
            SendVoicePeers(player);
        }

        /// <summary>
        /// The requested name if nobody else has it, otherwise an unused " N" suffix.
        /// </summary>
        string FreeName(string name, PlayerRecord self)
        {
            // When nobody else holds the name, it is returned unchanged.
            if (_store.FindByName(name, self) == null) return name;

            // Renaming back to one of your own old numbered forms keeps that exact name.
            if (self != null
                && self.Name.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(self.Name.Substring(name.Length + 1), out _))
                return self.Name;

            // Tries " 2", " 3" and so on. When stem plus suffix would exceed MaxNameLength, the
            // stem is shortened and trailing spaces are trimmed so the result fits: a name at the
            // limit loses two characters for " 2" and three for " 10". Example: with "Sam" taken
            // and "Sam 2" free, the result is "Sam 2".
            for (int n = 2; n < 100000; n++)
            {
                var suffix = " " + n;
                var stem = name.Length + suffix.Length <= ProtocolConstants.MaxNameLength
                    ? name
                    : name.Substring(0, ProtocolConstants.MaxNameLength - suffix.Length).TrimEnd();
                var candidate = stem + suffix;
                if (_store.FindByName(candidate, self) == null) return candidate;
            }
            // If every suffix up to 99999 is taken, the name comes back as requested.
            return name;
        }

        // ------------------------------------------------------------------ queue

        void HandleQueueJoin(Player player, QueueJoin join)
        {
            // Every refusal comes before any state change, so a refused join leaves the player's
            // lobby and solo run as they were.
            if (player.Match != null)
            {
                player.Send(new ErrorMessage(ErrorCode.AlreadyInMatch, "Finish or forfeit your current match first."));
                return;
            }
            // Already queued (say, a second click): re-answering with "not queued" would silently undo
            // what the player asked for.
            if (player.Queue != null) return;

            if (SteamRequiredForRanked && player.Record.SteamHash == null)
            {
                player.Send(new ErrorMessage(ErrorCode.SteamLinkRequired, "Ranked matches need your Steam account. Start the game through Steam: it links by itself."));
                return;
            }

            // RankedModsRefusal returns OfficialOnly for every player, so a join reaches this
            // gate, gets a not-queued status and the refusal text, and stops here.
            var gate = RankedModsRefusal(player, "Ranked matches");
            if (gate != null)
            {
                player.Send(new QueueStatus { Queued = false, PlayersQueued = _queue.Count });
                player.Send(new ErrorMessage(ErrorCode.ModsNotApproved, gate));
                return;
            }

            // Queuing leaves any lobby and solo run.
            LeaveLobby(player, null);
            EndSolo(player, "queued for a 1v1");
            player.GameBuild = join.GameBuild ?? "";
            var now = _now();
            // The rating is copied at join time. A rating change while the player waits does not
            // move the entry.
            var entry = new QueueEntry { Player = player, Rating = player.Record.Rating, GameBuild = join.GameBuild ?? "", EnqueuedMs = now, LastStatusMs = now };
            player.Queue = entry;
            _queue.Add(entry);
            _log($"{player.Record.Name} queued{(entry.GameBuild.Length > 0 ? " (" + entry.GameBuild + ")" : "")}");
            SendQueueStatus(entry, now);
            // Pairs at once if a compatible player is already waiting, instead of waiting for the
            // next Tick.
            Matchmake();
        }

        void RemoveFromQueue(Player player)
        {
            if (player.Queue == null) return;
            _queue.Remove(player.Queue);
            player.Queue = null;
        }

        void SendQueueStatus(QueueEntry entry, long now)
        {
            // WaitSeconds truncates: a 4.9 s wait reports 4.
            entry.Player.Send(new QueueStatus
            {
                Queued = true,
                PlayersQueued = _queue.Count,
                WaitSeconds = (int)((now - entry.EnqueuedMs) / 1000),
            });
        }

        bool SameBuild(QueueEntry a, QueueEntry b)
        {
            return BuildsPlayTogether(a.GameBuild, b.GameBuild);
        }

        /// <summary>
        /// Orders the two builds ordinally, so both argument orders share one key: ("y", "x") and
        /// ("x", "y") both give "x|y".
        /// </summary>
        static string BuildPair(string a, string b)
        {
            return string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;
        }

        /// <summary>
        /// Builds that differ outside the game part never play together. The same game build, or a
        /// missing game build on either side, always plays. Different game builds play until the
        /// world counts say otherwise: any same-world result keeps them together, and two
        /// different-world results split them. Example: counts [0, 1] still play, [0, 2] do not,
        /// and [1, 5] still do.
        /// </summary>
        bool BuildsPlayTogether(string tagA, string tagB)
        {
            if (!BuildTag.CompatibleBesidesGame(tagA, tagB)) return false;
            var gameA = BuildTag.GameBuild(tagA);
            var gameB = BuildTag.GameBuild(tagB);
            if (gameA.Length == 0 || gameB.Length == 0 || gameA == gameB) return true;
            // Until two different worlds have turned up between a pair, they are expected to play.
            return !_buildPairs.TryGetValue(BuildPair(gameA, gameB), out var seen) || seen[0] > 0 || seen[1] < DifferentWorldsBeforeSplit;
        }

        /// <summary>
        /// Counts for a pair of game builds how often they made the same world ([0]) and how often
        /// different worlds ([1]); BuildsPlayTogether reads it. Equal or unknown builds are not noted.
        /// </summary>
        void NoteWorlds(string tagA, string tagB, bool sameWorld)
        {
            var gameA = BuildTag.GameBuild(tagA);
            var gameB = BuildTag.GameBuild(tagB);
            if (gameA.Length == 0 || gameB.Length == 0 || gameA == gameB) return;
            var key = BuildPair(gameA, gameB);
            if (!_buildPairs.TryGetValue(key, out var seen)) _buildPairs[key] = seen = new int[2];
            seen[sameWorld ? 0 : 1]++;
        }

        /// <summary>
        /// How far apart two queued players may be and still be matched, given how long they have waited.
        /// </summary>
        static int RatingWindow(long waitedMs) => 150 + (int)(waitedMs / 1000) * 25;

        /// <summary>
        /// Pairs queued players greedily until no pair fits. Two entries fit when their rating gap
        /// is within the wider of their two windows and their builds play together. Example:
        /// ratings 1200 and 1500 after waits of 2 s and 6 s give windows of 200 and 300; the gap of
        /// 300 is within 300, so they pair. Each pair starts a ranked duel under the configured
        /// ranked rules.
        /// </summary>
        void Matchmake()
        {
            bool madeAMatch;
            do
            {
                madeAMatch = false;
                var now = _now();
                // After each pair the whole scan restarts, because RemoveAt shifts the indices the
                // loops are using.
                for (int i = 0; i < _queue.Count && !madeAMatch; i++)
                {
                    for (int j = i + 1; j < _queue.Count; j++)
                    {
                        var a = _queue[i];
                        var b = _queue[j];
                        // Both waits count: one-sided matching makes the first person to queue hold out for longer.
                        int window = Math.Max(RatingWindow(now - a.EnqueuedMs), RatingWindow(now - b.EnqueuedMs));
                        if (Math.Abs(a.Rating - b.Rating) <= window && SameBuild(a, b))
                        {
                            // j is removed before i because j > i. Removing i first would shift
                            // j's entry down one place.
                            _queue.RemoveAt(j);
                            _queue.RemoveAt(i);
                            // The queue links are cleared here because the entries were taken out
                            // directly, not through RemoveFromQueue.
                            a.Player.Queue = null;
                            b.Player.Queue = null;
                            CreateMatch(new[] { a.Player, b.Player }, true, MatchMode.Duel, _options.RankedRules, null, 0);
                            madeAMatch = true;
                            break;
                        }
                    }
                }
            } while (madeAMatch);
        }

        // ------------------------------------------------------------------ lobbies

        public int LobbyCount => _lobbies.Count;

        public void CloseAllLobbies(string reason)
        {
            // Walks a copy, because CloseLobby removes entries from _lobbies.
            foreach (var lobby in new List<Lobby>(_lobbies.Values))
                CloseLobby(lobby, reason);
        }

        /// <summary>The per-player steady rate for opening and joining lobbies, over the last minute.</summary>
        bool LobbyAttemptAllowed(Player player)
        {
            // A limit of 0 or less turns the check off. Times older than 60 s are dropped, and a
            // refused attempt is not recorded, so waiting always frees a slot. Example: with a
            // limit of 5 and five attempts in the last 40 s, a sixth is refused until the oldest
            // is 60 s old.
            int limit = _options.LobbyAttemptsPerMinute;
            if (limit <= 0) return true;
            long now = _now();
            var recent = player.LobbyAttempts;
            while (recent.Count > 0 && recent.Peek() <= now - 60000) recent.Dequeue();
            if (recent.Count >= limit)
            {
                // Say it rather than dropping it silently: the right answer is to wait a minute.
                player.Send(new ErrorMessage(ErrorCode.RateLimited, "Too many lobby attempts. Wait a minute and try again."));
                return false;
            }
            recent.Enqueue(now);
            return true;
        }

        /// <summary>
        /// Opens a lobby hosted by the player. The rate limit comes first, so refused attempts
        /// still count toward it. The solo run also ends before the match check, so it ends even
        /// when that check refuses.
        /// </summary>
        void HandleLobbyCreate(Player player, LobbyCreate create)
        {
            if (!LobbyAttemptAllowed(player)) return;
            EndSolo(player, "opened a lobby");
            if (player.Match != null)
            {
                player.Send(new ErrorMessage(ErrorCode.AlreadyInMatch, "Finish or forfeit your current match first."));
                return;
            }
            var gate = LobbyModsRefusal(player, create.AllowUnapproved, true);
            if (gate != null)
            {
                player.Send(new ErrorMessage(ErrorCode.ModsNotApproved, gate));
                return;
            }
            RemoveFromQueue(player);
            LeaveLobby(player, null);
            StopWatchingLobby(player);
            uint id;
            do
            {
                // Draws random codes until one is unused. The low 31 bits come from 1 to
                // int.MaxValue − 1, so they are never all zero. A random top bit is XORed in, so
                // codes spread over the uint range but are never 0, the value
                // HandleSpectateRequest reads as "no lobby".
                id = (uint)(RandomNumberGenerator.GetInt32(1, int.MaxValue)
                    ^ (RandomNumberGenerator.GetInt32(0, 2) << 31));
            } while (_lobbies.ContainsKey(id));
            // Party matches and segments without artifacts have no bans: drop them as soon as the mode is chosen.
            MatchRules rules = create.Rules & MatchRules.Ranked;
            // The client's rules are first masked to the flags inside MatchRules.Ranked. Bans are
            // then dropped for parties and for segments without artifacts, so the lobby shows the
            // rules CreateMatch will apply.
            if (create.Mode == MatchMode.Party) rules &= ~MatchRules.ArtifactBans;
            // An unknown segment id gives a null race and leaves the lobby on segment 0, meaning
            // no segment.
            var race = Segments.Find(create.Segment);
            if (race != null && !race.Artifacts) rules &= ~MatchRules.ArtifactBans;
            var now = _now();
            // AloneSinceMs starts now, so a lobby holding only its host counts toward expiry from
            // the moment it opens.
            var lobby = new Lobby
            {
                Id = id,
                Host = player,
                Mode = create.Mode,
                Rules = rules,
                AllowUnapproved = create.AllowUnapproved,
                Segment = race != null ? race.Id : (byte)0,
                GameBuild = create.GameBuild ?? "",
                CreatedMs = now,
                AloneSinceMs = now,
            };
            lobby.Members.Add(player);
            _lobbies[id] = lobby;
            player.Lobby = lobby;
            player.GameBuild = create.GameBuild ?? "";
            _log($"{player.Record.Name} opened a {RulesText.Mode(lobby.Mode)} lobby ({rules}{(lobby.AllowUnapproved ? ", unapproved mods allowed" : "")}{(race != null ? ", segment " + race.Name : "")})");
            // PublicAddress falls back to an empty string when it is not configured.
            player.Send(new LobbyCreated { LobbyId = id, PublicAddress = _options.PublicAddress ?? "", ExpiresInSeconds = _options.LobbyTimeoutSeconds });
            SendLobbyState(lobby, player, now);
        }

        /// <summary>
        /// The checks run in this order: rate limit, the code exists, the player is already in this
        /// lobby, the player's own match, the lobby's match, free room, segment support, the host's
        /// connection, game builds, then mods. Only after all pass does the player drop their queue
        /// entry, old lobby and watched lobby and join.
        /// </summary>
        void HandleLobbyJoin(Player player, LobbyJoin join)
        {
            if (!LobbyAttemptAllowed(player)) return;
            EndSolo(player, "joined a lobby");
            if (!_lobbies.TryGetValue(join.LobbyId, out var lobby))
            {
                player.Send(new ErrorMessage(ErrorCode.LobbyNotFound, "That lobby code is not valid or the lobby has closed."));
                return;
            }
            // Joining the same lobby again just resends its state, except for a host who is still
            // alone, who is told to share the code.
            if (ReferenceEquals(player.Lobby, lobby))
            {
                if (ReferenceEquals(lobby.Host, player) && lobby.Members.Count == 1)
                {
                    player.Send(new ErrorMessage(ErrorCode.NotEnoughPlayers, "That is your own lobby. Send the code to your friends."));
                    return;
                }
                SendLobbyState(lobby, player, _now());
                return;
            }
            if (player.Match != null)
            {
                player.Send(new ErrorMessage(ErrorCode.AlreadyInMatch, "Finish or forfeit your current match first."));
                return;
            }
            // A lobby in a match takes no new members until ReturnToLobby clears lobby.Match.
            if (lobby.Match != null)
            {
                player.Send(new ErrorMessage(ErrorCode.LobbyBusy, "That lobby is in a match right now. Try the code again when it is over."));
                return;
            }
            if (lobby.Members.Count >= lobby.MaxPlayers)
            {
                player.Send(new ErrorMessage(ErrorCode.LobbyFull,
                    lobby.Mode == MatchMode.Party
                        ? $"That party lobby is full ({lobby.MaxPlayers} players)."
                        : "That 1v1 lobby already has two players."));
                return;
            }
            // Segment 0 means no segment, so any client version can join such a lobby.
            if (lobby.Segment != 0 && !BuildTag.AtLeast(player.ClientVersion, SegmentsVersion))
            {
                player.Send(new ErrorMessage(ErrorCode.LobbyBuildMismatch,
                    $"That lobby plays a segment, which needs WK Race {SegmentsVersion} or newer. Update the mod."));
                return;
            }
            if (lobby.Host.Conn == null)
            {
                player.Send(new ErrorMessage(ErrorCode.NotEnoughPlayers, "The lobby's host is not available right now."));
                return;
            }
            // The error separates two cases: builds that match apart from the game part (different
            // game versions) and builds that differ elsewhere (mod versions).
            if (!BuildsPlayTogether(join.GameBuild, lobby.GameBuild))
            {
                player.Send(new ErrorMessage(ErrorCode.LobbyBuildMismatch,
                    BuildTag.CompatibleBesidesGame(join.GameBuild, lobby.GameBuild)
                        ? "You and the host are on different versions of White Knuckle, and those two make different worlds. Both need the same one."
                        : "You and the host have different versions of the WK Race mod. Both need the latest."));
                return;
            }
            player.GameBuild = join.GameBuild ?? "";
            var gate = LobbyModsRefusal(player, lobby.AllowUnapproved, false);
            if (gate != null)
            {
                player.Send(new ErrorMessage(ErrorCode.ModsNotApproved, gate));
                return;
            }
            RemoveFromQueue(player);
            LeaveLobby(player, null);
            StopWatchingLobby(player);
            lobby.Members.Add(player);
            // -1 stops the expiry clock, because a lobby with two members cannot expire.
            lobby.AloneSinceMs = -1;
            player.Lobby = lobby;
            _log($"{player.Record.Name} joined the lobby of {lobby.Host.Record.Name}");
            BroadcastLobby(lobby);
            SendChatHistory(player, lobby.Chat);
            SystemChat(lobby.Members, $"{player.Record.Name} joined.");

            // Two players in a 1v1 lobby is a match: the host chose this by opening it for 1v1.
            if (lobby.Mode == MatchMode.Duel && lobby.Members.Count == 2)
                StartLobbyRace(lobby);
        }

        void HandleLobbyStart(Player player)
        {
            var lobby = player.Lobby;
            if (lobby == null)
            {
                player.Send(new ErrorMessage(ErrorCode.LobbyNotFound, "You are not in a lobby."));
                return;
            }
            if (!ReferenceEquals(lobby.Host, player))
            {
                player.Send(new ErrorMessage(ErrorCode.NotHost, $"Only the host ({lobby.Host.Record.Name}) can start the match."));
                return;
            }
            if (lobby.Match != null) return;     // a stray extra Start after the match began
            // Only connected members who are not already in a match count. Offline members still
            // hold seats but do not make up the two racers a match needs.
            var countable = lobby.Members.Count(m => m.Conn != null && m.Match == null);
            if (countable < 2)
            {
                player.Send(new ErrorMessage(ErrorCode.NotEnoughPlayers, "A match needs at least two players. Send the code to your friends."));
                return;
            }
            StartLobbyRace(lobby);
        }

        /// <summary>Starts a match with every connected lobby member: both players of a 1v1, everyone in a party.</summary>
        void StartLobbyRace(Lobby lobby)
        {
            // Uses the same filter as HandleLobbyStart and does nothing with fewer than two
            // racers, which also covers the automatic start of a 1v1 lobby.
            var racers = lobby.Members.Where(m => m.Conn != null && m.Match == null).ToList();
            if (racers.Count < 2) return;
            foreach (var m in racers) RemoveFromQueue(m);
            // Lobby matches are never ranked: ranked is false, and the lobby's mode, rules and
            // segment are passed through.
            lobby.Match = CreateMatch(racers, false, lobby.Mode, lobby.Rules, lobby, lobby.Segment);
            BroadcastLobby(lobby);
        }

        /// <summary>
        /// A lobby match ended: put its lobby back the way a fresh one is, without the members who went
        /// away while it ran.
        /// </summary>
        void ReturnToLobby(Match match)
        {
            // Only the match currently recorded on the lobby clears it. Any other match returns
            // here without touching the lobby.
            var lobby = match.Lobby;
            if (lobby == null || !ReferenceEquals(lobby.Match, match)) return;
            lobby.Match = null;

            // Somebody who went quiet while the match ran is dropped, exactly as offline lobby members are.
            foreach (var gone in lobby.Members.Where(m => m.Conn == null).ToList())
                LeaveLobby(gone, null);

            // A lobby that closed meanwhile stays closed.
            if (_lobbies.ContainsKey(lobby.Id)) BroadcastLobby(lobby);
        }

        void HandleLobbyCancel(Player player) => LeaveLobby(player, null);

        /// <summary>
        /// Takes the player out of their lobby. A reason, when given, goes to the leaver as
        /// LobbyClosed, and the remaining members hear a system line. An empty lobby is deleted. A
        /// departing host is replaced by the first connected member, or by the first member if none
        /// is connected. A lobby left with one member restarts its expiry clock.
        /// </summary>
        void LeaveLobby(Player player, string reason)
        {
            var lobby = player.Lobby;
            if (lobby == null) return;
            player.Lobby = null;
            lobby.Members.Remove(player);
            if (reason != null)
                player.Send(new LobbyClosed { LobbyId = lobby.Id, Reason = reason });
            SendVoicePeers(player);

            if (lobby.Members.Count == 0)
            {
                _lobbies.Remove(lobby.Id);
                CloseWatchedLobby(lobby, "The lobby closed: everyone left.");
                return;
            }
            SystemChat(lobby.Members, $"{player.Record.Name} left.");
            if (ReferenceEquals(lobby.Host, player))
            {
                lobby.Host = lobby.Members.FirstOrDefault(m => m.Conn != null) ?? lobby.Members[0];
                SystemChat(lobby.Members, $"{lobby.Host.Record.Name} is the host now.");
            }
            if (lobby.Members.Count == 1) lobby.AloneSinceMs = _now();
            BroadcastLobby(lobby);
        }

        /// <summary>
        /// Removes the lobby at once and unhooks each member whose Lobby still points at it. The
        /// member list is copied before Clear, so close notices and the voice update still reach
        /// everyone.
        /// </summary>
        void CloseLobby(Lobby lobby, string reason)
        {
            if (lobby == null) return;
            _lobbies.Remove(lobby.Id);
            var members = lobby.Members.ToList();
            foreach (var m in members)
            {
                if (ReferenceEquals(m.Lobby, lobby)) m.Lobby = null;
                if (reason != null)
                    m.Send(new LobbyClosed { LobbyId = lobby.Id, Reason = reason });
            }
            lobby.Members.Clear();
            SendVoicePeers(members);
            CloseWatchedLobby(lobby, reason ?? "The lobby closed.");
        }

        /// <summary>
        /// Closes idle lobbies: no match, at most one member, and alone for longer than
        /// LobbyTimeoutSeconds. Example: with a 300 s timeout and AloneSinceMs 0, the lobby closes
        /// on the first tick after 300,000 ms. ToArray lets CloseLobby change _lobbies during the
        /// walk.
        /// </summary>
        void ExpireLobbies(long now)
        {
            long limit = _options.LobbyTimeoutSeconds * 1000L;
            foreach (var lobby in _lobbies.Values.Where(l => l.Match == null && l.Members.Count <= 1
                && l.AloneSinceMs >= 0 && now - l.AloneSinceMs > limit).ToArray())
                CloseLobby(lobby, "Your lobby expired. Open a new one to get a fresh code.");
        }

        /// <summary>
        /// Members get their personal state (who is host), then voice peers, then any lobby
        /// watchers.
        /// </summary>
        void BroadcastLobby(Lobby lobby)
        {
            var now = _now();
            foreach (var member in lobby.Members)
                SendLobbyState(lobby, member, now);
            SendVoicePeers(lobby.Members);
            SendWatchedLobbies(lobby);
        }

        void SendLobbyState(Lobby lobby, Player to, long now)
        {
            // ExpiresInSeconds is -1 unless the lobby is idle and alone; then it is the whole
            // seconds left, rounded down and never negative. Example: a 300 s timeout with the
            // host alone for 90.5 s gives (300,000 − 90,500) / 1000 = 209.
            var state = new LobbyState
            {
                LobbyId = lobby.Id, Mode = lobby.Mode, Rules = lobby.Rules,
                MaxPlayers = lobby.MaxPlayers, YouAreHost = ReferenceEquals(lobby.Host, to),
                Racing = lobby.Match != null, AllowUnapproved = lobby.AllowUnapproved,
                Segment = lobby.Segment,
                OptionsKnown = BuildTag.AtLeast(to.ClientVersion, SegmentsVersion),
                LetLastFinish = lobby.LetLastFinish,
                ExpiresInSeconds = lobby.Match == null && lobby.Members.Count <= 1 && lobby.AloneSinceMs >= 0
                    ? (int)Math.Max(0, (_options.LobbyTimeoutSeconds * 1000L - (now - lobby.AloneSinceMs)) / 1000)
                    : -1,
            };
            // A member shows as Racing only when in the lobby's current match, so members left out
            // of the start do not.
            foreach (var m in lobby.Members)
                state.Members.Add(new LobbyMember { Name = m.Record.Name, Rating = m.Record.Rating, Host = ReferenceEquals(m, lobby.Host), Racing = lobby.Match != null && ReferenceEquals(m.Match, lobby.Match) });
            to.Send(state);
        }

        // ------------------------------------------------------------------ matches

        static long MinGameMs(long elapsed) => Math.Max(0, Math.Max(0, elapsed) * MinTimerPercent / 100 - MaxLatencyAllowanceMs);
        /// <summary>
        /// MinGameMs is 15 % of elapsed time less 1.5 s, floored at 0. MaxGameMs is three times
        /// elapsed plus 1.5 s. Negative elapsed counts as 0 in both. Example: at 60,000 ms elapsed,
        /// MinGameMs is 9,000 − 1,500 = 7,500 and MaxGameMs is 180,000 + 1,500 = 181,500.
        /// </summary>
        static long MaxGameMs(long elapsed) => Math.Max(0, elapsed) * MaxTimerFactor + MaxLatencyAllowanceMs;

        /// <summary>
        /// Builds a match in Preparing and links each player to it. Racer numbers follow list
        /// order. Ranked duels get a replay recorder and timer watch per slot. Bans are removed for
        /// parties and for segments without artifacts, and an unknown segment becomes 0.
        /// LetLastFinish is forced on for ranked matches and matches without a lobby, and otherwise
        /// follows the lobby. Every player then gets a MatchFound and a roster.
        /// </summary>
        Match CreateMatch(IList<Player> players, bool ranked, MatchMode mode, MatchRules rules, Lobby lobby,
            byte segment = 0)
        {
            if (mode == MatchMode.Party) rules &= ~MatchRules.ArtifactBans;
            var raceSeg = Segments.Find(segment);
            if (raceSeg == null) segment = 0;
            else if (!raceSeg.Artifacts) rules &= ~MatchRules.ArtifactBans;

            var now = _now();
            // BansDone starts true when the rules carry no artifact bans, so HandleLoaded does not
            // wait for a ban phase. The seed is drawn from 1,000,000 to 9,999,999, always seven
            // digits, and its parity later decides who bans first.
            var match = new Match
            {
                Id = Guid.NewGuid(),
                Ranked = ranked,
                Mode = mode,
                Rules = rules,
                Segment = segment,
                LetLastFinish = ranked || lobby == null || lobby.LetLastFinish,
                Lobby = lobby,
                Seed = RandomNumberGenerator.GetInt32(1_000_000, 10_000_000),
                CreatedMs = now,
                PrepareSinceMs = now,
                Phase = MatchPhase.Preparing,
                BansDone = !rules.HasFlag(MatchRules.ArtifactBans),
            };
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                var slot = new Slot { Player = p, Racer = (byte)i, Name = p.Record.Name, StartRating = p.Record.Rating };
                // Only ranked duels get a recorder and a timer watch.
                if (ranked && mode == MatchMode.Duel)
                {
                    slot.Recorder = NewReplayRecorder();
                    slot.Watch = new TimerWatch();
                }
                match.Slots.Add(slot);
                // A racer who was watching another run stops, and is told why.
                StopWatching(p, "Your own match is starting.");
                p.Match = match;
            }
            _matches[match.Id] = match;
            string what = mode == MatchMode.Party
                ? $"party of {players.Count} ({string.Join(", ", match.Slots.Select(s => s.Name))})"
                : $"{match.A.Name} vs {match.B.Name}";
            _log($"match {Short(match)}: {what} seed {match.Seed}{(ranked ? "" : " (friendly)")} rules {rules}");
            foreach (var slot in match.Slots)
                SendMatchFound(match, slot, -1);
            BroadcastRoster(match);
            SendVoicePeers(players);
            return match;
        }

        static string Short(Match match) => match.Id.ToString("N").Substring(0, 8);

        /// <summary>
        /// resumeElapsedMs is -1 for a fresh offer and the current race time for a resume. In a
        /// party, the opponent fields become a player count and rating 0.
        /// </summary>
        void SendMatchFound(Match match, Slot to, int resumeElapsedMs)
        {
            string opponent;
            int opponentRating;
            if (match.Party)
            {
                opponent = $"{match.Slots.Count} players";
                opponentRating = 0;
            }
            else
            {
                var other = match.Other(to);
                opponent = other.Name;
                opponentRating = other.StartRating;
            }
            to.Player.Send(new MatchFound
            {
                MatchId = match.Id,
                Seed = match.Seed,
                OpponentName = opponent,
                OpponentRating = opponentRating,
                Competitive = _options.Competitive,
                TimeLimitSeconds = _options.MatchTimeLimitSeconds,
                ResumeElapsedMs = resumeElapsedMs,
                Attempt = to.Attempt,
                GraceSeconds = _options.ReconnectGraceSeconds,
                Ranked = match.Ranked,
                Rules = match.Rules,
                Mode = match.Mode,
                YourRacer = to.Racer,
                PlayerCount = match.Slots.Count,
                ReadySeconds = Math.Max(0, _options.ReadyCheckSeconds),
                Segment = match.Segment                          // which segment is being raced, 0 for none
            });
        }

        /// <summary>
        /// Rebuilds a reconnecting racer's view. Presence comes first, which may resume a paused
        /// duel. Then come the match offer (with race time while racing), bans, roster, the start
        /// time once past Preparing, everyone else's splits and finishes, and finally the pause or
        /// resume state once the clock runs.
        /// </summary>
        void ResumeMatch(Player player)
        {
            var match = player.Match;
            var self = match.SlotOf(player);
            var now = _now();

            UpdatePresence(match);
            SendVoicePeers(player);
            bool racing = match.Phase == MatchPhase.Running || match.Phase == MatchPhase.Settling;
            // The race time is sent only in Running or Settling; before that, -1 marks a plain
            // offer.
            SendMatchFound(match, self, racing ? (int)Math.Max(0, match.RaceElapsed(now)) : -1);
            if (match.ArtifactBans)
                SendBanState(match, self);
            player.Send(RosterFor(match, self, now));
            if (match.Phase != MatchPhase.Preparing) player.Send(new MatchStart { MatchId = match.Id, GoServerTimeMs = match.GoMs });

            // Catch a reconnecting player up on everyone else's progress.
            foreach (var slot in match.Slots)
            {
                if (ReferenceEquals(slot, self)) continue;
                foreach (var s in slot.Splits.Values.OrderBy(s => s.Index))
                    player.Send(ToOpponentSplit(s, slot));
                if (slot.Finished)
                    player.Send(new OpponentFinished { Attempt = slot.Attempt, RaceTimeMs = slot.FinishMs, Racer = slot.Racer });
            }
            if (match.ClockStarted)
            {
                if (match.Paused) player.Send(PausedMessage(match, now));
                else player.Send(ResumedMessage(match));
            }
        }

        /// <summary>
        /// The first matching case wins: finished beats died, and died beats every way of leaving.
        /// Only slots still playing fall through to a status based on phase. Example: a slot that
        /// finished and was later marked Out still reads Finished.
        /// </summary>
        static RacerStatus StatusOf(Match match, Slot slot)
        {
            if (slot.Finished) return RacerStatus.Finished;
            if (slot.Died) return RacerStatus.Out;
            if (slot.Out || slot.Forfeited || slot.Cheated) return RacerStatus.Left;
            if (match.Phase != MatchPhase.Preparing) return RacerStatus.Racing;
            if (slot.Ready) return RacerStatus.Ready;
            return slot.Loaded ? RacerStatus.Loaded : RacerStatus.Loading;
        }

        /// <summary>
        /// TimeMs carries the finish time for finishers, OutMs for those out or gone, and -1
        /// otherwise.
        /// </summary>
        RosterEntry MakeEntry(Match match, Slot s) => new RosterEntry
        {
            Racer = s.Racer,
            Name = s.Name,
            Rating = s.StartRating,
            Status = StatusOf(match, s),
            TimeMs = StatusOf(match, s) == RacerStatus.Finished ? s.FinishMs
                : StatusOf(match, s) == RacerStatus.Out || StatusOf(match, s) == RacerStatus.Left ? s.OutMs : -1,
        };

        /// <summary>
        /// A null slot builds a spectator's roster with racer number 255. ReadySecondsLeft rounds
        /// up while a ready check runs: 4,001 ms left shows 5, and a passed deadline shows 0.
        /// Outside a ready check it is -1.
        /// </summary>
        MatchRoster RosterFor(Match match, Slot to, long now)
        {
            var roster = new MatchRoster
            {
                MatchId = match.Id,
                YourRacer = to?.Racer ?? SpectatorRacer,
                ReadySecondsLeft = match.Phase == MatchPhase.Preparing && match.ReadyDeadlineMs >= 0
                    ? (int)Math.Max(0, (match.ReadyDeadlineMs - now + 999) / 1000) : -1,
            };
            foreach (var s in match.Slots)
                roster.Racers.Add(MakeEntry(match, s));
            return roster;
        }

        void BroadcastRoster(Match match)
        {
            var now = _now();
            foreach (var slot in match.Slots)
                slot.Player.Send(RosterFor(match, slot, now));
            RosterToAudience(match);
        }

        /// <summary>Still in it and able to play: connected, and once racing, with the game open.</summary>
        static bool IsPresent(Match match, Slot slot)
        {
            // During Preparing a connection is enough. From the countdown on, the game must also
            // report itself connected through GameStatus.
            return slot.Player.Conn != null
                && (match.Phase == MatchPhase.Preparing || slot.Player.GameConnected);
        }

        /// <summary>
        /// Only a duel racer who is away and has not finished holds the race up, so parties never
        /// pause.
        /// </summary>
        static bool BlocksRace(Match match, Slot slot)
            => !match.Party && slot.AwaySinceMs >= 0 && !slot.Finished;

        /// <summary>
        /// Starts or clears each slot's away time and logs each change. Then, in a duel whose clock
        /// has started, it pauses when any racer blocks and resumes when none does. A completed
        /// match is left alone.
        /// </summary>
        void UpdatePresence(Match match)
        {
            if (match.Phase == MatchPhase.Completed) return;
            var now = _now();

            foreach (var slot in match.Slots)
            {
                bool present = IsPresent(match, slot);
                if (!present && slot.AwaySinceMs < 0)
                {
                    slot.AwaySinceMs = now;
                    _log($"match {Short(match)}: {slot.Name} is away");
                }
                else if (present && slot.AwaySinceMs >= 0)
                {
                    slot.AwaySinceMs = -1;
                    _log($"match {Short(match)}: {slot.Name} is back");
                }
            }
            if (!match.ClockStarted || match.Party) return;

            bool anyAway = match.Slots.Any(s => BlocksRace(match, s));
            if (anyAway && !match.Paused) Pause(match, now);
            else if (!anyAway && match.Paused) Resume(match, now);
        }

        /// <summary>
        /// PausedAtMs records when the pause began; Resume measures the clock shift from it.
        /// </summary>
        void Pause(Match match, long now)
        {
            match.PausedAtMs = now;
            _log($"match {Short(match)}: paused at {RaceFormat.Time(Math.Max(0, match.RaceElapsed(now)), 2)}");
            var paused = PausedMessage(match, now);
            foreach (var s in match.Slots) s.Player.Send(paused);
        }

        /// <summary>
        /// Moves GoMs, and the settle deadline in Settling, later by the whole pause plus the
        /// resume countdown, so the race clock leaves out the time spent paused. Example: paused at
        /// 100,000 and resumed at 130,000 with a 3,000 ms countdown gives resumeAt 133,000 and a
        /// shift of 33,000 ms.
        /// </summary>
        void Resume(Match match, long now)
        {
            long resumeAt = now + _options.ResumeCountdownMs;
            long delta = resumeAt - match.PausedAtMs;
            match.GoMs += delta;
            if (match.Phase == MatchPhase.Settling) match.SettleDeadlineMs += delta;
            match.PausedAtMs = -1;
            match.ResumeAtMs = resumeAt;
            _log($"match {Short(match)}: resuming after {delta / 1000} s");
            var msg = ResumedMessage(match);
            foreach (var s in match.Slots) s.Player.Send(msg);
        }

        /// <summary>
        /// The grace shown counts from the earliest away racer and rounds up to whole seconds.
        /// Example: 60 s grace with the first racer away for 47,999 ms leaves 12,001 ms, shown as
        /// 13. With nobody away, firstAway stays at now and the full grace is shown.
        /// </summary>
        MatchPaused PausedMessage(Match match, long now)
        {
            var away = new List<string>();
            long firstAway = now;
            foreach (var s in match.Slots)
                if (BlocksRace(match, s))
                {
                    away.Add(s.Name);
                    firstAway = Math.Min(firstAway, s.AwaySinceMs);
                }
            long expiresIn = _options.ReconnectGraceSeconds * 1000L - (now - firstAway);
            return new MatchPaused
            {
                MatchId = match.Id,
                AwayName = string.Join(" and ", away),
                SecondsLeft = (int)Math.Max(0, (expiresIn + 999) / 1000),
                RaceTimeMs = (int)match.RaceElapsed(now),
            };
        }

        static MatchResumed ResumedMessage(Match match) => new MatchResumed
        {
            MatchId = match.Id,
            GoServerTimeMs = match.GoMs,
            ResumeServerTimeMs = match.ResumeAtMs,
        };

        // ------------------------------------------------------------------ racing

        void HandleLoaded(Player player, MatchReady ready)
        {
            var match = player.Match;
            if (match == null || match.Id != ready.MatchId)
            {
                player.Send(new ErrorMessage(ErrorCode.UnknownMatch, "No such match."));
                return;
            }
            // Loads are recorded only in Preparing after the bans are done; later repeats are
            // ignored without an error.
            if (match.Phase != MatchPhase.Preparing || !match.BansDone) return;   // a stray repeat message
            var slot = match.SlotOf(player);
            if (!slot.Active) return;
            bool wasLoaded = slot.Loaded;
            slot.Loaded = true;
            // The latest reported world hash is kept; TryStartReadyCheck compares the hashes.
            slot.WorldHash = ready.WorldHash;
            if (!wasLoaded) BroadcastRoster(match);      // a new load mark is worth a roster push
            TryStartReadyCheck(match);
        }

        /// <summary>
        /// Called as players load and when the prepare window runs out: once everyone active has loaded
        /// (or when forced), worlds are compared and the ready check starts. In a duel differing worlds
        /// call the match off; in a party whoever built a different world is out of it.
        /// </summary>
        void TryStartReadyCheck(Match match, bool force = false)
        {
            // ReadyDeadlineMs ≥ 0 means the check has already opened, so the body runs at most
            // once per match.
            if (match.Phase != MatchPhase.Preparing || match.ReadyDeadlineMs >= 0) return;
            var everyone = match.Slots.Where(s => s.Active).ToList();
            // Without force, a single active slot still loading postpones the check. TickPreparing
            // forces it for parties when the prepare window runs out.
            if (!force && everyone.Any(s => !s.Loaded)) return;

            if (!match.Party)
            {
                // Safety net: both sides confirmed their world was ready, but the hashes still disagree.
                // Do not let them race.
                if (match.A.WorldHash != 0 && match.B.WorldHash != 0 && match.A.WorldHash != match.B.WorldHash)
                {
                    _log($"match {Short(match)}: world hash mismatch {match.A.WorldHash:X8} vs {match.B.WorldHash:X8}");
                    NoteWorlds(match.A.Player.GameBuild, match.B.Player.GameBuild, false);
                    Complete(match, null, true, "Your worlds did not match (different game versions or mods?). No rating change.");
                    return;
                }
                // A hash of 0 counts as unknown, so the comparison and the world statistics use
                // only two real hashes. Equal hashes are noted as a same-world result for the two
                // builds.
                if (match.A.WorldHash != 0 && match.B.WorldHash != 0) NoteWorlds(match.A.Player.GameBuild, match.B.Player.GameBuild, true);
            }
            else
            {
                // The 1v1 rule applied to a party: whoever built a different world than most does not play.
                var groups = everyone.Where(s => s.Loaded && s.WorldHash != 0).GroupBy(s => s.WorldHash)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Min(s => s.Racer)).ToList();
                // Groups are sorted by size, then by lowest racer number, so a tie keeps the world
                // of the lowest-numbered racer. Example: racers 0 to 3 with hashes X, X, Y, Y keep
                // X, and racers 2 and 3 leave. Racers with hash 0 or not yet loaded are never
                // removed here.
                if (groups.Count > 1)
                {
                    var world = groups[0].Key;
                    var agreeing = everyone.First(s => s.Loaded && s.WorldHash == world);
                    foreach (var stray in everyone.Where(s => s.Loaded && s.WorldHash != 0 && s.WorldHash != world))
                    {
                        NoteWorlds(stray.Player.GameBuild, agreeing.Player.GameBuild, false);
                        _log($"match {Short(match)}: {stray.Name} has a different world {stray.WorldHash:X8} (match {world:X8})");
                        stray.Player.Send(new ErrorMessage(ErrorCode.WorldMismatch, "Your world is different from the others' (a different game version or mods?), so you cannot play in this match."));
                        MarkLeft(match, stray, 0, " could not play: their world was different.");
                    }
                    if (match.Phase == MatchPhase.Completed) return;   // everyone who could play has left
                }
            }

            // A ready check of 0 s or less is skipped: loaded active slots count as ready and the
            // countdown starts now.
            if (_options.ReadyCheckSeconds <= 0)
            {
                foreach (var s in match.Slots) s.Ready = s.Active && s.Loaded;
                StartCountdown(match);
                return;
            }
            // Once the check opens, the countdown can start at once if everyone already readied.
            match.ReadyDeadlineMs = _now() + _options.ReadyCheckSeconds * 1000L;
            _log($"match {Short(match)}: ready check");
            BroadcastRoster(match);
            if (AllReady(match)) StartCountdown(match);
        }

        /// <summary>
        /// Only active slots count, so players who left cannot block the start.
        /// </summary>
        static bool AllReady(Match match) => match.Slots.Where(s => s.Active).All(s => s.Ready);

        void HandlePlayerReady(Player player, PlayerReady ready)
        {
            var match = player.Match;
            if (match == null || match.Id != ready.MatchId || match.Phase != MatchPhase.Preparing || !match.BansDone) return;
            var slot = match.SlotOf(player);
            // Readying is one-way, and a second PlayerReady does nothing.
            if (!slot.Active || slot.Ready) return;
            if (!slot.Loaded)
            {
                player.Send(new ErrorMessage(ErrorCode.UnknownMatch, "Your game has not loaded the match world yet: start your run in the game first (F9 on the menu)."));
                return;
            }
            slot.Ready = true;
            BroadcastRoster(match);
            // A ready mark sent before the check opens is kept; AllReady sees it once
            // TryStartReadyCheck opens the check.
            if (match.ReadyDeadlineMs >= 0 && AllReady(match)) StartCountdown(match);
        }

        /// <summary>
        /// The ready check ran out. In a party everybody plays. In a 1v1 a player who never readied up
        /// loses (ranked) or the match is called off (friendly); if neither did, it is called off.
        /// </summary>
        void ReadyCheckExpired(Match match)
        {
            if (match.Party)
            {
                _log($"match {Short(match)}: ready check over, starting with everyone");
                StartCountdown(match);
                return;
            }
            // In a duel only one slot can be left here, so stuck[0] is the player who did not
            // ready up.
            var stuck = match.Slots.Where(s => !s.Ready).ToList();
            if (stuck.Count == 2)
            {
                Complete(match, null, true, "Neither player readied up in time. No rating change.");
                return;
            }
            var late = stuck[0];
            if (match.Ranked)
            {
                late.Forfeited = true;
                Complete(match, match.Other(late), false, $"{late.Name} did not ready up in time.");
            }
            else
                Complete(match, null, true, $"{late.Name} did not ready up in time. Back to the lobby.");
        }

        void StartCountdown(Match match)
        {
            if (match.Phase != MatchPhase.Preparing) return;
            // GoMs is CountdownMs ahead. Promote and TickMatches move the phase to Running once
            // the clock passes it.
            match.GoMs = _now() + _options.CountdownMs;
            match.Phase = MatchPhase.Countdown;
            var go = new MatchStart { MatchId = match.Id, GoServerTimeMs = match.GoMs };
            foreach (var s in match.Slots) s.Player.Send(go);
            BroadcastRoster(match);
            // From the countdown on, IsPresent also needs the game to be connected, so presence is
            // checked again here.
            UpdatePresence(match);
        }

        void HandleState(Player player, PlayerState state)
        {
            var match = player.Match;
            if (match == null) return;

            // The winner who keeps running: its timer and recording go on, and only the audience sees it.
            if (SurvivorOf(match, player) is Slot kept)
            {
                // The survivor's timer only moves forward.
                if (state.RaceTimeMs > kept.GameMs) kept.GameMs = state.RaceTimeMs;
                kept.Recorder?.Add(state);
                if (match.Audience.Spectators.Count > 0)
                {
                    var after = new OpponentState { Racer = kept.Racer };
                    after.CopyFrom(state);
                    ToAudience(match, after);
                }
                return;
            }

            // Messages from racers move the phase to Running as soon as the go time passes,
            // without waiting for the next Tick.
            Promote(match);
            // Positions outside Running and Settling are dropped.
            if (match.Phase != MatchPhase.Running && match.Phase != MatchPhase.Settling) return;
            var slot = match.SlotOf(player);
            slot.PosX = state.X;
            slot.PosY = state.Y;
            slot.PosZ = state.Z;
            // GameMs only grows, and only to values within MaxGameMs of the server race time at
            // arrival. Example: 20 s into the race, a timer of 50,000 ms is within 61,500 and is
            // kept, while 70,000 is ignored.
            slot.PosAtMs = _now();
            // Only a timer the server's race clock allows counts.
            if (state.RaceTimeMs > slot.GameMs && state.RaceTimeMs <= MaxGameMs(match.RaceElapsed(slot.PosAtMs)))
                slot.GameMs = state.RaceTimeMs;
            // Only ranked duel slots have a recorder. Their timer watch is fed only when
            // TimerCheck is on.
            if (slot.Recorder != null && slot.Active)
            {
                slot.Recorder.Add(state);
                if (_options.TimerCheck)
                    slot.Watch.Report(slot.PosAtMs, state.RaceTimeMs, state.X, state.Y, state.Z);
            }

            var relayed = new OpponentState { Racer = slot.Racer };
            relayed.CopyFrom(state);
            foreach (var other in match.Slots)
                if (!ReferenceEquals(other, slot)) other.Player.Send(relayed);
            ToAudience(match, relayed);
        }

        void HandleSplit(Player player, SplitReached split)
        {
            var match = player.Match;
            if (match == null) return;
            Promote(match);
            if (match.Phase != MatchPhase.Running && match.Phase != MatchPhase.Settling) return;
            var slot = match.SlotOf(player);
            if (match.Party && !slot.Active) return;     // the player has gone, and so has their run

            long elapsed = match.RaceElapsed(_now());
            // A split must belong to the current attempt and carry an index within range. Its time
            // must lie between 0 and MaxGameMs of the server race time.
            if (split.Attempt != slot.Attempt || split.Index < 0 || split.Index > ProtocolConstants.MaxSplitIndex) return;
            if (split.RaceTimeMs < 0 || split.RaceTimeMs > MaxGameMs(elapsed)) return;       // an impossible time
            split.Level = NameSanitizer.CleanLabel(split.Level);        // relayed verbatim to the other players
            split.Region = NameSanitizer.CleanLabel(split.Region);
            slot.Splits[split.Index] = split;           // resends after a reconnect simply overwrite
            slot.Recorder?.Add(split);
            var relayed = ToOpponentSplit(split, slot);
            foreach (var other in match.Slots)
                if (!ReferenceEquals(other, slot)) other.Player.Send(relayed);
            ToAudience(match, relayed);
        }

        static OpponentSplit ToOpponentSplit(SplitReached s, Slot from) => new OpponentSplit
        {
            Attempt = s.Attempt,
            Index = s.Index,
            Level = s.Level,
            Region = s.Region,
            RaceTimeMs = s.RaceTimeMs,
            Racer = from.Racer,
        };

        void HandleAttempt(Player player, AttemptStarted attempt)
        {
            var match = player.Match;
            if (match == null) return;
            Promote(match);
            if (match.Phase != MatchPhase.Running && match.Phase != MatchPhase.Settling) return;
            var slot = match.SlotOf(player);
            if (!slot.Active) return;
            // Attempt numbers must rise: a repeat, an older number or one above MaxAttempt is
            // ignored. A new attempt clears the slot's splits and counts a reset on the player's
            // record.
            if (attempt.Attempt <= slot.Attempt || attempt.Attempt > ProtocolConstants.MaxAttempt) return;
            slot.Attempt = attempt.Attempt;
            slot.Splits.Clear();
            CountReset(player);
            slot.Recorder?.Add(attempt);
            var relayed = new OpponentAttempt { Attempt = attempt.Attempt, RaceTimeMs = attempt.RaceTimeMs, Racer = slot.Racer };
            foreach (var other in match.Slots)
                if (!ReferenceEquals(other, slot)) other.Player.Send(relayed);
            ToAudience(match, relayed);
        }

        void HandleFinished(Player player, PlayerFinished finished)
        {
            var match = player.Match;
            if (match == null) return;

            // A finish from a winner who kept running belongs to the post-win run and does not
            // touch the result.
            if (SurvivorOf(match, player) != null) { SurvivorFinished(match, finished); return; }

            Promote(match);
            if (match.Phase != MatchPhase.Running && match.Phase != MatchPhase.Settling) return;
            var slot = match.SlotOf(player);
            if (!slot.Active) return;
            if (finished.Attempt != slot.Attempt)
                return;                                  // a finish from an earlier attempt is stale

            if (finished.Cheated)
            {
                // The mod reported cheats: that disqualifies the run.
                if (match.Party) { Disqualify(match, slot, "cheats were used"); return; }
                slot.Cheated = true;
                Complete(match, match.Other(slot), false, $"{slot.Name} was disqualified: cheats were used.");
                return;
            }

            long now = _now();
            long elapsed = match.RaceElapsed(now);
            // The reported times are held to the server's race clock: the real time to at most the elapsed
            // time and at least 1.5 s under it, the game timer between MinGameMs and MaxGameMs.
            long realMs    = finished.RealTimeMs >= 0 ? finished.RealTimeMs : elapsed;
            // A negative real time falls back to the server's elapsed time. Example: 60,000 ms
            // elapsed, reported real time 57,000 and timer 59,000. The candidate is max(57,000,
            // 58,500) = 58,500, capped at 60,000. The claim of 59,000 lies inside 7,500 to
            // 181,500. The plausibility check uses the smaller value, 58,500.
            long candidate = Math.Max(0, Math.Min(Math.Max(realMs, elapsed - 1500), elapsed));
            long claimed   = Math.Max(MinGameMs(elapsed), Math.Min((long)finished.RaceTimeMs, MaxGameMs(elapsed)));
            string implausible = ImplausibleFinish(slot, Math.Min(claimed, candidate));
            if (implausible != null)
            {
                _log($"match {Short(match)}: rejected the finish of {slot.Name}: {implausible}");
                // A finish that could not have happened disqualifies the run instead of being ignored.
                if (match.Party) { Disqualify(match, slot, "the finish was not plausible"); return; }
                slot.Cheated = true;
                Complete(match, match.Other(slot), false, $"{slot.Name} was disqualified: the finish was not plausible ({implausible}).");
                return;
            }
            slot.Finished = true;
            // FinishMs, the clamped game timer, is what players see and what goes to the board.
            // FinishRealMs decides the winner in ResolveFinish.
            slot.FinishMs = (int)Math.Min(int.MaxValue, claimed);
            slot.FinishRealMs = (int)Math.Min(int.MaxValue, candidate);
            slot.FinishArrivalMs = now;     // tie-break order: kept with the server's wall clock
            if (slot.FinishMs > slot.GameMs) slot.GameMs = slot.FinishMs;
            CountFinishedRun(player, match.Ranked, match.Segment);
            if (match.Ranked && !match.Party)
                SubmitBoardRun(BoardKind.DuelTime, player, slot.FinishMs, match.Seed, match.Rules, match.Banned,
                    player.GameBuild, slot.Recorder, slot.Watch);

            var relayed = new OpponentFinished { Attempt = finished.Attempt, RaceTimeMs = slot.FinishMs, Racer = slot.Racer };
            foreach (var other in match.Slots)
                if (!ReferenceEquals(other, slot)) other.Player.Send(relayed);
            ToAudience(match, relayed);

            if (match.Party)
            {
                OnPartyFinish(match, slot, now);
                return;
            }

            // The first duel finisher opens the settle window. A second finish decides the match
            // at once, whether it arrives inside the window or the window has run out.
            if (match.Other(slot).Finished)
                ResolveFinish(match);
            else if (match.Phase == MatchPhase.Running)
            {
                match.Phase = MatchPhase.Settling;
                match.SettleDeadlineMs = now + _options.FinishSettleMs;
            }
        }

        /// <summary>
        /// Why a finish claim cannot be real, or null for a plausible one: too fast, or too few levels
        /// reached, by the server's configured minimums. Segment races are not checked.
        /// </summary>
        string ImplausibleFinish(Slot slot, long raceMs)
        {
            if (slot.Player.Match != null && slot.Player.Match.Segment != 0) return null;    // no level table to measure
            // Each minimum of 0 turns its check off. Example: with MinFinishSeconds 300, a run of
            // 299,900 ms is rejected.
            if (_options.MinFinishSeconds > 0 && raceMs < _options.MinFinishSeconds * 1000L)
                return $"finished after {RaceFormat.Time(raceMs, 0)}, under the minimum of {RaceFormat.Time(_options.MinFinishSeconds * 1000L, 0)}";
            // Only splits of the current attempt count, because HandleAttempt clears the rest.
            if (_options.MinFinishSplits > 0 && slot.Splits.Count < _options.MinFinishSplits)
                return $"only {slot.Splits.Count} levels reached, under the minimum of {_options.MinFinishSplits}";
            return null;
        }

        void HandleForfeit(Player player)
        {
            var match = player.Match;
            if (match == null) return;
            if (SurvivorOf(match, player) != null) { EndSurvivor(match, "ended their run"); return; }
            if (match.Phase == MatchPhase.Completed) return;
            var slot = match.SlotOf(player);
            if (match.Party)
            {
                if (!slot.Active) return;
                // A party leaver's out time is their game time once the clock started, and 0
                // before that.
                MarkLeft(match, slot, match.ClockStarted ? slot.GameMs : 0, " left the match.");
                return;
            }
            // A duel forfeit before the race runs calls the match off with no winner. Once
            // running, the other player wins.
            if (match.Phase == MatchPhase.Preparing || match.Phase == MatchPhase.Countdown)
            {
                Complete(match, null, true, $"{slot.Name} left before the match started.");
                return;
            }
            slot.Forfeited = true;
            Complete(match, match.Other(slot), false, $"{slot.Name} forfeited.");
        }

        void HandleDied(Player player, PlayerDied died)
        {
            var match = player.Match;
            if (match == null) return;
            if (SurvivorOf(match, player) != null) { EndSurvivor(match, "died after the win"); return; }
            Promote(match);
            if (match.Phase != MatchPhase.Running && match.Phase != MatchPhase.Settling) return;
            var slot = match.SlotOf(player);
            // Deaths from an older attempt are ignored, like stale finishes.
            if (!slot.Active || died.Attempt != slot.Attempt) return;
            slot.DeathText = DeathText.ForOthers(CleanDeathText(died.Text));
            if (match.Party) { OnPartyDeath(match, slot, died.RaceTimeMs); return; }
            slot.Died = true;
            var winner = match.Other(slot);
            // The survivor may keep running if the match allows it and their mod can.
            bool lastOne = match.LetLastFinish && winner.Active
                && winner.Player.Conn != null && BuildTag.AtLeast(winner.Player.ClientVersion, KeepRunningVersion);
            // The winner keeps running only if the match lets the last one finish, they are still
            // active and connected, and their client is at least KeepRunningVersion. Complete then
            // makes them the survivor.
            Complete(match, winner, false,
                $"{slot.Name}{(slot.DeathText.Length > 0 ? " died: " + slot.DeathText + "." : " died.")}",
                MatchEnd.Death, keepRunning: lastOne);
        }

        /// <summary>
        /// The death text a client sent, made safe for the death notice: cleaned like any label, emptied
        /// if it is only question marks, and cut to 64 characters.
        /// </summary>
        internal static string CleanDeathText(string raw)
        {
            string cleaned = NameSanitizer.CleanLabel(raw ?? "").Trim();
            // A text made only of question marks carries no words, so it is emptied and the
            // notices fall back to a plain "died".
            if (cleaned.Replace("?", "").Length == 0) cleaned = "";
            return cleaned.Length > ProtocolConstants.MaxDeathTextLength ? cleaned.Substring(0, ProtocolConstants.MaxDeathTextLength) : cleaned;
        }

        void Promote(Match match)
        {
            // Not while paused: a paused countdown keeps its phase until Resume has moved GoMs.
            if (match.Phase == MatchPhase.Countdown && !match.Paused && _now() >= match.GoMs)
                match.Phase = MatchPhase.Running;
        }

        /// <summary>
        /// Picks the duel winner. With both finished, the lower FinishRealMs wins; equal real times
        /// go to the earlier arrival, and equal arrivals go to A. With one finished (the settle
        /// window ran out), that one wins. Example: A at 62,000 ms real time and B at 61,500 ms
        /// arriving later: B wins.
        /// </summary>
        void ResolveFinish(Match match)
        {
            var a = match.A;
            var b = match.B;
            Slot winner;
            if (a.Finished && b.Finished)
            {
                if (a.FinishRealMs != b.FinishRealMs)
                    winner = a.FinishRealMs < b.FinishRealMs ? a : b;
                else
                    winner = a.FinishArrivalMs <= b.FinishArrivalMs ? a : b;
            }
            else
                winner = a.Finished ? a : b;
            Complete(match, winner, false, $"{winner.Name} finished first.", MatchEnd.Finish);
        }

        void TickMatches(long now)
        {
            // Walks a copy, because completing a match removes it from _matches. A paused match
            // skips its phase work but still runs CheckAway, so grace periods keep counting during
            // a pause.
            foreach (var match in _matches.Values.ToArray())
            {
                if (!match.Paused)
                {
                    switch (match.Phase)
                    {
                        case MatchPhase.Preparing:
                            TickPreparing(match, now);
                            break;
                        case MatchPhase.Countdown:
                            // The phase moves to Running here as well as in Promote, so a race
                            // whose clients stay silent still reaches Running.
                            if (now >= match.GoMs) match.Phase = MatchPhase.Running;
                            break;
                        case MatchPhase.Running:
                            // A duel ends without a winner at the time limit; a party applies its
                            // own end rules.
                            if (match.Party) CheckPartyEnd(match, now);
                            else if (match.RaceElapsed(now) > _options.MatchTimeLimitSeconds * 1000L)
                                Complete(match, null, true, "Time limit reached.");
                            break;
                        case MatchPhase.Settling:
                            if (now >= match.SettleDeadlineMs) ResolveFinish(match);
                            break;
                    }
                }
                if (match.Phase != MatchPhase.Completed) CheckAway(match, now);
            }
        }

        void TickPreparing(Match match, long now)
        {
            TickBans(match, now);
            if (match.Phase != MatchPhase.Preparing) return;         // the bans may have just finished
            if (match.ReadyDeadlineMs >= 0)
            {
                if (now >= match.ReadyDeadlineMs) ReadyCheckExpired(match);
                return;
            }
            // Before a shared ban pool exists, the ordinary prepare timeout applies, so a game
            // that never sends BanReady runs out the prepare window.
            if (!match.BansDone && match.BanPool != null) return;    // the ban phase has its own clock

            // Example: with ReadyTimeoutSeconds 120 and PrepareSinceMs 10,000, the timeout trips
            // on the first tick after 130,000 ms.
            long prepareLimit = _options.ReadyTimeoutSeconds * 1000L;
            if (now - match.PrepareSinceMs <= prepareLimit) return;
            // In a party the ready check starts with whoever has loaded; nobody loaded ends the match.
            if (match.Party && match.Slots.Any(s => s.Active && s.Loaded)) { TryStartReadyCheck(match, force: true); return; }
            // In a duel, the text depends on whether the bans were done: loading failed after
            // them, or a game never came up for them.
            string why = match.Party ? "Nobody's game loaded the match world in time."
                       : match.BansDone ? "Both players did not finish loading in time."
                       : "A game did not start in time for the artifact bans.";
            if (match.Party) { CompleteParty(match, why, aborted: true); return; }
            Complete(match, null, true, why);
        }

        void CheckAway(Match match, long now)
        {
            // Only time away beyond the reconnect grace counts against a racer.
            long grace = _options.ReconnectGraceSeconds * 1000L;
            if (match.Party)
            {
                // Each party racer past the grace is taken out. The loop stops if that ended the
                // match.
                foreach (var s in match.Slots)
                    if (s.Active && s.AwaySinceMs >= 0 && now - s.AwaySinceMs > grace)
                    {
                        MarkLeft(match, s, match.ClockStarted ? s.GameMs : 0, " disconnected and is out.");
                        if (match.Phase == MatchPhase.Completed) return;
                    }
                return;
            }
            bool aAway = match.A.AwaySinceMs >= 0 && now - match.A.AwaySinceMs > grace;
            bool bAway = match.B.AwaySinceMs >= 0 && now - match.B.AwaySinceMs > grace;

            // In Preparing, one absence past the grace calls the duel off. A is named when both
            // are away.
            if (match.Phase == MatchPhase.Preparing)
            {
                if (aAway || bAway)
                    Complete(match, null, true, $"{(aAway ? match.A : match.B).Name} disconnected before the match started.");
                return;
            }

            // Someone who already finished no longer needs to be at the keyboard.
            aAway &= !match.A.Finished;
            bAway &= !match.B.Finished;
            if (!aAway && !bAway) return;
            // Both gone calls the match off with no winner; one gone forfeits to the other.
            if (aAway && bAway)
                Complete(match, null, true, "Both players disconnected.");
            else
            {
                var quitter = aAway ? match.A : match.B;
                quitter.Forfeited = true;
                Complete(match, match.Other(quitter), false, $"{quitter.Name} did not reconnect in time and forfeits.");
            }
        }

        /// <summary>
        /// Removes a player from a running match outside the ordinary ways it ends: in a duel they forfeit,
        /// in a party they are simply out.
        /// </summary>
        void RemoveFromMatch(Player player, string reason)
        {
            var match = player.Match;
            if (match == null || match.Phase == MatchPhase.Completed) return;
            var slot = match.SlotOf(player);
            if (match.Party)
            {
                if (slot.Active) MarkLeft(match, slot, match.ClockStarted ? slot.GameMs : 0, " " + reason);
                return;
            }
            slot.Forfeited = true;
            Complete(match, match.Other(slot), false, $"{slot.Name} {reason}");
        }

        /// <summary>
        /// Settles a duel; parties go to CompleteParty. An aborted or winnerless end gives both
        /// sides Aborted. A friendly end gives Win and Loss without touching ratings or counts. A
        /// ranked end updates both ratings, credits wins, losses and best time, and marks both
        /// records dirty. Each side gets a MatchResult now, or on return. The match is logged, and
        /// the lobby is restored unless a survivor runs on. A repeat call does nothing.
        /// </summary>
        void Complete(Match match, Slot winner, bool aborted, string reason, MatchEnd end = MatchEnd.Other,
            bool keepRunning = false)
        {
            if (match.Phase == MatchPhase.Completed) return;
            if (match.Party) { CompleteParty(match, reason, aborted); return; }
            // Set before any message goes out, so any later Complete for this match returns at the
            // first check.
            match.Phase = MatchPhase.Completed;

            var a = match.A;
            var b = match.B;
            // Old ratings are read before the update, so each result can show the change.
            int oldA = a.Player.Record.Rating;
            int oldB = b.Player.Record.Rating;

            MatchOutcome outcomeA, outcomeB;
            if (aborted || winner == null)
            {
                outcomeA = outcomeB = MatchOutcome.Aborted;
            }
            else if (!match.Ranked)
            {
                outcomeA = winner == a ? MatchOutcome.Win : MatchOutcome.Loss;
                outcomeB = winner == b ? MatchOutcome.Win : MatchOutcome.Loss;
            }
            else
            {
                outcomeA = winner == a ? MatchOutcome.Win : MatchOutcome.Loss;
                outcomeB = winner == b ? MatchOutcome.Win : MatchOutcome.Loss;

                int newA = oldA, newB = oldB;
                // The score is 1.0 when A won and 0.0 when B won; both ratings are rewritten
                // through ref.
                Elo.Update(ref newA, ref newB, winner == a ? 1.0 : 0.0);
                a.Player.Record.Rating = newA;
                b.Player.Record.Rating = newB;
                Credit(a, outcomeA);
                Credit(b, outcomeB);
                NoteRankedPlayed(a.Player.Record);
                NoteRankedPlayed(b.Player.Record);
                _store.MarkDirty(a.Player.Record);
                _store.MarkDirty(b.Player.Record);
            }

            Deliver(a, new MatchResult
            {
                MatchId = match.Id,
                Outcome = outcomeA,
                YourTimeMs = a.FinishMs,
                OpponentTimeMs = b.FinishMs,
                OldRating = oldA,
                NewRating = a.Player.Record.Rating,
                Reason = reason,
                End = end,
                KeepRunning = keepRunning && ReferenceEquals(winner, a),
            });
            Deliver(b, new MatchResult
            {
                MatchId = match.Id,
                Outcome = outcomeB,
                YourTimeMs = b.FinishMs,
                OpponentTimeMs = a.FinishMs,
                OldRating = oldB,
                NewRating = b.Player.Record.Rating,
                Reason = reason,
                End = end,
                KeepRunning = keepRunning && ReferenceEquals(winner, b),
            });

            if (keepRunning && winner != null)
            {
                // The winner stays in the match (as a survivor) while the loser goes back to their lobby;
                // the match ends however their run does. Spectators stay with the winner.
                match.Survivor = winner;
                // Only the loser is unlinked. The winner's Match stays set, so their later state,
                // finish, death or forfeit is routed through SurvivorOf.
                match.Other(winner).Player.Match = null;
                _log($"match {Short(match)}: {winner.Name} keeps running after the win");
            }
            else
            {
                a.Player.Match = null;
                b.Player.Match = null;
                _matches.Remove(match.Id);
                EndAudience(match.Audience, $"The match is over: {reason}");
            }
            SendVoicePeers(new[] { a.Player, b.Player });
            _log($"match {Short(match)} complete: {reason}");
            // Aborted is taken from A's outcome alone, because both sides are always aborted
            // together.
            _matchLog.Append(new MatchEntry
            {
                Id = match.Id,
                Seed = match.Seed,
                Ranked = match.Ranked,
                EndedUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Reason = reason,
                Aborted = outcomeA == MatchOutcome.Aborted,
                WorldHashes = $"{match.A.WorldHash:X8} {match.B.WorldHash:X8}",
                BansJson = match.ArtifactBans ? MatchLog.BansJson(match.Banned, match.BannedBy) : null,
                A = new MatchSide { Id = a.Player.Id, Name = a.Name, Outcome = outcomeA.ToString(), TimeMs = a.FinishMs, Rating = a.Player.Record.Rating },
                B = new MatchSide { Id = b.Player.Id, Name = b.Name, Outcome = outcomeB.ToString(), TimeMs = b.FinishMs, Rating = b.Player.Record.Rating },
            });
            // With a survivor the lobby is still racing; it returns when that run does.
            if (match.Survivor == null) ReturnToLobby(match);
        }

        /// <summary>
        /// A win also lowers BestTimeMs when the winner finished faster than the stored best; a
        /// negative BestTimeMs means no best yet. A loss counts whether or not the loser finished.
        /// </summary>
        static void Credit(Slot slot, MatchOutcome outcome)
        {
            var r = slot.Player.Record;
            if (outcome == MatchOutcome.Win)
            {
                r.Wins++;
                if (slot.Finished && (r.BestTimeMs < 0 || slot.FinishMs < r.BestTimeMs))
                    r.BestTimeMs = slot.FinishMs;
            }
            else if (outcome == MatchOutcome.Loss)
                r.Losses++;
        }

        void Deliver(Slot slot, MatchResult result)
        {
            var player = slot.Player;
            if (player.Conn != null)
                player.Conn.Send(result);
            else
                player.PendingResult = result;       // they may be in the reconnect grace window; show it on return
        }

        // ------------------------------------------------------------------ party matches

        /// <summary>
        /// One member finished in a party match: the race carries on for everyone else, for the party
        /// finish window after the first finish.
        /// </summary>
        void OnPartyFinish(Match match, Slot slot, long now)
        {
            // Finished is already set on this slot, so the count includes it and the first
            // finisher gets place 1.
            int place = match.Slots.Count(s => s.Finished);
            slot.FinishOrder = place;
            _log($"match {Short(match)}: {slot.Name} finished {Standings.Ordinal(place)} in {RaceFormat.Time(slot.FinishMs, 2)}");
            // Only the first finish sets the deadline; later finishes do not extend it.
            if (match.PartyDeadlineMs < 0)
                match.PartyDeadlineMs = now + Math.Max(0, _options.PartyFinishWindowSeconds) * 1000L;
            SystemChat(match, $"{slot.Name} finished {Standings.Ordinal(place)} in {RaceFormat.Time(slot.FinishMs, 1)}."
                + (place == 1 && match.Slots.Any(s => s.Active) ? $" The match ends in {WindowText()}." : ""));
            BroadcastRoster(match);
            CheckPartyEnd(match, now);
        }

        /// <summary>
        /// Whole minutes are given as minutes: 60 gives "1 minute", 180 gives "3 minutes", 0 gives
        /// "0 minutes", and 90 gives "90 seconds".
        /// </summary>
        string WindowText()
        {
            int seconds = Math.Max(0, _options.PartyFinishWindowSeconds);
            return seconds % 60 == 0 ? $"{seconds / 60} minute" + (seconds == 60 ? "" : "s")
                : $"{seconds} seconds";
        }

        void OnPartyDeath(Match match, Slot slot, int raceTimeMs)
        {
            long elapsed = match.RaceElapsed(_now());
            slot.Died = true;
            slot.Out = true;
            // The reported death time is capped at MaxGameMs of the current race time and floored
            // at 0.
            slot.OutMs = (int)Math.Max(0, Math.Min(raceTimeMs, MaxGameMs(elapsed)));
            if (slot.OutMs > slot.GameMs) slot.GameMs = slot.OutMs;
            _log($"match {Short(match)}: {slot.Name} died at {RaceFormat.Time(slot.OutMs, 2)}");
            SystemChat(match, $"{slot.Name}{(slot.DeathText.Length > 0 ? " is out: " + slot.DeathText + "." : " died and is out.")}");
            BroadcastRoster(match);
            CheckPartyEnd(match, _now());
        }

        /// <summary>Someone left a party match of their own free will, or timed out: out of the match.</summary>
        void MarkLeft(Match match, Slot slot, int raceMs, string what)
        {
            // Only active slots can leave, so a second leave, or one from a finished racer, is
            // ignored.
            if (!slot.Active) return;
            slot.Out = true;
            slot.Forfeited = true;
            slot.OutMs = raceMs;
            _log($"match {Short(match)}: {slot.Name}{what}");
            SystemChat(match, $"{slot.Name}{what}");
            BroadcastRoster(match);
            AfterSomeoneOut(match);
        }

        /// <summary>Takes a party runner out of the match for cheats or an impossible finish.</summary>
        void Disqualify(Match match, Slot slot, string why)
        {
            slot.Cheated = true;
            slot.Out = true;
            // The out time is the last game timer the server accepted.
            slot.OutMs = slot.GameMs;
            _log($"match {Short(match)}: {slot.Name} disqualified: {why}");
            SystemChat(match, $"{slot.Name} was disqualified: {why}.");
            BroadcastRoster(match);
            AfterSomeoneOut(match);
        }

        /// <summary>
        /// Decides what a departure changes. With nobody active and nobody finished, the match
        /// ends, as aborted only if it never started. In Preparing, the ready check may now open,
        /// or an open one may now have everyone ready. Otherwise the party end rules run.
        /// </summary>
        void AfterSomeoneOut(Match match)
        {
            if (match.Phase == MatchPhase.Completed) return;
            if (!match.Slots.Any(s => s.Active))
            {
                if (!match.Slots.Any(s => s.Finished))
                {
                    CompleteParty(match, "Everyone left the match.", aborted: match.Phase == MatchPhase.Preparing);
                    return;
                }
            }
            if (match.Phase == MatchPhase.Preparing)
            {
                if (match.ReadyDeadlineMs < 0) TryStartReadyCheck(match);
                else if (AllReady(match)) StartCountdown(match);
            }
            else
                CheckPartyEnd(match, _now());
        }

        /// <summary>
        /// Party end rules in order. Nobody active ends the match. One active racer with no
        /// finisher goes to the last-standing rule. Then come the finish window after the first
        /// finish and the match time limit. Last, the match ends if every remaining racer never
        /// readied and has at most one split.
        /// </summary>
        void CheckPartyEnd(Match match, long now)
        {
            // A match only ends here once it has been started.
            if (match.Phase != MatchPhase.Running && match.Phase != MatchPhase.Settling && match.Phase != MatchPhase.Countdown)
                return;
            var active = match.Slots.Where(s => s.Active).ToList();
            if (active.Count == 0)
            {
                // Everyone finished, or out: the standings are already final.
                CompleteParty(match, "Everyone has finished or is out.", aborted: false);
                return;
            }
            if (active.Count == 1 && CheckLastStanding(match, active[0]))
                return;
            if (match.PartyDeadlineMs >= 0 && now >= match.PartyDeadlineMs)
            {
                CompleteParty(match, $"Time is up: {WindowText()} after the first finish.", aborted: false);
                return;
            }
            if (match.ClockStarted && match.RaceElapsed(now) > _options.MatchTimeLimitSeconds * 1000L)
            {
                CompleteParty(match, "Time limit reached.", aborted: false);
                return;
            }
            // Only players who never readied up and barely got going are left.
            if (active.All(s => !s.Ready && s.Splits.Count <= 1))
                CompleteParty(match, "Only players who never readied up were left.", aborted: false);
        }

        /// <summary>
        /// Out means not finished and out by any route. Splits are added in index order.
        /// </summary>
        static RacerProgress ProgressOf(Slot s)
        {
            var p = new RacerProgress
            {
                Racer = s.Racer,
                Name = s.Name,
                Finished = s.Finished,
                FinishMs = s.FinishMs,
                FinishOrder = s.FinishOrder,
                Out = !s.Finished && (s.Out || s.Died || s.Forfeited),
                OutMs = s.OutMs,
                Disqualified = s.Cheated,
            };
            foreach (var split in s.Splits.Values.OrderBy(x => x.Index))
                p.AddSplit(split.Level, split.Region, split.RaceTimeMs);
            return p;
        }

        /// <summary>
        /// Ends a party. Standings come from Standings.Rank, and pre-race statuses are reported as
        /// Racing. Each player gets a place, a result text and the standings, and ratings stay as
        /// they were. Aborted results carry place 0 and no standings. Afterwards every player is
        /// unlinked, watchers are dismissed and the lobby is restored.
        /// </summary>
        void CompleteParty(Match match, string reason, bool aborted)
        {
            if (match.Phase == MatchPhase.Completed) return;
            var now = _now();
            // The race time at the end, clamped into int range, or 0 if the clock never started.
            // It is passed to Standings.Rank.
            int timeLimitMs = match.ClockStarted ? (int)Math.Max(0, Math.Min(int.MaxValue, match.RaceElapsed(now))) : 0;
            match.Phase = MatchPhase.Completed;

            var standings = Standings.Rank(match.Slots.Select(ProgressOf), timeLimitMs);
            var result = new List<Standing>();
            for (int i = 0; i < standings.Count; i++)
            {
                var row = standings[i];
                var slot = match.Slots.First(s => s.Racer == row.Racer);
                var status = StatusOf(match, slot);
                if (status == RacerStatus.Racing || status == RacerStatus.Ready
                    || status == RacerStatus.Loaded || status == RacerStatus.Loading)
                    status = RacerStatus.Racing;
                result.Add(new Standing
                {
                    Racer = (byte)row.Racer,
                    Name = row.Name,
                    Place = i + 1,
                    Status = status,
                    TimeMs = row.Finished ? row.FinishMs : row.Out ? row.OutMs : -1,
                    Levels = row.Levels,
                    Note = slot.Died ? slot.DeathText : "",
                });
            }
            // The first-ranked row names the winner. Its finish time is everyone's OpponentTimeMs,
            // or -1 when the winner did not finish.
            var firstSlot = match.Slots.First(x => x.Racer == standings[0].Racer);
            int winnerTimeMs = firstSlot.Finished ? firstSlot.FinishMs : -1;

            foreach (var slot in match.Slots)
            {
                int place = result.First(x => x.Racer == slot.Racer).Place;
                string text = aborted ? reason : $"{reason}{(place == 1 ? " You won!" : $" {firstSlot.Name} won.")}";
                Deliver(slot, new MatchResult
                {
                    MatchId = match.Id,
                    Outcome = aborted ? MatchOutcome.Aborted : place == 1 ? MatchOutcome.Win : MatchOutcome.Loss,
                    YourTimeMs = slot.Finished ? slot.FinishMs : -1,
                    OpponentTimeMs = winnerTimeMs,
                    OldRating = slot.Player.Record.Rating,
                    NewRating = slot.Player.Record.Rating,
                    Reason = text,
                    End = slot.Finished ? MatchEnd.Finish : slot.Died ? MatchEnd.Death : MatchEnd.Other,
                    Place = aborted ? 0 : place,                 // 0 on an aborted result, so nobody reads a place out of it
                    Standings = aborted ? new List<Standing>() : result,
                });
                slot.Player.Match = null;
            }
            _matches.Remove(match.Id);
            EndAudience(match.Audience, $"The match is over: {reason}");
            SendVoicePeers(match.Slots.Select(s => s.Player));
            _log($"match {Short(match)} complete: {reason}{(aborted ? "" : " Winner " + standings[0].Name + ".")}");
            ReturnToLobby(match);
        }

        // ------------------------------------------------------------------ artifact bans

        void HandleBanReady(Player player, BanReady ready)
        {
            var match = player.Match;
            if (match == null || match.Id != ready.MatchId || !match.ArtifactBans || match.Phase != MatchPhase.Preparing) return;
            var slot = match.SlotOf(player);
            // Once a shared pool exists, or this slot already sent its own pool, a repeat only
            // resends the state.
            if (match.BansDone || match.BanPool != null || slot.BanPool != null)
            {
                SendBanState(match, slot);       // a repeat: catch up, do not redo
                return;
            }
            // Only the cleaned pool is kept.
            slot.BanPool = CleanPool(ready.Pool);
            if (match.Other(slot).BanPool == null)
            {
                SendBanState(match, slot);       // wait for the opponent's list
                return;
            }
            // The shared pool keeps A's order and only the items both sides listed.
            match.BanPool = match.A.BanPool.Where(item => match.B.BanPool.Contains(item)).ToList();
            if (match.BanPool.Count == 0)        // nothing in common: no bans
            {
                FinishBans(match);
                return;
            }
            // Seed parity picks the first banner: an even seed lets A start.
            match.BanTurn = (match.Seed & 1) == 0 ? match.A : match.B;
            match.BanDeadlineMs = _now() + _options.BanTurnSeconds * 1000L;
            _log($"match {Short(match)}: bans open, {match.BanTurn.Name} first");
            BroadcastBans(match);
        }

        void HandleBanPick(Player player, BanPick pick)
        {
            var match = player.Match;
            if (match == null || match.Id != pick.MatchId || match.BansDone || match.BanPool == null) return;
            var slot = match.SlotOf(player);
            var item = pick.Item ?? "";
            // An empty item is a pass. A non-empty item must be in the pool and not yet banned.
            if (!ReferenceEquals(match.BanTurn, slot) || (item.Length > 0 && (!match.BanPool.Contains(item) || match.Banned.Contains(item))))
            {
                SendBanState(match, slot);       // out of turn, or a stale list: correct the client instead of scolding it
                return;
            }
            if (item.Length > 0)
            {
                match.Banned.Add(item);
                match.BannedBy.Add(slot.Name);
                _log($"match {Short(match)}: {slot.Name} banned {item}");
            }
            else
                _log($"match {Short(match)}: {slot.Name} passed");
            NextBanTurn(match);
        }

        /// <summary>
        /// With TurnsPerMatch 2, each side gets one turn. Example: with a one-item pool, A bans
        /// that item and the bans finish after a single turn.
        /// </summary>
        void NextBanTurn(Match match)
        {
            match.BanTurnsTaken++;
            // One turn each, or the whole pool is gone.
            if (match.BanTurnsTaken >= TurnsPerMatch || match.Banned.Count >= match.BanPool.Count)
            {
                FinishBans(match);
                return;
            }
            match.BanTurn = match.Other(match.BanTurn);
            match.BanDeadlineMs = _now() + _options.BanTurnSeconds * 1000L;
            BroadcastBans(match);
        }

        void FinishBans(Match match)
        {
            match.BansDone = true;
            match.BanTurn = null;
            // The loading window only starts now, so a slow ban phase does not count against it.
            match.PrepareSinceMs = _now();
            BroadcastBans(match);
        }

        /// <summary>Someone ran out of time on their turn: the pass counts.</summary>
        void TickBans(Match match, long now)
        {
            // A turn that times out counts as a pass. The BanTurn check keeps this idle before the
            // pool exists and after the bans end.
            if (match.BansDone || match.BanTurn == null || now < match.BanDeadlineMs) return;
            _log($"match {Short(match)}: {match.BanTurn.Name} ran out of time to ban");
            NextBanTurn(match);
        }

        void BroadcastBans(Match match)
        {
            SendBanState(match, match.A);
            SendBanState(match, match.B);
        }

        void SendBanState(Match match, Slot to)
        {
            // Seconds left round up: 1,001 ms shows 2, and no turn shows 0.
            long left = match.BanTurn == null ? 0 : Math.Max(0, match.BanDeadlineMs - _now());
            to.Player.Send(new BanState
            {
                MatchId = match.Id,
                Pool = match.BanPool != null ? new List<string>(match.BanPool) : new List<string>(),
                Banned = new List<string>(match.Banned),
                BannedBy = new List<string>(match.BannedBy),
                TurnName = match.BanTurn != null ? match.BanTurn.Name : "",
                YourTurn = ReferenceEquals(match.BanTurn, to),
                SecondsLeft = (int)((left + 999) / 1000),
                Done = match.BansDone,
            });
        }

        /// <summary>Cleans a client's pool: known artifact id shapes only, deduplicated, at most 16 items.</summary>
        static List<string> CleanPool(List<string> pool)
        {
            // An entry is skipped when it is empty, too long, a repeat, or holds anything but
            // ASCII letters, digits and underscores. The loop stops at MaxBanPool items.
            var clean = new List<string>();
            if (pool == null) return clean;
            foreach (var raw in pool)
            {
                if (clean.Count >= ProtocolConstants.MaxBanPool) break;
                if (string.IsNullOrEmpty(raw) || raw.Length > ProtocolConstants.MaxItemNameLength || clean.Contains(raw)) continue;
                if (!raw.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) continue;
                clean.Add(raw);
            }
            return clean;
        }

        // ------------------------------------------------------------------ chat

        public int GlobalChatLineCount => _globalChat.Count;

        /// <summary>
        /// Routes one chat line. The room is chosen in this order: Global if asked for, then the
        /// player's match, the run they watch, their lobby, and the lobby they watch. Only Global
        /// and lobby rooms are stored for history. The sender is always among the recipients, so
        /// their own line comes back to them.
        /// </summary>
        void HandleChat(Player player, ChatSend chat)
        {
            var text = CleanChat(chat.Text);
            // A line that cleans down to nothing is dropped without a reply.
            if (text.Length == 0) return;
            bool global = chat.Room == ChatRooms.Global;

            IEnumerable<Player> recipients;
            List<ChatMessage> log = null;
            if (global)
            {
                if (!player.InGlobalChat)
                {
                    player.Send(new ChatMessage { System = true, Room = ChatRooms.Global, Text = "You are not in the Global chat: add it with the + next to the chat tabs." });
                    return;
                }
                recipients = _byConnection.Values.Where(p => p.InGlobalChat).ToList();
                log = _globalChat;
            }
            else if (player.Match != null)
            {
                // Everyone in the match room: the players, and anyone watching.
                recipients = player.Match.Slots.Select(s => s.Player).Concat(player.Match.Audience.Spectators).Distinct();
                // The lobby's own tab follows the player back once the match is over.
                if (player.Lobby != null) log = player.Lobby.Chat;
            }
            else if (player.Watching is Audience audience)
            {
                // A watcher talks to the room of what they watch.
                recipients = AudienceRoom(audience);
            }
            else if (player.Lobby != null)
            {
                recipients = player.Lobby.Members.Concat(player.Lobby.Spectators);
                log = player.Lobby.Chat;      // kept for players who join later
            }
            else if (player.WatchingLobby is Lobby watched)
            {
                recipients = watched.Members.Concat(watched.Spectators);
                log = watched.Chat;
            }
            else
            {
                player.Send(new ChatMessage { System = true, Text = "The Match chat works in lobbies and matches: there is nobody to talk to right now." });
                return;
            }

            long now = _now();
            int limit = _options.ChatLinesPer5Seconds;
            bool tripped = false;
            // A limit of 0 or less turns rate limiting off. While silenced, each attempt only
            // learns the time left. Otherwise the line joins a 5 s window, and the line that fills
            // the window is still delivered before the sender is silenced. Example: with a limit
            // of 4, the fourth line within 5 s goes out and then trips the silence.
            if (limit > 0)
            {
                if (now < player.ChatSilencedUntilMs)
                {
                    int remainingMs = (int)(player.ChatSilencedUntilMs - now);
                    // Rounds up: 1,200 ms left reads "2 more seconds".
                    int seconds = (remainingMs + 999) / 1000;
                    player.Send(new ChatMessage { System = true, Room = chat.Room, SilencedMs = remainingMs,
                        Text = "Silenced for " + seconds + (seconds == 1 ? " more second." : " more seconds.") });
                    return;
                }
                var times = player.ChatTimes;
                while (times.Count > 0 && times.Peek() <= now - ChatWindowMs) times.Dequeue();
                times.Enqueue(now);
                tripped = times.Count >= limit;
            }

            var line = new ChatMessage { From = player.Record.Name, Text = text, Room = global ? ChatRooms.Global : ChatRooms.Match, SentUnixMs = now };
            if (log != null)
            {
                log.Add(line);
                PruneChat(log, now);
            }
            foreach (var other in recipients)
                other.Send(line);

            if (tripped)
            {
                // Clearing the times means the window starts empty when the silence ends.
                player.ChatTimes.Clear();
                player.ChatSilencedUntilMs = now + ChatWindowMs;
                player.Send(new ChatMessage { System = true, Room = line.Room, SilencedMs = ChatSilenceMs,
                    Text = "Slow down.. Silenced for 5 seconds" });
            }
        }

        /// <summary>Tells the others in the room that this player is typing. Not stored, not rate limited.</summary>
        void HandleChatTyping(Player player, ChatTyping typing)
        {
            long now = _now();
            // Only "typing" notices are throttled to one per 400 ms. A "stopped" notice always
            // goes out, and it resets the throttle too.
            if (typing.Typing && now - player.LastTypingMs < TypingIntervalMs) return;
            player.LastTypingMs = now;
            IEnumerable<Player> recipients;
            byte room;
            if (typing.Room == ChatRooms.Global)
            {
                if (!player.InGlobalChat) return;
                recipients = _byConnection.Values.Where(p => p.InGlobalChat);
                room = ChatRooms.Global;
            }
            else if (player.Match != null)
            {
                // Watchers are in the room too.
                recipients = player.Match.Slots.Select(s => s.Player).Concat(player.Match.Audience.Spectators).Distinct();
                room = ChatRooms.Match;
            }
            else if (player.Watching is Audience watching)
            {
                recipients = AudienceRoom(watching);
                room = ChatRooms.Match;
            }
            else if (player.Lobby != null)
            {
                recipients = player.Lobby.Members.Concat(player.Lobby.Spectators);
                room = ChatRooms.Match;
            }
            else if (player.WatchingLobby is Lobby watched)
            {
                recipients = watched.Members.Concat(watched.Spectators);
                room = ChatRooms.Match;
            }
            else return;

            var note = new ChatTypingNote { Room = room, From = player.Record.Name, Typing = typing.Typing };
            // The sender, offline players and clients below TypingVersion are skipped.
            foreach (var other in recipients.ToList())
                if (!ReferenceEquals(other, player) && other.Conn != null && BuildTag.AtLeast(other.ClientVersion, TypingVersion))
                    other.Send(note);
        }

        void HandleChatJoin(Player player, ChatJoin join)
        {
            if (join.Room != ChatRooms.Global) return;      // the match room lives and dies with its match
            if (!join.Join)
            {
                player.InGlobalChat = false;                       // no echo: the client already closed its tab
                return;
            }
            // Adding the room again while already in it does not replay the history a second time.
            if (player.InGlobalChat) return;
            player.InGlobalChat = true;
            SendChatHistory(player, _globalChat);
        }

        /// <summary>Replays a room's recent lines, marked as history so the client can tell them from now.</summary>
        void SendChatHistory(Player player, List<ChatMessage> lines)
        {
            PruneChat(lines, _now());
            // Shows at most the last 150 of the up to 300 kept lines.
            int firstShown = Math.Max(0, lines.Count - ChatHistoryLines);
            for (int i = firstShown; i < lines.Count; i++)
            {
                var line = lines[i];
                player.Send(new ChatMessage { From = line.From, Text = line.Text, System = line.System, Room = line.Room, SentUnixMs = line.SentUnixMs, History = true });
            }
        }

        /// <summary>
        /// Counts lines to drop from the front while more than 300 remain or the front line is a
        /// day old. Lines are appended in sending order, so the first young line within the cap
        /// stops the count. Example: 305 recent lines drop 5.
        /// </summary>
        static void PruneChat(List<ChatMessage> lines, long now)
        {
            int drop = 0;
            while (drop < lines.Count && (lines.Count - drop > ChatKeepLines || lines[drop].SentUnixMs <= now - ChatKeepMs)) drop++;
            if (drop > 0) lines.RemoveRange(0, drop);
        }

        void SystemChat(Match match, string text) => SystemChat(match.Slots.Select(s => s.Player), text);

        /// <summary>
        /// System notices are sent, never stored.
        /// </summary>
        static void SystemChat(IEnumerable<Player> to, string text)
        {
            var notice = new ChatMessage { System = true, Text = text };
            foreach (var p in to) p.Send(notice);
        }

        /// <summary>Keeps control characters and junk out: a chat message is plain text, nothing a renderer should interpret.</summary>
        internal static string CleanChat(string raw)
        {
            // Runs of whitespace become one space, leading spaces are swallowed and trailing ones
            // trimmed. Control and surrogate characters are dropped, so characters outside the
            // Basic Multilingual Plane disappear, and so do the zero-width space and the two
            // bidirectional override marks. Output stops at MaxChatLength characters. Example: "
            // hi\t\tthere " gives "hi there".
            if (string.IsNullOrEmpty(raw)) return "";
            var sb = new System.Text.StringBuilder(raw.Length);
            bool lastWasSpace = true;          // swallows leading spaces too
            foreach (char c in raw)
            {
                if (char.IsWhiteSpace(c))
                {
                    if (!lastWasSpace) sb.Append(' ');
                    lastWasSpace = true;
                    continue;
                }
                if (char.IsControl(c) || char.IsSurrogate(c) || c == 0x200B || c == 0x202E || c == 0x202D) continue;
                sb.Append(c);
                lastWasSpace = false;
                if (sb.Length >= ProtocolConstants.MaxChatLength) break;
            }
            return sb.ToString().Trim();
        }

        // ------------------------------------------------------------------ features and the lobby browser

        /// <summary>What the connected client can be offered beyond the bare protocol. Sent once, on sign-in.</summary>
        void SendFeatures(Player player)
        {
            // Clients below BrowserVersion get no features message. Others get one flag per
            // feature their version supports; the player list also needs PlayerListEnabled, which
            // is false.
            if (!BuildTag.AtLeast(player.ClientVersion, BrowserVersion)) return;
            player.Send(new ServerFeatures
            {
                LobbyBrowser = true,
                ChatTyping = BuildTag.AtLeast(player.ClientVersion, TypingVersion),
                LobbySegments = BuildTag.AtLeast(player.ClientVersion, SegmentsVersion),
                KeepRunning = BuildTag.AtLeast(player.ClientVersion, KeepRunningVersion),
                PlayerList = PlayerListEnabled && BuildTag.AtLeast(player.ClientVersion, PlayerListVersion),
                Spectate = BuildTag.AtLeast(player.ClientVersion, SpectateVersion),
            });
        }

        void HandleLobbyVisibility(Player player, LobbyVisibility visibility)
        {
            var lobby = player.Lobby;
            // Host only; setting the value the lobby already has does nothing.
            if (lobby == null || !ReferenceEquals(lobby.Host, player) || lobby.Public == visibility.Public) return;
            lobby.Public = visibility.Public;
            _log($"{player.Record.Name}{(lobby.Public ? " listed their lobby in the browser" : " took their lobby out of the browser")}");
        }

        void HandleLobbyListRequest(Player player)
        {
            long now = _now();
            // A request within 1.5 s of the last answer gets no reply.
            if (now - player.LastLobbyListMs < LobbyListIntervalMs) return;
            player.LastLobbyListMs = now;
            var version = BuildTag.ShortVersion(player.ClientVersion);
            // Lists public lobbies that have a connected host on the same short client version.
            // Joinable ones (not racing, not full) come first, then fuller ones, then older ones.
            // The list is cut at MaxEntries, and Cut is set when that happens.
            var open = _lobbies.Values
                .Where(l => l.Public && l.Host.Conn != null && l.Members.Count > 0
                    && BuildTag.ShortVersion(l.Host.ClientVersion) == version)
                .OrderBy(l => l.Match == null && l.Members.Count < l.MaxPlayers ? 0 : 1)
                .ThenByDescending(l => l.Members.Count)
                .ThenBy(l => l.CreatedMs)
                .ToList();
            var list = new LobbyList { Cut = open.Count > LobbyList.MaxEntries, WithSegments = BuildTag.AtLeast(player.ClientVersion, SegmentsVersion) };
            foreach (var l in open.Take(LobbyList.MaxEntries))
                list.Entries.Add(new LobbyListEntry
                {
                    LobbyId = l.Id,
                    Host = l.Host.Record.Name,
                    Mode = l.Mode,
                    Rules = l.Rules,
                    Members = (byte)l.Members.Count,
                    MaxPlayers = (byte)l.MaxPlayers,
                    Racing = l.Match != null,
                    Segment = l.Segment,
                });
            player.Send(list);
        }

        // ------------------------------------------------------------------ runs kept after the win

        /// <summary>The surviving slot of a finished duel, if this player is the one whose run is still going.</summary>
        static Slot SurvivorOf(Match match, Player player)
            => match.Survivor != null && ReferenceEquals(match.Survivor.Player, player) ? match.Survivor : null;

        /// <summary>The winner who kept running reached the end: the match result stays as it was; the time
        /// counts as a finished run and, in a ranked match, goes to the board.</summary>
        void SurvivorFinished(Match match, PlayerFinished finished)
        {
            var slot = match.Survivor;
            // A finish from another attempt, or one with cheats, ends the post-win run without
            // counting it.
            if (finished.Attempt != slot.Attempt || finished.Cheated)
            {
                EndSurvivor(match, finished.Cheated ? "used cheats after the win" : "ended their run");
                return;
            }
            long elapsed = match.RaceElapsed(_now());
            // Clamped like a normal finish, but with no real-time check and no effect on the match
            // result.
            long claimed = Math.Max(MinGameMs(elapsed), Math.Min((long)finished.RaceTimeMs, MaxGameMs(elapsed)));
            slot.Finished = true;
            slot.FinishMs = (int)Math.Min(int.MaxValue, claimed);
            _log($"match {Short(match)}: {slot.Name} finished after the win in {RaceFormat.Time(slot.FinishMs, 2)}");
            // Counted and sent to the board only when plausible; an implausible time still ends
            // the run.
            if (ImplausibleFinish(slot, claimed) == null) CountFinishedRun(slot.Player, match.Ranked, match.Segment);
            if (match.Ranked && ImplausibleFinish(slot, claimed) == null)
                SubmitBoardRun(BoardKind.DuelTime, slot.Player, slot.FinishMs, match.Seed, match.Rules,
                    match.Banned, slot.Player.GameBuild, slot.Recorder, slot.Watch);
            EndSurvivor(match, null);
        }

        /// <summary>Ends a post-win run, from either side or the clock.</summary>
        void EndSurvivor(Match match, string why)
        {
            var slot = match.Survivor;
            if (slot == null) return;
            match.Survivor = null;
            if (why != null) _log($"match {Short(match)}: {slot.Name} {why}");
            // Unlinked only if the player is still linked to this match.
            if (ReferenceEquals(slot.Player.Match, match)) slot.Player.Match = null;
            _matches.Remove(match.Id);
            EndAudience(match.Audience, $"{slot.Name}'s run is over.");
            // With the survivor gone, the lobby's match is over and ReturnToLobby can clear it.
            ReturnToLobby(match);
        }

        /// <summary>A run that kept going was ended by its player.</summary>
        void HandleEndRun(Player player, EndRun end)
        {
            var match = player.Match;
            if (match == null || match.Id != end.MatchId) return;
            if (SurvivorOf(match, player) != null)
            {
                EndSurvivor(match, "ended their run after the win");
                return;
            }
            // The last one standing in a party ends their run the same way.
            var slot = match.SlotOf(player);
            // The party branch accepts only a racer already told they are last standing. Marking
            // them out lets CheckPartyEnd apply the end rules.
            if (!match.Party || slot == null || !slot.Active || !slot.LastStandingSent) return;
            slot.Out = true;
            slot.OutMs = slot.GameMs;
            _log($"match {Short(match)}: {slot.Name} ended their run as the last one standing");
            CheckPartyEnd(match, _now());
        }

        void TickSurvivors(long now)
        {
            // A post-win run is cut off at the match time limit, on the same race clock as the
            // match.
            foreach (var match in _matches.Values.Where(m => m.Survivor != null).ToList())
                if (match.RaceElapsed(now) > _options.MatchTimeLimitSeconds * 1000L)
                    EndSurvivor(match, "reached the time limit after the win");
        }

        /// <summary>In a party match nobody else is still playing and nobody has finished. Without the
        /// lobby's option the match ends here (true); with it, the last one is told once that they may keep
        /// running and the match goes on (false).</summary>
        bool CheckLastStanding(Match match, Slot last)
        {
            // Once anyone has finished, the finish window governs instead, so this returns false.
            // Example: four racers, three died, none finished. Without LetLastFinish the fourth
            // wins now; with it, they are told once and race on until they finish, die, leave or
            // run out of time.
            if (match.Slots.Any(s => s.Finished) || match.Slots.Count(s => s.Active) != 1 || !match.ClockStarted) return false;
            if (!match.LetLastFinish)
            {
                CompleteParty(match, $"{last.Name} is the last one standing.", aborted: false);
                return true;
            }
            if (last.LastStandingSent) return false;
            last.LastStandingSent = true;
            // Only a client that knows the message is sent it.
            if (BuildTag.AtLeast(last.Player.ClientVersion, KeepRunningVersion))
                last.Player.Send(new LastStanding { MatchId = match.Id });
            SystemChat(match, $"{last.Name} is the last one standing.");
            return false;
        }

        void HandleLobbyOptions(Player player, LobbyOptions options)
        {
            var lobby = player.Lobby;
            // Host only, and only when the value changes.
            if (lobby == null || !ReferenceEquals(lobby.Host, player) || lobby.LetLastFinish == options.LetLastFinish) return;
            lobby.LetLastFinish = options.LetLastFinish;
            BroadcastLobby(lobby);
        }

        /// <summary>A completed run: counted as ranked or unranked. Segment runs are not counted.</summary>
        void CountFinishedRun(Player player, bool ranked, byte segment)
        {
            // Segment runs return before the record is touched.
            if (segment != 0) return;
            if (ranked)
                player.Record.RankedRuns++;
            else
                player.Record.UnrankedRuns++;
            _store.MarkDirty(player.Record);
        }

        void CountReset(Player player)
        {
            player.Record.Resets++;
            _store.MarkDirty(player.Record);
        }

        void HandleRunNote(Player player, RunNote note)
        {
            long now = _now();
            // These notes are counted only for the player's record. A finished note counts an
            // unranked run at most once a minute, and a restart counts a reset at most once a
            // second. Other kinds are ignored.
            if (note.Kind == RunNote.Finished)
            {
                if (now - player.LastRunNoteFinishMs < RunNoteFinishGapMs) return;
                player.LastRunNoteFinishMs = now;
                CountFinishedRun(player, false, note.Segment);
            }
            else if (note.Kind == RunNote.Restarted)
            {
                if (now - player.LastRunNoteRestartMs < RunNoteRestartGapMs) return;
                player.LastRunNoteRestartMs = now;
                CountReset(player);
            }
        }

        // ------------------------------------------------------------------ spectating

        static bool Watchable(Player p)
        {
            if (p.Solo != null) return SoloWatchable(p);
            var match = p.Match;
            if (match == null) return false;
            if (match.Lobby != null && !match.Lobby.Public) return false;
            if (match.Survivor != null) return ReferenceEquals(match.Survivor.Player, p);
            return match.ClockStarted && match.SlotOf(p) != null && match.SlotOf(p).Active;
        }

        void HandleSpectateRequest(Player player, SpectateRequest request)
        {
            // A racer who is out of their own match may go on watching it.
            if (request.OwnMatch != Guid.Empty)
            {
                // OwnMatch asks to go on watching one's own match. This is refused for
                // non-members, for the survivor, and for a member still active in it. own is true
                // while the player is still linked to the match, which makes Watch skip the
                // catch-up.
                if (!_matches.TryGetValue(request.OwnMatch, out var own)) return;
                var mine = own.SlotOf(player);
                if (mine == null || ReferenceEquals(own.Survivor, mine) || (ReferenceEquals(player.Match, own) && mine.Active)) return;
                Watch(player, own.Audience, ReferenceEquals(player.Match, own), Leader(own).Racer);
                return;
            }
            // Outside that case, a player in a match or solo run cannot watch.
            if (player.Match != null || player.Solo != null)
            {
                player.Send(new SpectateEnd { Reason = "Finish your match or run first." });
                return;
            }

            Player target = null;
            Match match = null;
            // Tag finds a connected player; LobbyId finds a public lobby, which is watched through
            // WatchLobby. Tag is checked first, so LobbyId counts only when Tag is 0.
            if (request.Tag != 0)
            {
                target = _players.Values.FirstOrDefault(p => p.Tag == request.Tag && p.Conn != null);
                if (target != null) match = target.Match;
            }
            else if (request.LobbyId != 0 && _lobbies.TryGetValue(request.LobbyId, out var lobby) && lobby.Public)
            {
                WatchLobby(player, lobby);
                return;
            }

            if (target != null && target.Solo != null && SoloWatchable(target))
            {
                Watch(player, SoloAudience(target), false);
                return;
            }

            // A match is watchable when it has no lobby or a public one, and its clock has started
            // or a survivor runs on.
            bool watchable = match != null && (match.Lobby == null || match.Lobby.Public)
                && (match.ClockStarted || match.Survivor != null);
            if (!watchable)
            {
                player.Send(new SpectateEnd { Reason = target != null ? $"{target.Record.Name} is not in a match that can be watched." : "That match cannot be watched." });
                return;
            }
            // Watching takes the player out of the ranked queue.
            if (player.Queue != null)
            {
                RemoveFromQueue(player);
                player.Send(new QueueStatus { Queued = false, PlayersQueued = _queue.Count });
            }
            // follow picks the target's racer. Without a target it stays 0, and SpectateStartOf
            // falls back to the leader if that slot is not active.
            byte follow = 0;
            if (target != null && match.SlotOf(target) != null)
                follow = match.SlotOf(target).Racer;
            Watch(player, match.Audience, false, follow);
        }

        /// <summary>
        /// Attaches a watcher. Nothing happens if the player is already in this audience, or if no
        /// start message can be built. Outside watchers get the roster, splits and finishes so far.
        /// Every watcher gets each other racer's kept events. Then everyone hears the new spectator
        /// count.
        /// </summary>
        void Watch(Player player, Audience audience, bool own, byte follow = 0)
        {
            if (ReferenceEquals(player.Watching, audience)) return;
            // A player watches one audience at a time.
            StopWatching(player, null);
            var start = audience.Match != null ? SpectateStartOf(audience.Match, follow) : SoloSpectateStart(audience.Solo);
            if (start == null) return;
            start.Own = own;
            audience.Spectators.Add(player);
            player.Watching = audience;
            player.Send(start);

            var match = audience.Match;
            if (match != null && !own)
            {
                // Catch a new watcher up on the race so far.
                long now = _now();
                player.Send(RosterFor(match, null, now));
                foreach (var slot in match.Slots)
                {
                    foreach (var s in slot.Splits.Values.OrderBy(x => x.Index))
                        player.Send(ToOpponentSplit(s, slot));
                    if (slot.Finished)
                        player.Send(new OpponentFinished { Attempt = slot.Attempt, RaceTimeMs = slot.FinishMs, Racer = slot.Racer });
                }
            }
            if (match != null)
            {
                foreach (var slot in match.Slots)
                    if (!ReferenceEquals(slot.Player, player))
                        SendEventHistory(player, slot.Events);
            }
            if (audience.Solo != null)
                SendEventHistory(player, SoloEvents(audience.Solo));
            _log($"{player.Record.Name} watches {AudienceName(audience)}");
            SendSpectatorCount(audience);
        }

        SpectateStart SpectateStartOf(Match match, byte follow)
        {
            var slot = match.Slots.FirstOrDefault(s => s.Racer == follow);
            // A follow target who is out of the race, and is not the survivor, is replaced by the
            // leader.
            if (slot == null || (!slot.Active && !ReferenceEquals(slot, match.Survivor)))
                slot = Leader(match);
            return new SpectateStart
            {
                MatchId = match.Id,
                Seed = match.Seed,
                Mode = match.Mode,
                Rules = match.Rules,
                Ranked = match.Ranked,
                Competitive = _options.Competitive,
                Segment = match.Segment,
                GoServerTimeMs = match.GoMs,
                WatchRacer = slot.Racer,
                Bans = new List<string>(match.Banned),
            };
        }

        /// <summary>Who a watcher follows by default: the survivor, else the active racer furthest along.</summary>
        static Slot Leader(Match match)
        {
            if (match.Survivor != null) return match.Survivor;
            Slot best = null;
            // Only a strictly larger split count replaces best, so ties keep the lower racer
            // number. With nobody active, the first slot is used.
            foreach (var s in match.Slots)
                if (s.Active && (best == null || s.Splits.Count > best.Splits.Count))
                    best = s;
            return best ?? match.Slots[0];
        }

        void HandleRunEvent(Player player, RunEvent e)
        {
            // Kind 0 and kinds above Max are dropped. EventAllowed runs before the match check, so
            // events sent outside a match still use up the player's allowance.
            if (e.Kind == 0 || e.Kind > RunEventKind.Max || !EventAllowed(player)) return;
            var match = player.Match;
            if (match == null) return;
            var slot = match.SlotOf(player);
            // Accepted from an active racer after the clock started, or from the survivor at any
            // time.
            if (slot == null || ((!slot.Active || !match.ClockStarted) && !ReferenceEquals(match.Survivor, slot))) return;
            e.Name = NameSanitizer.CleanLabel(e.Name);
            var relayed = OpponentEvent.From(e, slot.Racer);
            Keep(slot.Events, relayed);
            // Events go only to watchers, never to other racers and never back to the sender.
            foreach (var watcher in match.Audience.Spectators)
                if (!ReferenceEquals(watcher, player)) watcher.Send(relayed);
        }

        bool EventAllowed(Player player)
        {
            long now = _now();
            var times = player.EventTimes;
            while (times.Count > 0 && times.Peek() <= now - EventWindowMs) times.Dequeue();
            // Example: after 40 accepted events in the last 5 s, a 41st is refused until the
            // oldest is 5 s old. Refused events are not recorded.
            if (times.Count >= MaxEventsPerWindow) return false;
            times.Enqueue(now);
            return true;
        }

        static void Keep(List<OpponentEvent> events, OpponentEvent e)
        {
            events.Add(e);
            // Drops the oldest entries so the list never holds more than 400.
            if (events.Count > MaxKeptEvents)
                events.RemoveRange(0, events.Count - MaxKeptEvents);
        }

        static void SendEventHistory(Player to, IEnumerable<OpponentEvent> events)
        {
            // Copies marked History are sent, leaving the kept events as they were.
            foreach (var e in events)
                to.Send(new OpponentEvent { Racer = e.Racer, Kind = e.Kind, Name = e.Name, X = e.X, Y = e.Y, Z = e.Z, RaceTimeMs = e.RaceTimeMs, History = true });
        }

        void HandleSpectateStop(Player player)
        {
            StopWatching(player, null);
            StopWatchingLobby(player);
        }

        void WatchLobby(Player player, Lobby lobby)
        {
            // A member cannot watch their own lobby.
            if (ReferenceEquals(player.Lobby, lobby))
            {
                player.Send(new SpectateEnd { Reason = "You are in that lobby." });
                return;
            }
            if (ReferenceEquals(player.WatchingLobby, lobby)) return;
            StopWatching(player, null);
            StopWatchingLobby(player);
            if (player.Queue != null)
            {
                RemoveFromQueue(player);
                player.Send(new QueueStatus { Queued = false, PlayersQueued = _queue.Count });
            }
            // Watching a lobby leaves the player's own lobby, so a player sits in or watches at
            // most one lobby.
            LeaveLobby(player, null);
            lobby.Spectators.Add(player);
            player.WatchingLobby = lobby;
            _log($"{player.Record.Name} watches the lobby of {lobby.Host.Record.Name}");
            SendWatchedLobbies(lobby);
            WatchLobbyMatch(lobby, player);
        }

        /// <summary>A lobby watcher follows the lobby's match once it is under way.</summary>
        void WatchLobbyMatch(Lobby lobby, Player p)
        {
            var match = lobby.Match;
            // Skipped when the watcher already watches some run, or when the match has neither a
            // started clock nor a survivor. TickLobbyWatchers retries every tick, which moves
            // lobby watchers into the match once it starts.
            if (match == null || p.Watching != null || (!match.ClockStarted && match.Survivor == null)) return;
            Watch(p, match.Audience, false);
        }

        void StopWatchingLobby(Player player)
        {
            var lobby = player.WatchingLobby;
            if (lobby == null) return;
            player.WatchingLobby = null;
            lobby.Spectators.Remove(player);
            SendWatchedLobbies(lobby);
        }

        void SendWatchedLobbies(Lobby lobby)
        {
            // Nothing is built when nobody watches.
            if (lobby.Spectators.Count == 0) return;
            var state = new WatchedLobby
            {
                LobbyId = lobby.Id,
                Host = lobby.Host != null ? lobby.Host.Record.Name : "",
                Mode = lobby.Mode,
                Rules = lobby.Rules,
                Segment = lobby.Segment,
                MaxPlayers = (byte)lobby.MaxPlayers,
                Racing = lobby.Match != null,
                Spectators = (ushort)lobby.Spectators.Count,
            };
            foreach (var m in lobby.Members)
                state.Members.Add(m.Record.Name);
            foreach (var watcher in lobby.Spectators)
                watcher.Send(state);
        }

        void CloseWatchedLobby(Lobby lobby, string reason)
        {
            // Walks a copy and unhooks each watcher before the list is cleared.
            foreach (var watcher in lobby.Spectators.ToList())
            {
                watcher.WatchingLobby = null;
                watcher.Send(new WatchedLobby
                {
                    LobbyId = lobby.Id,
                    Host = lobby.Host != null ? lobby.Host.Record.Name : "",
                    Mode = lobby.Mode,
                    Closed = true,
                    Reason = reason,
                });
            }
            lobby.Spectators.Clear();
        }

        void TickLobbyWatchers()
        {
            foreach (var lobby in _lobbies.Values)
            {
                if (lobby.Spectators.Count == 0 || lobby.Match == null) continue;
                foreach (var watcher in lobby.Spectators.ToList())
                    WatchLobbyMatch(lobby, watcher);
            }
        }

        /// <summary>
        /// A reason, when given, is shown to the watcher. The remaining audience gets a new count.
        /// </summary>
        void StopWatching(Player player, string reason)
        {
            var audience = player.Watching;
            if (audience == null) return;
            player.Watching = null;
            audience.Spectators.Remove(player);
            if (reason != null)
                player.Send(new SpectateEnd { MatchId = AudienceId(audience), Reason = reason });
            _log($"{player.Record.Name} stopped watching {AudienceName(audience)}");
            SendSpectatorCount(audience);
        }

        void EndAudience(Audience audience, string reason)
        {
            // Does nothing for an audience with no watchers.
            if (audience == null || audience.Spectators.Count == 0) return;
            foreach (var watcher in audience.Spectators.ToList())
            {
                watcher.Watching = null;
                watcher.Send(new SpectateEnd { MatchId = AudienceId(audience), Reason = reason });
            }
            audience.Spectators.Clear();
            SendSpectatorCount(audience);
        }

        /// <summary>Sends to the match's watchers, leaving out those who are in the match themselves.</summary>
        void ToAudience(Match match, Message message)
        {
            // Racers who are out but still watch their own match are left out, because the slot
            // loops already send them racer messages.
            foreach (var watcher in match.Audience.Spectators)
                if (!ReferenceEquals(watcher.Match, match))
                    watcher.Send(message);
        }

        void RosterToAudience(Match match)
        {
            if (match.Audience.Spectators.Count == 0) return;
            ToAudience(match, RosterFor(match, null, _now()));
        }

        void SendSpectatorCount(Audience audience)
        {
            // The count is clamped to the ushort range. It goes to the racers and watchers alike,
            // once each, skipping offline players and clients below SpectateVersion.
            var count = new SpectatorCount
            {
                MatchId = AudienceId(audience),
                Count = (ushort)Math.Min(audience.Spectators.Count, ushort.MaxValue),
            };
            IEnumerable<Player> racers = audience.Match == null
                ? new[] { audience.Solo }
                : audience.Match.Slots.Select(s => s.Player);
            foreach (var p in racers.Concat(audience.Spectators).Distinct())
                if (p != null && p.Conn != null && BuildTag.AtLeast(p.ClientVersion, SpectateVersion))
                    p.Send(count);
        }

        /// <summary>Everyone in a watched run's chat room: its racers and its watchers.</summary>
        static IEnumerable<Player> AudienceRoom(Audience audience)
        {
            IEnumerable<Player> racers = audience.Match == null
                ? new[] { audience.Solo }
                : audience.Match.Slots.Select(s => s.Player);
            // Null racers are skipped and duplicates removed. ToList fixes the room at call time.
            return racers.Where(p => p != null).Concat(audience.Spectators).Distinct().ToList();
        }

        Guid AudienceId(Audience audience)
            => audience.Match != null ? audience.Match.Id : SoloMatchId(audience.Solo);

        static string AudienceName(Audience audience)
        {
            if (audience.Match != null) return "match " + Short(audience.Match);
            if (audience.Solo == null) return "a run";
            return audience.Solo.Record.Name + "'s ranked solo run";
        }

        // ------------------------------------------------------------------ features of the match server, absent here

        bool SteamEnabled => false;

        /// <summary>
        /// False, so HandleQueueJoin's Steam check never refuses and ServerWelcome reports Steam as
        /// not required.
        /// </summary>
        bool SteamRequiredForRanked => false;

        /// <summary>
        /// Returns OfficialOnly for every player and request, so every QueueJoin that gets this far
        /// is refused.
        /// </summary>
        string RankedModsRefusal(Player player, string what) => OfficialOnly;

        /// <summary>
        /// null, so no lobby create or join is refused over mods.
        /// </summary>
        string LobbyModsRefusal(Player player, bool allowUnapproved, bool creating) => null;

        void SendModVerdict(Player player)
        {
        }

        void HandleLoadedMods(Player player, LoadedMods part)
        {
        }

        void HandleModsRequest(Player player, ModsRequest request)
        {
        }

        void HandleModMark(Player player, ModMark mark)
        {
        }

        void HandleSoloStart(Player player, SoloStart start)
        {
            // Answers with the OfficialOnly text under a ProtocolViolation code, but leaves the
            // connection open.
            player.Send(new ErrorMessage(ErrorCode.ProtocolViolation, OfficialOnly));
        }

        /// <summary>
        /// False, so OnMessage handles every message itself.
        /// </summary>
        bool RouteSolo(Player player, Message message) => false;

        void RestartEndedSolo(Player player, PracticeRestart restart)
        {
        }

        void EndSolo(Player player, string why)
        {
        }

        void TickSolo(long now)
        {
        }

        void HandleBoardRequest(Player player, BoardRequest request)
        {
        }

        /// <summary>
        /// False, so the solo branches of HandleSpectateRequest never attach a watcher.
        /// </summary>
        static bool SoloWatchable(Player p) => false;

        static Audience SoloAudience(Player p) => null;

        SpectateStart SoloSpectateStart(Player p) => null;

        static Guid SoloMatchId(Player p) => Guid.Empty;

        static IEnumerable<OpponentEvent> SoloEvents(Player p) => new List<OpponentEvent>();

        /// <summary>
        /// False, so ServerFeatures never offers the player list.
        /// </summary>
        bool PlayerListEnabled => false;

        void HandleOnlineListRequest(Player player, OnlineListRequest request)
        {
        }

        void HandleProfileRequest(Player player, ProfileRequest request)
        {
        }

        void HandleReplayRequest(Player player, ReplayRequest request)
        {
        }

        static RunRecorder NewReplayRecorder() => new RunRecorder(190);

        void NoteRankedPlayed(PlayerRecord record)
        {
        }

        void SubmitBoardRun(BoardKind kind, Player player, int timeMs, int seed, MatchRules rules,
            IList<string> bans, string gameBuild, RunRecorder recorder, TimerWatch watch)
        {
        }

        void HandleSteamLinkStart(Player player)
        {
        }

        void HandleSteamIdentity(Player player, SteamIdentity identity)
        {
        }

        void GiveVoice(Player player)
        {
        }

        void DropVoice(Player player)
        {
        }

        void HandleVoiceState(Player player, VoiceState state)
        {
        }

        void SendVoicePeers(Player player)
        {
        }

        void SendVoicePeers(IEnumerable<Player> players)
        {
        }
    }
}
