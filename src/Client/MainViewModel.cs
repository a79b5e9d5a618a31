/*
 * Drives the client's leaderboard pages, downloads of other players' replays, the locally saved
 * replay list and the match server's lobby list. Board commands send a request for one twelve-row
 * page, and OnBoardPage takes the offset, total and player rank from the reply before rebuilding
 * the rows and raising the dependent properties. A replay download is tracked by the wanted row,
 * the board and the request time. Chunks gather into one slot each until all are present, then
 * they are unpacked and started as an unranked practice run, and a 30-second check abandons a
 * download that stalls. Saved replays come from the replay store and are shown in pages of eight.
 * Lobby list requests are held back by a busy flag that expires after four seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using UnityEngine;
using WKRace.Protocol;

namespace WKRace.Client;

sealed partial class MainViewModel : ObservableObject
{
    // The between-match boards page shows twelve rows at a time.
    private const int BoardPageRows = 12;
    /// <summary>
    /// The saved-replays list shows eight rows per page, and ShowReplayPage also uses this number
    /// to clamp the offset to the start of the last page.
    /// </summary>
    private const int ReplayPageRows = 8;

    /// <summary>
    /// These three values are set only from the last accepted BoardPage, not from what was asked
    /// for, so paging and find-me work from what the server actually returned.
    /// </summary>
    private int _boardOffset;
    private int _boardTotal;
    private int _boardYourRank;
    /// <summary>
    /// A non-null value means a replay download is in progress. It disables every row's play button
    /// and is cleared on completion, an empty reply or a 30-second timeout.
    /// </summary>
    private BoardRow? _replayWanted;
    private BoardKind _replayBoard;
    /// <summary>
    /// Holds one slot per chunk, sized by the chunk count the server reports.
    /// </summary>
    private byte[][]? _replayPieces;
    private DateTime _replayAskedAt;
    private RunRecording? _endedRun;
    private bool _endedRunSaved;
    /// <summary>
    /// Set by RunAgainst to the recording that the practice run is played against.
    /// </summary>
    private RunRecording? _soloAgainst;
    private int _replayOffset;
    /// <summary>
    /// True between sending a lobby list request and receiving a list. A request counts as lost
    /// after four seconds.
    /// </summary>
    private bool _browseBusy;
    private ICommand? _refreshBrowseCommand;

    public ICommand BoardRatingCommand { get; private set; } = null!;
    public ICommand BoardDuelCommand { get; private set; } = null!;
    public ICommand BoardSoloCommand { get; private set; } = null!;
    public ICommand BoardUpCommand { get; private set; } = null!;
    public ICommand BoardDownCommand { get; private set; } = null!;
    public ICommand BoardTopCommand { get; private set; } = null!;
    public ICommand BoardFindMeCommand { get; private set; } = null!;
    public ICommand BoardSearchCommand { get; private set; } = null!;
    public ICommand BoardClearCommand { get; private set; } = null!;

    public event Action? OpenLeaderboards;
    public event Action? OpenReplays;

    private void InitBoards()
    {
        // Re-evaluated on each can-execute check, so every board command greys out as soon as the
        // link drops.
        bool Online() => _link == LinkState.Connected;
        LeaderboardsCommand = new RelayCommand(() =>
        {
            OpenLeaderboards?.Invoke();
            // Opening the leaderboards always fetches the first page of whichever board was last
            // selected.
            RequestBoard(0, false);
        });
        BoardRatingCommand = new RelayCommand(() => ShowBoard(BoardKind.Rating), Online);
        BoardDuelCommand = new RelayCommand(() => ShowBoard(BoardKind.DuelTime), Online);
        BoardSoloCommand = new RelayCommand(() => ShowBoard(BoardKind.SoloTime), Online);
        // Steps back a page without going below zero. From offset 12 it asks for 0, and from
        // offset 5 it also asks for 0.
        BoardUpCommand = new RelayCommand(() => RequestBoard(Math.Max(0, _boardOffset - BoardPageRows), false),
            () => Online() && _boardOffset > 0);
        // Enabled while another page exists. With a total of 30, offset 12 allows it (24 < 30),
        // but offset 24 does not (36 is not < 30).
        BoardDownCommand = new RelayCommand(() => RequestBoard(_boardOffset + BoardPageRows, false),
            () => Online() && _boardOffset + BoardPageRows < _boardTotal);
        BoardTopCommand = new RelayCommand(() => RequestBoard(0, false),
            () => Online() && _boardOffset > 0);
        BoardFindMeCommand = new RelayCommand(() =>
        {
            // Jumping back to your own place always looks the name up, never the old search.
            _boardSearchShown = "";
            BoardSearch = "";
            // Offset 0 is sent with findMe set. The page the server returns supplies the real
            // offset through OnBoardPage.
            RequestBoard(0, true);
        }, () => Online() && _boardYourRank > 0);
        BoardSearchCommand = new RelayCommand(() =>
        {
            // Only the trimmed copy in _boardSearchShown goes into requests, so typing into
            // BoardSearch has no effect until this command runs.
            _boardSearchShown = (_boardSearch ?? "").Trim();
            RequestBoard(0, false);
        }, Online);
        BoardClearCommand = new RelayCommand(() =>
        {
            BoardSearch = "";
            _boardSearchShown = "";
            RequestBoard(0, false);
        }, () => Online() && _boardSearchShown.Length > 0);

        // Reloads the list from disk each time the card opens, so files added or removed outside
        // the client show up.
        ReplaysCardCommand = new RelayCommand(() => { Show(ConsoleCard.Replays); LoadReplays(); OpenReplays?.Invoke(); },
            () => _phase != ClientPhase.InMatch);
        SaveReplayCommand = new RelayCommand(SaveEndedRun, () => _endedRun != null && !_endedRunSaved);
        ReplaysUpCommand = new RelayCommand(() => ShowReplayPage(_replayOffset - ReplayPageRows), () => _replayOffset > 0);
        ReplaysDownCommand = new RelayCommand(() => ShowReplayPage(_replayOffset + ReplayPageRows),
            () => _replayOffset + ReplayPageRows < _replays.Count);
        ReplaysFolderCommand = new RelayCommand(OpenReplaysFolder);
    }

    public bool IsRatingBoard => _board == BoardKind.Rating;
    public bool IsDuelTimeBoard => _board == BoardKind.DuelTime;
    public bool IsSoloTimeBoard => _board == BoardKind.SoloTime;
    public bool IsTimeBoard => _board != BoardKind.Rating;
    public string BoardValueHeader => _board == BoardKind.Rating ? "RATING" : "TIME";
    public string BoardDetailHeader => _board == BoardKind.Rating ? "RECORD" : "VERSION";
    public string BoardSearch { get => _boardSearch; set => Set(ref _boardSearch, value ?? ""); }
    public string BoardStatus { get => _boardStatus; private set => Set(ref _boardStatus, value); }

    // Which board the open page belongs to, in words.
    public string BoardTitle
    {
        get
        {
            // A board that belongs to a segment gets the segment's name in its title. Other boards
            // fall back to the three ranked titles.
            string seg = Segments.Name(Segments.OfBoard(_board));
            if (seg.Length > 0) return seg + " SEGMENT: FASTEST TIME";
            return _board == BoardKind.Rating ? "RANKED 1V1: RATING"
                : _board == BoardKind.DuelTime ? "RANKED 1V1: FASTEST TIME" : "RANKED SOLO: FASTEST TIME";
        }
    }

    // A quiet empty board says so, and a search points the right way.
    public string BoardRangeText
    {
        get
        {
            if (_boardTotal == 0)
                return _boardSearchShown.Length > 0 ? "NOBODY FOUND" : "NO ENTRIES YET";
            // For example, offset 24 with a total of 30 shows "25-30 OF 30", or "25-30 OF 30
            // FOUND" while a search is active.
            int end = Math.Min(_boardTotal, _boardOffset + BoardPageRows);
            return (_boardOffset + 1) + "-" + end + " OF " + _boardTotal + (_boardSearchShown.Length > 0 ? " FOUND" : "");
        }
    }

    /// <summary>
    /// A rank of zero or less means the server placed the player nowhere on this board. That value
    /// also disables find-me.
    /// </summary>
    public string BoardYouText => _boardYourRank > 0 ? "YOU: #" + _boardYourRank : "YOU ARE NOT ON THIS BOARD";

    private void ShowBoard(BoardKind kind)
    {
        // Switching boards drops the search, so the new board is not filtered by text meant for
        // the old one.
        _board = kind;
        _boardSearchShown = "";
        BoardSearch = "";
        RaiseBoard();
        RequestBoard(0, false);
    }

    private void RequestBoard(int offset, bool findMe)
    {
        // When offline, the page is emptied and the total set to zero, so the range reads NO
        // ENTRIES YET and the Down button disables.
        if (_server == null || _link != LinkState.Connected)
        {
            BoardRows.Clear();
            _boardTotal = 0;
            BoardStatus = "Not connected to the match server.";
            RaiseBoard();
            return;
        }
        BoardStatus = "";
        // The offset is clamped at zero, and the count is always one page.
        _server.Send(new BoardRequest
        {
            Board = _board, Offset = Math.Max(0, offset), Count = BoardPageRows,
            Search = _boardSearchShown, FindMe = findMe,
        });
    }

    private void OnBoardPage(BoardPage page)
    {
        if (page.Board != _board) return; // a page for a board nobody now has open
        _boardOffset = page.Offset;
        _boardTotal = page.Total;
        _boardYourRank = page.YourRank;
        BoardRows.Clear();
        foreach (BoardRow row in page.Rows)
        {
            // Each row's play command keeps its own row and board. It is enabled only while that
            // row has a replay, no match is active and no other download is pending.
            BoardRow captured = row;
            BoardKind board = page.Board;
            BoardRows.Add(new BoardRowModel
            {
                Rank = "#" + row.Rank,
                Name = row.Name,
                Value = board == BoardKind.Rating
                    ? row.Value.ToString(CultureInfo.InvariantCulture)
                    : RaceFormat.Time(row.Value, 2),
                Detail = row.Detail,
                Brush = row.You ? Theme.Good : row.Rank <= 3 ? Theme.Warn : Theme.Accent,
                CanPlay = row.Replay,
                PlayCommand = new RelayCommand(() => RequestReplay(board, captured),
                    () => captured.Replay && !_matchActive && _replayWanted == null),
            });
        }
        // Re-raises titles, range and rank text, and makes the paging commands re-check now that
        // the offset and total have changed.
        RaiseBoard();
    }

    private void RaiseBoard()
    {
        Raise(nameof(IsRatingBoard));
        Raise(nameof(IsDuelTimeBoard));
        Raise(nameof(IsSoloTimeBoard));
        Raise(nameof(IsTimeBoard));
        Raise(nameof(BoardValueHeader));
        Raise(nameof(BoardDetailHeader));
        Raise(nameof(BoardTitle));
        Raise(nameof(BoardRangeText));
        Raise(nameof(BoardYouText));
        // Asks every command to re-run its can-execute check against the new state.
        CommandManager.InvalidateRequerySuggested();
    }

    // Tells the player what a ranked run did on its board, or why it did not count.
    private void OnBoardNote(BoardNote note)
    {
        // The board is named by its segment's title if it has one, otherwise as 1v1 or solo.
        SegmentInfo seg = Segments.Find(Segments.OfBoard(note.Board));
        string where = seg != null ? seg.Title + " segment" : note.Board == BoardKind.DuelTime ? "1v1" : "solo";
        string what;
        // A reported problem takes precedence over a personal best. With no problem, no personal
        // best and a negative BestMs, nothing is logged and the previous note stays on screen.
        if (!string.IsNullOrEmpty(note.Problem))
            what = note.Problem;
        else if (note.PersonalBest)
            what = RaceFormat.Time(note.TimeMs, 2) + " is your best on the " + where + " board, rank #" + note.Rank + ".";
        else if (note.BestMs >= 0)
            what = "Your best on the " + where + " board stays " + RaceFormat.Time(note.BestMs, 2) + " (rank #" + note.Rank + ").";
        else
            return;
        Log("Leaderboard: " + what);
        BoardNoteText = "Leaderboard: " + what;
    }

    // The flag lives here so the layout can ask without comparing strings in a binding.
    public bool HasBoardNote => _boardNoteText.Length > 0;

    public string BoardNoteText
    {
        get => _boardNoteText;
        // HasBoardNote is raised only when the text actually changed. Null is stored as an empty
        // string.
        private set { if (!Set(ref _boardNoteText, value ?? "")) return; Raise(nameof(HasBoardNote)); }
    }

    // Play a run someone else set, unranked, against its recording.
    private void RequestReplay(BoardKind kind, BoardRow row)
    {
        // Ignored silently when offline or during a match, with no status change.
        if (_server == null || _link != LinkState.Connected || _matchActive) return;
        _replayWanted = row;
        _replayBoard = kind;
        // Clearing the pieces keeps chunks from an earlier, abandoned download out of this one.
        _replayPieces = null;
        _replayAskedAt = DateTime.UtcNow;
        BoardStatus = "Getting the replay of " + row.Name + "...";
        _server.Send(new ReplayRequest { Board = kind, Rank = row.Rank });
    }

    private void OnReplayChunk(ReplayChunk chunk)
    {
        BoardRow wanted = _replayWanted;
        // Chunks for any other board or rank are dropped, including late chunks after a timeout
        // cleared the wanted row.
        if (wanted == null || chunk.Board != _replayBoard || chunk.Rank != wanted.Rank) return;
        if (chunk.Count == 0)
        {
            // The row lost its replay between the page and the request.
            _replayWanted = null;
            BoardStatus = "That run has no replay any more. Only the 20 fastest keep one.";
            // Re-requests the same page so the row's play button matches what the server now has.
            RequestBoard(_boardOffset, false);
            return;
        }
        // A change in the reported count reallocates the slots and discards the pieces gathered so
        // far.
        if (_replayPieces == null || _replayPieces.Length != chunk.Count)
            _replayPieces = new byte[chunk.Count][];
        // An index past the reported count is ignored.
        if (chunk.Index >= _replayPieces.Length) return;
        _replayPieces[chunk.Index] = chunk.Bytes;
        // Counts filled slots rather than arrivals, so a repeated chunk overwrites its slot and is
        // not counted twice. With 3 of 4 filled, the status shows 75%.
        int got = 0;
        foreach (byte[] piece in _replayPieces)
            if (piece != null) got++;
        if (got < _replayPieces.Length)
        {
            BoardStatus = "Getting the replay of " + wanted.Name + "... " + (got * 100 / _replayPieces.Length) + "%";
            return;
        }
        _replayWanted = null;
        RunRecording run;
        try
        {
            // Pieces are joined in index order, and 16 * 1024 * 1024 bytes is passed as the size
            // limit for unpacking.
            run = RunRecording.FromPacked(_replayPieces.SelectMany(p => p).ToArray(), 16 * 1024 * 1024);
        }
        catch (ProtocolException ex)
        {
            // The wanted row is already cleared at this point, so the player can ask again
            // straight away.
            BoardStatus = "The replay could not be read: " + ex.Message;
            _replayPieces = null;
            return;
        }
        _replayPieces = null;
        BoardStatus = "Running against " + wanted.Name + " (" + RaceFormat.Time(run.EndMs, 2)
            + "), unranked, on seed " + run.Seed + ".";
        RunAgainst(run, wanted.Name + "'s " + RaceFormat.Time(run.EndMs, 2));
    }

    // The server only promises a reply while the player is connected, so a
    // replay that never comes must not strand the window.
    private void CheckReplayDownload()
    {
        // Does nothing until 30 seconds have passed since the request. After that, the download is
        // dropped and play buttons re-enable.
        if (_replayWanted == null || DateTime.UtcNow - _replayAskedAt < TimeSpan.FromSeconds(30)) return;
        _replayWanted = null;
        _replayPieces = null;
        BoardStatus = "The replay did not arrive. Try again.";
    }

    // Starts an unranked practice run on the recording's seed, bans, rules and segment.
    private void RunAgainst(RunRecording replay, string what)
    {
        // A replay never starts on top of a running match or practice.
        if (_matchActive || _phase == ClientPhase.InMatch)
        {
            Log("Finish or end your current run first.");
            return;
        }
        Log("Unranked run against " + what + ": seed " + replay.Seed + ", "
            + RulesText.Describe(replay.Rules).ToLowerInvariant() + ".");
        _soloAgainst = replay;
        // The ban list is copied into a new list, and a null list becomes an empty one.
        StartPractice(replay.Seed, new List<string>(replay.Bans ?? new List<string>()), replay.Rules, false, replay.Segment);
    }

    // Saving a replay is always the player's choice.
    public ICommand SaveReplayCommand { get; private set; } = null!;
    public ICommand ReplaysUpCommand { get; private set; } = null!;
    public ICommand ReplaysDownCommand { get; private set; } = null!;
    public ICommand ReplaysFolderCommand { get; private set; } = null!;

    // The save row shows for a run that just ended while its result is on screen.
    public bool ShowSaveRow => _endedRun != null && HasResult && _afterWin == Guid.Empty;
    public bool ShowSavePrompt => ShowSaveRow && !_endedRunSaved;
    public string SavePromptText => _endedRunSaved
        ? "Replay saved. Find it under UNRANKED, SAVED REPLAYS."
        : "Save this run's replay? It stays on this PC.";

    public string ReplayStatus { get => _replayStatus; private set => Set(ref _replayStatus, value); }

    public string ReplayRangeText => _replays.Count == 0
        ? "NO SAVED REPLAYS"
        : (_replayOffset + 1) + "-" + Math.Min(_replays.Count, _replayOffset + ReplayPageRows) + " OF " + _replays.Count;

    private void OfferReplay(RunRecording run)
    {
        // Replaces any earlier unsaved run, which can then no longer be saved.
        _endedRun = run;
        _endedRunSaved = false;
        RaiseSaveReplay();
    }

    private void RaiseSaveReplay()
    {
        Raise(nameof(ShowSaveRow));
        Raise(nameof(ShowSavePrompt));
        Raise(nameof(SavePromptText));
        CommandManager.InvalidateRequerySuggested();
    }

    private void SaveEndedRun()
    {
        RunRecording? run = _endedRun;
        // Repeats the command's can-execute rule, so a second call after saving does nothing.
        if (run == null || _endedRunSaved) return;
        try
        {
            _replayStore.Save(run);
            _endedRunSaved = true;
            Log("Replay saved. It is under UNRANKED, SAVED REPLAYS, and stays on this PC.");
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Only file and permission errors are caught. The run stays unsaved, so the save
            // command remains enabled for a retry.
            Log("Could not save the replay: " + ex.Message);
        }
        RaiseSaveReplay();
    }

    private void LoadReplays()
    {
        try
        {
            _replays = _replayStore.List();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // On a read failure, the list is shown empty and the reason goes into the replay
            // status.
            _replays = new List<SavedReplay>();
            ReplayStatus = "Could not read the replays folder: " + ex.Message;
        }
        ShowReplayPage(0);
    }

    private void ShowReplayPage(int offset)
    {
        // Clamps the offset to the start of the last page. With 17 replays the maximum is 16 / 8 *
        // 8 = 16, so a request for 24 shows offset 16. With no replays, (-1) / 8 truncates to 0.
        _replayOffset = Math.Max(0, Math.Min(offset, Math.Max(0, (_replays.Count - 1) / ReplayPageRows * ReplayPageRows)));
        ReplayRows.Clear();
        foreach (SavedReplay saved in _replays.Skip(_replayOffset).Take(ReplayPageRows))
        {
            SavedReplay captured = saved;
            RunRecording run = saved.Run;
            // Bans are turned into labels and upper-cased. A run with no bans adds nothing.
            string bans = run.Bans != null && run.Bans.Count > 0
                ? "  -  BANS: " + string.Join(", ", run.Bans.Select<string, string>(RaceFormat.ItemLabel)).ToUpperInvariant()
                : "";
            ReplayRows.Add(new ReplayRowModel
            {
                When = run.RecordedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                Seed = "SEED " + run.Seed.ToString(CultureInfo.InvariantCulture),
                Result = run.Finished
                    ? RaceFormat.Time(run.EndMs, 2)
                    : "DIED, " + run.Levels + (run.Levels == 1 ? " LEVEL" : " LEVELS"),
                Detail = (run.Segment != 0 ? Segments.Name(run.Segment) + " SEGMENT, " : "")
                    + KindText(run.Kind)
                    + (string.IsNullOrEmpty(run.Version) ? "" : " " + run.Version)
                    + "  -  " + RulesText.Describe(run.Rules).ToUpperInvariant() + bans,
                PlayCommand = new RelayCommand(() => RunAgainst(captured.Run, "your saved run"),
                    () => !_matchActive && _phase != ClientPhase.InMatch),
                DeleteCommand = new RelayCommand(() => DeleteReplay(captured)),
            });
        }
        Raise(nameof(ReplayRangeText));
        CommandManager.InvalidateRequerySuggested();
    }

    private static string KindText(RunKind kind)
    {
        // Any run kind other than the three listed is shown as unranked solo.
        switch (kind)
        {
            case RunKind.RankedSolo: return "RANKED SOLO";
            case RunKind.Ranked1v1: return "RANKED 1V1";
            case RunKind.Friendly: return "LOBBY MATCH";
            default: return "UNRANKED SOLO";
        }
    }

    private void DeleteReplay(SavedReplay saved)
    {
        try
        {
            _replayStore.Delete(saved.Path);
            // The entry leaves the list only after the store's delete succeeds. On failure it
            // stays and the reason is shown.
            _replays.Remove(saved);
            ReplayStatus = "Replay deleted.";
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            ReplayStatus = "Could not delete the replay: " + ex.Message;
        }
        // Redrawing at the same offset lets the clamp step back a page when the deleted entry was
        // the last one on its page.
        ShowReplayPage(_replayOffset);
    }

    private void OpenReplaysFolder()
    {
        try
        {
            // The folder is created first so there is always something to open. Its path becomes a
            // file URI for Application.OpenURL.
            Directory.CreateDirectory(_replayStore.Folder);
            Application.OpenURL(new Uri(_replayStore.Folder).AbsoluteUri);
        }
        catch (Exception ex)
        {
            ReplayStatus = "Could not open the folder: " + ex.Message;
        }
    }

    public string BrowseStatus { get => _browseStatus; private set => Set(ref _browseStatus, value); }

    /// <summary>
    /// Built on first use. Enabled when no request is pending, or off Steam once four seconds have
    /// passed since the last one, and never during a match.
    /// </summary>
    public ICommand RefreshBrowseCommand => _refreshBrowseCommand ??= new RelayCommand(RequestLobbyList,
        () => (!_browseBusy || !SteamMode && DateTime.UtcNow - _browseAskedAt >= TimeSpan.FromSeconds(4))
              && _phase != ClientPhase.InMatch);

    private bool _lobbyBrowser; // the server never heard of the list: join by code instead

    /// <summary>
    /// A change is saved to settings immediately, and setting the same value does nothing.
    /// </summary>
    public bool LobbyPublic
    {
        get => _settings.LobbyPublic;
        set
        {
            if (_settings.LobbyPublic == value) return;
            _settings.LobbyPublic = value;
            _settings.Save();
            Raise();
        }
    }

    /// <summary>
    /// Steam mode always offers the browser. Otherwise it needs the server to have reported the
    /// feature and the link to be up.
    /// </summary>
    public bool HasLobbyBrowser => SteamMode || (_lobbyBrowser && _link == LinkState.Connected);

    // ----- on the match server --------------------------------------------

    private DateTime _browseAskedAt;

    private ConsoleMenu _menu;

    private void RequestLobbyList()
    {
        // In Steam mode the list comes from Steam, and none of the server-side checks below apply.
        if (SteamMode) { RequestSteamLobbyList(); return; }
        RequestServerLobbyList();
    }

    private void OnServerFeatures(ServerFeatures features)
    {
        // The server's feature report alone decides whether the server browser is offered.
        _lobbyBrowser = features.LobbyBrowser;
        Raise(nameof(HasLobbyBrowser));
    }

    private void RequestServerLobbyList()
    {
        // A pending request younger than four seconds blocks a new one. An older request is
        // treated as lost and sent again.
        if (_browseBusy && DateTime.UtcNow - _browseAskedAt < TimeSpan.FromSeconds(4)) return; // a request is still pending
        if (_server == null || _link != LinkState.Connected) { BrowseStatus = "Not connected to the match server."; return; }
        if (!_lobbyBrowser) { BrowseStatus = "The match server does not list lobbies yet. Join with a code instead."; return; }
        _browseBusy = true;
        _browseAskedAt = DateTime.UtcNow;
        BrowseStatus = "Looking for lobbies...";
        _server.Send(new LobbyListRequest());
    }

    private void OnLobbyList(LobbyList list)
    {
        // Any list that arrives clears the busy flag, even one with no entries.
        _browseBusy = false;
        BrowseRows.Clear();
        foreach (LobbyListEntry entry in list.Entries)
        {
            uint id = entry.LobbyId;
            // A lobby counts as open when it is not racing and still has room, and only open
            // lobbies can be joined.
            bool open = !entry.Racing && entry.Members < entry.MaxPlayers;
            BrowseRows.Add(new BrowseRowModel
            {
                Host = entry.Host,
                Mode = entry.Mode == MatchMode.Party ? "PARTY" : "1V1",
                Rules = SegmentPrefix(entry.Segment) + RulesText.Describe(entry.Rules),
                Players = entry.Members + "/" + entry.MaxPlayers,
                State = entry.Racing ? "IN A MATCH" : open ? "OPEN" : "FULL",
                Brush = open ? Theme.Good : Theme.Muted,
                JoinCommand = new RelayCommand(() => JoinListedLobby(id), () => open && _phase != ClientPhase.InMatch && (!_hasLobby || _lobbyId != id)),
                WatchCommand = new RelayCommand(() => SpectateLobby(id, entry.Host),
                    () => CanSpectate && (!_hasLobby || _lobbyId != id) && (_watchedLobby == null || _watchedLobby.LobbyId != id)),
            });
        }
        // For example, one entry reads "1 lobby.", and a list the server cut short at three reads
        // "3 lobbies (the first 3).".
        BrowseStatus = BrowseRows.Count == 0
            ? "No public lobbies right now. Open one with CREATE LOBBY."
            : BrowseRows.Count + (BrowseRows.Count == 1 ? " lobby" : " lobbies")
              + (list.Cut ? " (the first " + BrowseRows.Count + ")." : ".");
    }

    // One row of the list is as good as a code: build the join up and go.
    private void JoinListedLobby(uint id)
    {
        // The listed id is encoded into a join code, so joining from the list follows the same
        // path as typing a code.
        JoinCode = WKRace.Protocol.LobbyCode.Encode(id);
        JoinLobby();
    }

    // The server lists a new lobby only when the host asks for it.
    private void ListNewLobby()
    {
        // The visibility message is sent only when the server supports the list and the player
        // chose public lobbies.
        if (!_lobbyBrowser || !_settings.LobbyPublic) return;
        _server?.Send(new LobbyVisibility { Public = true });
    }

    public ICommand RankedMenuCommand { get; private set; } = null!;
    public ICommand LobbyMenuCommand { get; private set; } = null!;
    public ICommand UnrankedMenuCommand { get; private set; } = null!;
    public ICommand BackCommand { get; private set; } = null!;
    public ICommand RankedSoloCardCommand { get; private set; } = null!;
    public ICommand UnrankedSoloCardCommand { get; private set; } = null!;
    public ICommand ReplaysCardCommand { get; private set; } = null!;
    public ICommand RankedSoloCommand { get; private set; } = null!;
    public ICommand LeaderboardsCommand { get; private set; } = null!;
    public ICommand OptionsCommand { get; private set; } = null!;
    public event Action? OpenOptions;
    public ICommand ModsCommand { get; private set; } = null!;
}
