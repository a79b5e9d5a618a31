using System;
using System.Linq;
using System.Windows.Media;
using WKRace.Lobbies;
using WKRace.Mod;
using WKRace.Protocol;

namespace WKRace.Client;

internal sealed partial class MainViewModel : ObservableObject
{
    private static readonly TimeSpan OfflineBeforeAsking = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan AskAgainAfter = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan WatchForClosedGame = TimeSpan.FromSeconds(20);

    private static readonly TimeSpan PlayersRefresh = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Invariant culture keeps the digits ASCII on every locale, so the value is always "p10r3". It
    /// must match exactly: the browser filters on it and a join refuses any other value.
    /// </summary>
    private static readonly string SteamCompat =
        "p" + 10.ToString(System.Globalization.CultureInfo.InvariantCulture) +
        "r" + 3.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private void OnModSpectate(Message message)
    {
        // After the stop is recorded, the message still falls through and goes to the server
        // below.
        if (message is SpectateStop)
        {
            if (_watching == null) return;       // nothing is really being watched
            _watching = null;
            Raise(nameof(IsWatching));
            Log("You stopped spectating.");
        }

        if (_server is not null && _link == LinkState.Connected && _spectateKnown) _server.Send(message);
        else if (message is SpectateRequest request)
            ToMod(new SpectateEnd { MatchId = request.OwnMatch });
    }
    public bool SteamMode => _settings.SteamLobbies;

    // Switches this player between the two online routes. Going to Steam
    // leaves the match server first.
    public void GoSteam()
    {
        // Repeated calls do nothing. Leaving the match server comes before the setting flips.
        if (_settings.SteamLobbies) return;
        if (_settings.Online) GoOffline();
        _settings.SteamLobbies = true;
        _settings.Save();
        Raise(nameof(SteamMode));
        Raise(nameof(HasLobbyBrowser));
        Raise(nameof(SteamLobbyStatus));
        PushStatus();
        Log("Steam lobbies: open a lobby or join one. Nothing is sent to the match server.");
    }

    public void LeaveSteam()
    {
        if (!_settings.SteamLobbies) return;
        // The own lobby is cancelled before the Steam session ends.
        if (_hasLobby) CancelLobby();
        StopSteamSession(null);
        _settings.SteamLobbies = false;
        _settings.Save();
        Raise(nameof(SteamMode));
        Raise(nameof(HasLobbyBrowser));
        BrowseRows.Clear();
        BrowseStatus = "";
        LobbyText = "";
        PushStatus();
        Log("Left Steam lobbies.");
    }

    // The Steam route's build identity.
    private string SteamBuildTag() => WKRace.Protocol.BuildTag.Compose(
        GameLauncher.FindGameBuild(_settings.GamePath), "steam" + SteamCompat);

    // Which kind of mod-to-mod connection a Steam lobby's roster calls for. A
    // nonzero host makes it a remote host's lobby, connected through Steam's own
    // P2P session; zero keeps the loopback design, where this client's embedded
    // match server takes the same session itself.
    private IServerLink? NewSteamLink(Func<ClientHello> hello)
    {
        // Zero with no embedded host yields no link at all.
        if (_hostSteamId == 0)
        {
            if (_host != null) return _host.ConnectLocal(hello);
            return null;
        }
        return new SteamHostLink(_hostSteamId, hello);
    }

    public string SteamLobbyStatus
    {
        get
        {
            // A host's state wins over any handover or guest state.
            if (_host != null) return _hasLobby ? "HOSTING A LOBBY" : "OPENING A LOBBY...";
            if (_handoverFrom != 0) return "WAITING FOR A NEW HOST...";
            if (_steamLobby != null) return _link == LinkState.Connected
                ? "IN A LOBBY" : "CONNECTING TO THE HOST...";
            return "NOT IN A LOBBY";
        }
    }

    private static bool SteamUp()
    {
        // Any exception from the Steam client counts as Steam not being up.
        try { return Steamworks.SteamClient.IsValid && Steamworks.SteamClient.IsLoggedOn; }
        catch (Exception) { return false; }      // a handler may have just let go
    }

    // Steam's own callbacks arrive on its thread; everything this model does to
    // the screen takes the UI thread, the one the rest of the app uses.
    private void Later<T>(System.Threading.Tasks.Task<T> task, Action<T?> then)
        => task.ContinueWith(t => _ui.BeginInvoke(new Action(() =>
        {
            // A faulted or cancelled task hands then the default of T. Every caller must treat
            // that as failure.
            T result = default!;
            // Result is read only after a successful run, so it cannot throw here.
            if (t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion) result = t.Result;
            else if (t.Exception != null)
                Plugin.Log.LogWarning("Steam: " + t.Exception.GetBaseException().Message);
            then(result);
        })));

    // Opens this player's lobby: a server-side lobby with the match armed,
    // whose code the actual Steam lobby then announces. Opening is two steps,
    // both guarded: the match server has to take the armed lobby before Steam
    // learns of it, and Steam only hears about it once.
    private void CreateSteamLobby()
    {
        // One lobby per player, none during a match, and nothing while a join or lookup is in
        // flight.
        if (_hasLobby || _phase == ClientPhase.InMatch || _steamBusy) return;
        if (!SteamUp()) { LobbyText = "Steam is not running or not signed in: lobbies need it."; return; }
        StopSteamSession(null);                 // nothing carries over from another round yet
        _host = new LobbyHost(l => Plugin.Log.LogInfo(l));
        var error = _host.Start(RaceConfig.HostTcpPort.Value);
        // A failed start leaves no host behind, so a later attempt begins clean.
        if (error != null) { _host = null; LobbyText = error; Log(error); return; }
        _hostSteamId = 0;
        // Steam hears of the lobby only after the match server has taken it, once _pendingCreate
        // is acted on.
        _pendingCreate = true;
        ConnectToServer();                      // the match server is the lobby's transport
        LobbyText = "Opening a lobby...";
        Raise(nameof(SteamLobbyStatus));
    }

    private void OpenSteamLobby(LobbyState state)
    {
        _creatingSteamLobby = true;
        var host = _host;
        // Steam's member cap is the seat count plus 10 (8 seats allow 18 members), so watchers,
        // who take no seat, still fit once the seats are full.
        Later(Steamworks.SteamMatchmaking.CreateLobbyAsync(state.MaxPlayers + 10), created =>
        {
            _creatingSteamLobby = false;
            // The host may have been cancelled or replaced while Steam worked. A lobby created for
            // an older host is left at once instead of being advertised.
            if (_host == null || !ReferenceEquals(_host, host))
            {
                created?.Leave();               // abandoned while Steam thought
                return;
            }
            if (created == null)
            {
                Log("Steam could not create the lobby. Try again.");
                CancelLobby();
                LobbyText = "Steam could not create the lobby. Try again.";
                return;
            }
            var lobby = created.Value;
            _steamLobby = lobby;
            // The browser and the code lookup both filter on these keys, so a lobby without them
            // is never found.
            lobby.SetData(LobbyKeyMark, "1");
            lobby.SetData(LobbyKeyVersion, SteamCompat);
            lobby.SetData(LobbyKeyCode, _lobbyId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            lobby.SetData(LobbyKeyHost, Steamworks.SteamClient.SteamId.Value.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
            lobby.SetData(LobbyKeyName, _welcomeName ?? _playerName ?? "");
            lobby.SetData(LobbyKeyPublic, _settings.LobbyPublic ? "1" : "0");
            lobby.SetMemberData(MemberKeyRole, RolePlayer);
            if (_settings.LobbyPublic) lobby.SetPublic();
            else lobby.SetInvisible();
            // If the lobby state has already arrived, the full description goes out now.
            if (_lobbyState != null) DescribeSteamLobby(lobby, _lobbyState);
            Log(_settings.LobbyPublic
                ? "Your lobby is open and listed in the lobby browser. Friends can also join with the code."
                : "Your lobby is open. Send the code to your friends.");
            Raise(nameof(SteamLobbyStatus));
        });
    }

    private void DescribeSteamLobby(Steamworks.Data.Lobby lobby, LobbyState state)
    {
        lobby.SetData(LobbyKeyCode, state.LobbyId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        lobby.SetData(LobbyKeyHost, Steamworks.SteamClient.SteamId.Value.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        lobby.SetData(LobbyKeyName, _welcomeName ?? _playerName ?? "");
        lobby.SetData(LobbyKeyMode, ((byte)state.Mode).ToString(System.Globalization.CultureInfo.InvariantCulture));
        lobby.SetData(LobbyKeyRules, ((byte)state.Rules).ToString(System.Globalization.CultureInfo.InvariantCulture));
        lobby.SetData(LobbyKeyPlayers, state.Members.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        lobby.SetData(LobbyKeyMax, state.MaxPlayers.ToString(System.Globalization.CultureInfo.InvariantCulture));
        lobby.SetData(LobbyKeyRacing, state.Racing ? "1" : "0");
        lobby.SetData(LobbyKeySegment, state.Segment.ToString(System.Globalization.CultureInfo.InvariantCulture));
        lobby.SetJoinable(true);
    }

    // Joins by the friend code: the code identifies the server-side lobby,
    // and Steam's lobby list names whoever is hosting it right now.
    private void JoinSteamByCode()
    {
        if (!WKRace.Protocol.LobbyCode.TryDecode(_joinCode, out var code))
        {
            LobbyText = "That lobby code is not valid. Codes look like WKR-ABCD-1234; check it was copied completely.";
            return;
        }
        if (_phase == ClientPhase.InMatch || _steamBusy) return;
        if (_hasLobby && code.LobbyId == _lobbyId)
        {
            LobbyText = "That is your own lobby. Send the code to a friend instead.";
            return;
        }
        if (!SteamUp()) { LobbyText = "Steam is not running or not signed in: lobbies need it."; return; }
        // Blocks other creates and joins until the lookup's callback clears it, including after a
        // failure.
        _steamBusy = true;
        LobbyText = "Looking for the lobby...";
        var wanted = code.LobbyId;
        var query = Steamworks.SteamMatchmaking.LobbyList
                        .WithKeyValue(LobbyKeyCode, wanted.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        .FilterDistanceWorldwide()
                        .WithMaxResults(10);
        Later(query.RequestAsync(), found =>
        {
            _steamBusy = false;
            // A null list counts as no match. Among lobbies with the code, only one carrying the
            // mark is used.
            var match = found?.Where(l => l.GetData(LobbyKeyMark) == "1").Select(l => (Steamworks.Data.Lobby?)l)
                            .FirstOrDefault();
            if (match == null)
            {
                LobbyText = "No open lobby has that code. It may have closed, be full, or be in a match right now.";
                return;
            }
            JoinSteamLobby(match.Value, wanted);
        });
    }

    // Watching joins with the spectator role, so a watcher takes no seat.
    private void WatchSteamLobby(Steamworks.Data.Lobby lobby) => JoinSteamLobby(lobby, 0, watch: true);

    private string? PlayProblem(Steamworks.Data.Lobby lobby)
    {
        bool racing = lobby.GetData(LobbyKeyRacing) == "1";
        // The non-short-circuit & runs both parses. counted is true only if both succeed; if
        // either fails, the full check is skipped and only the racing flag can refuse.
        bool counted = int.TryParse(lobby.GetData(LobbyKeyPlayers), System.Globalization.NumberStyles.None,
                                    System.Globalization.CultureInfo.InvariantCulture, out var players)
                    & int.TryParse(lobby.GetData(LobbyKeyMax), System.Globalization.NumberStyles.None,
                                    System.Globalization.CultureInfo.InvariantCulture, out var max);
        if (racing) return "That lobby is in a match right now. WATCH it from the lobby browser, or try again when the match is over.";
        if (counted && players >= max) return "That lobby is full. WATCH it from the lobby browser to join when a spot frees.";
        return null;
    }

    // code is 0 when the lobby came out of the browser: the code then comes
    // from the lobby's own record.
    private void JoinSteamLobby(Steamworks.Data.Lobby lobby, uint code, bool watch = false)
    {
        if (_phase == ClientPhase.InMatch) { Log("Finish your match before joining another lobby."); return; }
        // Joining the lobby already held does nothing.
        if (_steamLobby is { } held && held.Id == lobby.Id) return;   // already there
        // Watchers skip the seat check: a full or racing lobby can still be watched.
        string? notAdmitted = watch ? null : PlayProblem(lobby);
        if (notAdmitted != null) { LobbyText = notAdmitted; return; }
        _steamBusy = true;
        LobbyText = "Joining the lobby...";
        Later(lobby.Join(), entered =>
        {
            _steamBusy = false;
            if (entered != Steamworks.RoomEnter.Success)
            {
                LobbyText = EnterProblem(entered);
                return;
            }
            string? theirs = lobby.GetData(LobbyKeyVersion);
            uint lobbyId = code;
            // A failed parse leaves lobbyId at 0, which the check below refuses.
            if (lobbyId == 0) uint.TryParse(lobby.GetData(LobbyKeyCode), System.Globalization.NumberStyles.None,
                                        System.Globalization.CultureInfo.InvariantCulture, out lobbyId);
            _ = ulong.TryParse(lobby.GetData(LobbyKeyHost), System.Globalization.NumberStyles.None,
                               System.Globalization.CultureInfo.InvariantCulture, out ulong hostSteam);
            // A lobby is usable only with the mark, a nonzero code and a nonzero host. A host that
            // has not yet written its record fails here.
            if (lobby.GetData(LobbyKeyMark) != "1" || lobbyId == 0 || hostSteam == 0)
            {
                lobby.Leave();                 // not one of ours, or not fully open yet
                LobbyText = "That is not a WK Race lobby, or it is still opening. Try again in a moment.";
                return;
            }
            if (theirs != SteamCompat)
            {
                lobby.Leave();
                LobbyText = "That lobby's host is on a version of WK Race that cannot play with yours. Update the mod (one of you is behind).";
                return;
            }
            if (hostSteam == Steamworks.SteamClient.SteamId.Value)
            {
                lobby.Leave();
                LobbyText = "That is your own lobby.";
                return;
            }
            // The same check runs again after entering, because players or racing may have changed
            // between the browser list and the join.
            string? noSeat = watch ? null : PlayProblem(lobby);
            if (noSeat != null)      // the lobby changed while Steam thought
            {
                lobby.Leave();
                LobbyText = noSeat;
                return;
            }
            // Both teardowns clear _steamLobby and _hostSteamId, so the new lobby's fields must be
            // set only after them.
            if (_hasLobby) CancelLobby();             // that was the old lobby's server
            StopSteamSession(null);
            _steamLobby = lobby;
            _hostSteamId = hostSteam;
            _steamWatch = watch;
            // Announce the role before connecting: the host needs it to refuse a
            // lobby that fills up while the connection is being negotiated.
            lobby.SetMemberData(MemberKeyRole, watch ? RoleWatch : RolePlayer);
            // lobbyId is nonzero here, proven by the check above.
            if (watch) _pendingWatch = lobbyId;
            else _pendingJoin = lobbyId;
            ConnectToServer();
            LobbyText = (watch ? "Connecting to watch " : "Connecting to ")
                      + (lobby.GetData(LobbyKeyName) ?? "the host") + "...";
            Raise(nameof(SteamLobbyStatus));
        });
    }

    private static string EnterProblem(Steamworks.RoomEnter result) => result switch
    {
        Steamworks.RoomEnter.DoesntExist => "That lobby has closed.",
        Steamworks.RoomEnter.Full => "That lobby is full.",
        Steamworks.RoomEnter.NotAllowed => "That lobby cannot be joined right now (it may be in a match).",
        Steamworks.RoomEnter.Banned => "You cannot join that lobby.",
        Steamworks.RoomEnter.MemberBlockedYou or Steamworks.RoomEnter.YouBlockedMember
            => "You cannot join that lobby: one of you has blocked the other on Steam.",
        Steamworks.RoomEnter.RatelimitExceeded => "Too many tries: wait a moment and try again.",
        _ => "Steam could not join that lobby (" + result + ")."
    };

    // Public lobbies of this build, straight off Steam's lobby list.
    private void RequestSteamLobbyList()
    {
        if (_browseBusy) return;
        if (!SteamUp()) { BrowseStatus = "Steam is not running or not signed in: lobbies need it."; return; }
        _browseBusy = true;
        BrowseStatus = "Looking for lobbies...";
        var query = Steamworks.SteamMatchmaking.LobbyList
                        .WithKeyValue(LobbyKeyMark, "1")
                        .WithKeyValue(LobbyKeyPublic, "1")
                        .WithKeyValue(LobbyKeyVersion, SteamCompat)
                        .FilterDistanceWorldwide()
                        .WithMaxResults(50);
        Later(query.RequestAsync(), found =>
        {
            _browseBusy = false;
            BrowseRows.Clear();
            foreach (var lobby in found ?? Array.Empty<Steamworks.Data.Lobby>())
            {
                // A missing or unparsable field reads as 0.
                int.TryParse(lobby.GetData(LobbyKeySegment), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int segment);
                int.TryParse(lobby.GetData(LobbyKeyMode), System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out int mode);
                int.TryParse(lobby.GetData(LobbyKeyRules), System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out int rules);
                // Falls back to Steam's own member counts when the host's fields are missing.
                int players = int.TryParse(lobby.GetData(LobbyKeyPlayers), System.Globalization.NumberStyles.None,
                                           System.Globalization.CultureInfo.InvariantCulture, out var p)
                                  ? p : lobby.MemberCount;
                int max = int.TryParse(lobby.GetData(LobbyKeyMax), System.Globalization.NumberStyles.None,
                                       System.Globalization.CultureInfo.InvariantCulture, out var m)
                                  ? m : lobby.MaxMembers;
                bool racing = lobby.GetData(LobbyKeyRacing) == "1";
                // Each row keeps its own copy, so the buttons never act on the loop's later lobby.
                var captured = lobby;     // each row's button joins its own lobby
                BrowseRows.Add(new BrowseRowModel
                {
                    Host = lobby.GetData(LobbyKeyName) ?? "",
                    Mode = (byte)mode == (byte)MatchMode.Party ? "PARTY" : "1V1",
                    Rules = SegmentPrefix((byte)segment) + RulesText.Describe((MatchRules)(byte)rules),
                    Players = players + "/" + max,
                    State = racing ? "IN A MATCH" : (players >= max ? "FULL" : "OPEN"),
                    Brush = racing || players >= max ? Theme.Muted : Theme.Good,
                    JoinCommand = new RelayCommand(() => JoinSteamLobby(captured, 0), () =>
                        !_steamBusy && _phase != ClientPhase.InMatch && !racing && players < max),
                    WatchCommand = new RelayCommand(() => WatchSteamLobby(captured), () =>
                        !_steamBusy && _phase != ClientPhase.InMatch
                        && !(_steamLobby is { } held && held.Id == captured.Id))
                });
            }
            BrowseStatus = BrowseRows.Count == 0
                ? "No public lobbies right now. Open one with CREATE LOBBY."
                : BrowseRows.Count + (BrowseRows.Count == 1 ? " lobby" : " lobbies") + ".";
        });
    }

    // One place for every way a Steam lobby ends, with whoever is left and
    // the game both cleaned up: the host's, the rest of the room's and this
    // player's own leave.
    private void StopSteamSession(string? reasonForOthers)
    {
        // Our own Leave() reports RoomLeave.Left back to us. The flag marks that as this teardown
        // rather than a lobby failure, and finally clears it even if a step throws.
        _leavingSteam = true;     // our own Leave() will say RoomLeave.Left back to us
        try
        {
            _pendingCreate = false;
            _takeoverMode = null;
            _handoverFrom = 0;
            _hostLostAt = DateTime.MinValue;
            _steamWatch = false;
            if (_steamLobby is { } lobby)
            {
                try { lobby.Leave(); }
                catch (Exception) { /* Steam already let go */ }
                _steamLobby = null;
            }
            if (_host != null)
            {
                // Others get a generic reason when none is given.
                _host.Stop(reasonForOthers ?? "The host left, so the lobby closed.");
                _host = null;
            }
            // Disconnect runs while the flag is still set, so the dropped link is not handled as a
            // failure.
            if (_server != null) Disconnect();   // tears down the game's match link
            _hostSteamId = 0;
        }
        finally { _leavingSteam = false; }
        // Raised after the flag is cleared.
        Raise(nameof(SteamLobbyStatus));
    }

    // A member left the Steam lobby this player joined: if it was the host,
    // the lobby waits for a new one.
    private void OnSteamMemberGone(Steamworks.Data.Lobby lobby, ulong member)
    {
        // Only the lobby this player holds as a guest matters. A host ignores this, and a second
        // departure during a handover does not restart it.
        if (_steamLobby is not { } held || held.Id != lobby.Id || _host != null) return;
        if (member != _hostSteamId || _handoverFrom != 0) return;
        AwaitNewHost(member);
    }

    // The host's game is gone mid-lobby: the roster on the rest of the room is
    // still alive, and the server-side lobby died with it. Whoever takes the
    // host over gets built from the badge's advertised mode and race.
    private void AwaitNewHost(ulong oldHost)
    {
        // This player's match on the host's server ends here without a result.
        if (_matchActive && _match != null && _practice == null)
            OnMatchResult(new MatchResult
            {
                MatchId = _match.MatchId, Outcome = MatchOutcome.Aborted,
                YourTimeMs = -1, OpponentTimeMs = -1,
                OldRating = _rating, NewRating = _rating,
                Reason = "The host left. The match has no result.", End = MatchEnd.Other
            });
        // So did a live race a spectator was following.
        if (_watching != null)
            OnSpectateEnd(new SpectateEnd { MatchId = _watching.MatchId, Reason = "The host left. The match has no result." });
        _watchedLobby = null;
        Raise(nameof(IsWatching));
        _handoverFrom = oldHost;
        // The handover has 30 seconds to find a new host.
        _handoverUntil = DateTime.UtcNow.AddSeconds(HandoverSeconds);
        // A pending host-lost time would otherwise end the session while the handover still has
        // its 30 seconds.
        _hostLostAt = DateTime.MinValue;     // the session check yields to the handover
        // A Steam join that was still working through its handshake does not
        // continue against another host.
        _pendingJoin = 0;
        HasLobby = false;
        if (_server != null)
        {
            // Same rule as in StopSteamSession: this disconnect belongs to the handover, so it
            // must not be handled as the session failing.
            _leavingSteam = true;     // the drop below is the same session's, not a lobby failure
            try { Disconnect(); }
            finally { _leavingSteam = false; }
        }
        _hostSteamId = 0;
        LobbyText = "The host left. The lobby moves to a new host...";
        Log("The host left. The lobby moves to a new host.");
        Raise(nameof(SteamLobbyStatus));
        // Runs at once because the lobby data may already name a new host.
        CheckHandover();
    }

    // Runs wherever the lobby's roster arrives. A Steam update within the
    // deadline either rebuilds the session under the new host or makes this
    // game take the host over itself.
    private void CheckHandover()
    {
        if (_handoverFrom == 0 || _steamLobby is not { } lobby) return;
        var me = Steamworks.SteamClient.SteamId.Value;
        ulong.TryParse(lobby.GetData(LobbyKeyHost), System.Globalization.NumberStyles.None,
                       System.Globalization.CultureInfo.InvariantCulture, out ulong newHost);
        // A new host counts only if it differs from both the departed host and this player, and
        // the lobby carries a nonzero code to rejoin with.
        if (newHost != 0 && newHost != _handoverFrom && newHost != me
            && uint.TryParse(lobby.GetData(LobbyKeyCode), System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out uint code) && code != 0)
        {
            _handoverFrom = 0;
            _hostSteamId = newHost;
            // A viewer rejoins as a viewer.
            if (_steamWatch) _pendingWatch = code; else _pendingJoin = code;
            ConnectToServer();
            LobbyText = (lobby.GetData(LobbyKeyName) ?? "Another player")
                      + " hosts the lobby now. Connecting...";
            Raise(nameof(SteamLobbyStatus));
        }
        else if (lobby.Owner.Id.Value == me && (newHost == _handoverFrom || newHost == 0))
        {
            if (_steamWatch)
            {
                // A viewer does not take the host over: the lobby goes to the
                // next player in it, and a lobby of viewers only ends.
                var next = lobby.Members.Where(m => m.Id.Value != me && lobby.GetMemberData(m, MemberKeyRole) != RoleWatch).Select(m => (Steamworks.Friend?)m).FirstOrDefault();
                // Setting Owner passes Steam ownership on. The new owner's own CheckHandover then
                // takes the host over.
                if (next != null) lobby.Owner = next.Value; else HostGone("The players left the lobby you watched.");
                return;
            }
            TakeOverLobby(lobby);
        }
        else if (DateTime.UtcNow > _handoverUntil)
            HostGone("No new host took the lobby over, so you left it.");
    }

    // This game hosts the lobby the host walks away from.
    private void TakeOverLobby(Steamworks.Data.Lobby lobby)
    {
        // A missing or unparsable field leaves 0, so the takeover falls back to mode, rules and
        // segment value 0.
        int.TryParse(lobby.GetData(LobbyKeyMode), System.Globalization.NumberStyles.None,
                     System.Globalization.CultureInfo.InvariantCulture, out int mode);
        int.TryParse(lobby.GetData(LobbyKeyRules), System.Globalization.NumberStyles.None,
                     System.Globalization.CultureInfo.InvariantCulture, out int rules);
        int.TryParse(lobby.GetData(LobbyKeySegment), System.Globalization.NumberStyles.None,
                     System.Globalization.CultureInfo.InvariantCulture, out int takeoverSegment);
        _handoverFrom = 0;
        _host = new LobbyHost(l => Plugin.Log.LogInfo(l));
        var error = _host.Start(RaceConfig.HostTcpPort.Value);
        if (error != null) { _host = null; HostGone(error); return; }
        // A zero _hostSteamId makes NewSteamLink use the embedded server through ConnectLocal.
        _hostSteamId = 0;          // connects to the local embedded match server
        _takeoverMode = (MatchMode)(byte)mode;
        _takeoverRules = (MatchRules)(byte)rules;
        _takeoverSegment = (byte)takeoverSegment;
        _pendingCreate = true;     // OpenSteamLobby announces the recreated lobby
        ConnectToServer();
        LobbyText = "You host the lobby now.";
        Log("The host left: you host the lobby now.");
        Raise(nameof(SteamLobbyStatus));
    }

    // A viewer becomes a player of the lobby it watched by re-announcing the
    // role and joining it.
    private void JoinWatchedSteamLobby(uint id)
    {
        if (_server == null || _link != LinkState.Connected || _steamLobby is not { } lobby) return;
        // The role flag clears before the role is re-announced, so a later handover rejoins as a
        // player.
        _steamWatch = false;
        lobby.SetMemberData(MemberKeyRole, RolePlayer);
        SendLobbyJoin(id);
    }

    // A viewer stops watching: without a lobby of its own it leaves the Steam
    // lobby too.
    private void LeaveWatchedSteamLobby()
    {
        if (!_steamWatch) return;
        _steamWatch = false;
        // A viewer that also holds its own lobby keeps the Steam session.
        if (!_hasLobby) StopSteamSession(null);
    }

    private void HostGone(string reason)
    {
        // A match still going on the lost host's server has no result.
        if (_matchActive && _match != null && _practice == null)
            OnMatchResult(new MatchResult
            {
                MatchId = _match.MatchId, Outcome = MatchOutcome.Aborted,
                YourTimeMs = -1, OpponentTimeMs = -1,
                OldRating = _rating, NewRating = _rating,
                Reason = reason + " The match has no result.", End = MatchEnd.Other
            });
        HasLobby = false;
        // StopSteamSession clears _pendingCreate, _hostSteamId and the handover state, so nothing
        // resumes against the lost host.
        StopSteamSession(null);
        LobbyText = reason;
        Log(reason);
    }
}

// One row of the Steam lobby browser, filled in when the list comes back.
internal sealed class BrowseRowModel
{
    public string Host { get; set; }
    public string Mode { get; set; }
    public string Rules { get; set; }
    public string Players { get; set; }
    public string State { get; set; }
    public Brush Brush { get; set; }
    public System.Windows.Input.ICommand? JoinCommand { get; set; }
    public System.Windows.Input.ICommand? WatchCommand { get; set; }
}
