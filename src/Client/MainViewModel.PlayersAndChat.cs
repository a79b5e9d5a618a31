/*
 * Manages the client's mod approval settings, the paged mod and online-player lists, the profile
 * popup, the chat rooms with typing notes, segment practice runs and spectating. User actions send
 * requests through _server only while the link is connected, and the server's replies come back
 * through the On… handlers, which rebuild row collections or update fields that the view reads.
 * _settings is shared by every setting shown here and is saved after each change. _selectedRoom,
 * _watching and _watchedLobby are shared state that several methods keep consistent. For example,
 * joining or closing a room moves the selection, and a spectate start, end or lobby update changes
 * what IsWatching reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using WKRace.Protocol;

namespace WKRace.Client
{
    internal sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>Whether connected lobbies may include mods that are not approved on the server.
        /// Ticked or not, lobbies are always unranked.</summary>
        public bool LobbyAllowUnapproved
        {
            get => _settings.LobbyUnapproved;
            set
            {
                // When the value is unchanged it returns early, so setting the same value neither
                // saves the settings nor raises a change. Otherwise it stores the value, saves,
                // and then raises.
                if (_settings.LobbyUnapproved == value)
                {
                    return;
                }

                _settings.LobbyUnapproved = value;
                _settings.Save();
                Raise(nameof(LobbyAllowUnapproved));
            }
        }

        /// <summary>Whether a practice run (solo, segments) may include unapproved mods. Ticked or not, it
        /// stays unranked either way.</summary>
        public bool SoloAllowUnapproved
        {
            get => _settings.SoloUnapproved;
            set
            {
                // Works the same way as LobbyAllowUnapproved: an unchanged value is ignored, and a
                // new one is stored, saved and raised.
                if (_settings.SoloUnapproved == value)
                {
                    return;
                }

                _settings.SoloUnapproved = value;
                _settings.Save();
                Raise(nameof(SoloAllowUnapproved));
            }
        }

        /// <summary>Ranked play only takes approved mods; otherwise says which mods are in the way.</summary>
        private bool RankedModsAllowed(string what)
        {
            // With no unapproved mods loaded, ranked play is allowed at once. Otherwise the
            // refusal is written to the log and shown in QueueText, and false tells the caller not
            // to start. `what` opens the sentence, so it names the kind of play being refused.
            if (_unapprovedCount == 0)
            {
                return true;
            }

            var text = what + " only take approved mods. Not approved in your game: "
                + UnapprovedNames()
                + ". Remove them and start the game again.";
            Log(text);
            QueueText = text;
            return false;
        }

        /// <summary>Practice (solo and segments) with unapproved mods needs SOLO &amp; SEGMENTS' ALLOW toggle ticked;
        /// then it stays unranked either way.</summary>
        private bool SoloModsAllowed()
        {
            // Returns true when no unapproved mod is loaded, when _modsMarked is false, or when
            // the saved solo toggle is on. The run is blocked only when all three fail.
            return _unapprovedCount == 0 || !_modsMarked || _settings.SoloUnapproved;
        }

        // --- Mods ---

        public string ModsStatus
        {
            get => _modsStatus;
            private set => Set(ref _modsStatus, value);
        }

        /// <summary>The text above the mod list: the rule, and what the list holds.</summary>
        public string ModsIntroText
        {
            get
            {
                var rule = "Approved mods work everywhere. With a mod that is not approved in your game "
                    + "there is no ranked 1v1 and no ranked solo; lobbies and unranked solo runs need "
                    + "ALLOW UNAPPROVED MODS ticked, and stay unranked.";
                // _modsManager chooses the wording: the full list of every mod seen, which can be
                // marked, or the shorter list of unapproved mods and your own.
                return _modsManager
                    ? "Every mod seen in a player's game. A mark covers every version of the mod, and "
                      + "applies at once to everyone connected. " + rule
                    : "The mods that are not approved, and the mods in your game. " + rule;
            }
        }

        public string ModsRangeText
        {
            get
            {
                // Rows are numbered from one, and the end is clamped to the total. For example,
                // offset 0 and a total of 45 read "1-min(45, MaxRows) OF 45". On a last page that
                // starts at offset 40, the end is 45.
                if (_modsTotal == 0)
                {
                    return "NO MODS LISTED";
                }

                return (_modsOffset + 1) + "-" + Math.Min(_modsTotal, _modsOffset + ModsRequest.MaxRows) + " OF " + _modsTotal;
            }
        }

        private void RequestMods(int offset)
        {
            // Without a connected server the list is emptied and the total set to zero, so the
            // range text falls back to NO MODS LISTED, and the status says why.
            if (_server == null || _link != LinkState.Connected)
            {
                ModRows.Clear();
                _modsTotal = 0;
                ModsStatus = "Not connected to the match server.";
                Raise(nameof(ModsRangeText));
                return;
            }

            ModsStatus = "";
            // A negative offset is clamped to zero before the request is sent. The reply arrives
            // later in OnModsPage, which replaces the rows.
            _server.Send(new ModsRequest { Offset = Math.Max(0, offset), Count = ModsRequest.MaxRows });
        }

        private void OnModsPage(ModsPage page)
        {
            // The offset and total come from the page itself, so the range text follows what the
            // server returned rather than what was asked for.
            _modsOffset = page.Offset;
            _modsTotal = page.Total;
            ModRows.Clear();
            foreach (var row in page.Rows)
            {
                // Copied per row, because the mark command's lambda below closes over it and must
                // act on this row.
                var captured = row;
                var place = row.Yours ? "IN YOUR GAME" : "";
                // Online counts are shown only to the mods manager. For example, a mod in your
                // game with 3 players online reads "IN YOUR GAME  -  3 ONLINE", and a mod not in
                // your game reads "3 ONLINE".
                if (_modsManager && row.Players > 0)
                {
                    place += (place.Length > 0 ? "  -  " : "") + row.Players + " ONLINE";
                }

                // The mark button offers the opposite of the current state. Its command can run
                // only while this client manages mods and is still connected.
                ModRows.Add(new ModRowModel
                {
                    Name = row.Mod.Name,
                    Id = row.Mod.Id,
                    Version = row.Mod.Version,
                    Status = row.Approved ? "APPROVED" : "NOT APPROVED",
                    Brush = row.Approved ? Theme.Good : Theme.Bad,
                    Where = place,
                    CanMark = _modsManager,
                    MarkText = row.Approved ? "UNAPPROVE" : "APPROVE",
                    MarkCommand = new RelayCommand(() => MarkMod(captured), () => _modsManager && _link == LinkState.Connected),
                });
            }

            // An empty page gets a message worded for whichever view is in use, and a non-empty
            // page clears the status.
            ModsStatus = page.Total == 0
                ? (_modsManager
                    ? "No mod has been seen in a player's game yet."
                    : "Nothing to list: every mod is approved, and your game has no other mods.")
                : "";
            Raise(nameof(ModsRangeText));
            // Asks WPF to re-check every command's CanExecute, so the new mark buttons pick up
            // their enabled state.
            CommandManager.InvalidateRequerySuggested();
        }

        private void MarkMod(ModRow row)
        {
            // Only the mods manager, with a server, can mark a mod. The request flips the approval
            // for the mod id, which the log line says covers every version.
            if (_server == null || !_modsManager)
            {
                return;
            }

            _server.Send(new ModMark { Id = row.Mod.Id, Approved = !row.Approved });
            Log((row.Approved ? "Marked as not approved: " : "Marked as approved: ")
                + row.Mod.Name + " (every version).");
            // Asks for the same page again at once, so the list shows the new mark after the
            // server replies.
            _server.Send(new ModsRequest { Offset = _modsOffset, Count = ModsRequest.MaxRows });
        }

        // --- Players (everyone online right now) ---

        public string PlayersStatus
        {
            get => _playersStatus;
            private set => Set(ref _playersStatus, value);
        }

        /// <summary>There is a player list to look at (not in Steam mode, connected).</summary>
        public bool HasPlayerList => !SteamMode && _playerList && _link == LinkState.Connected;

        public OnlineRowModel SelectedPlayer => _selectedPlayer;

        /// <summary>Ask for the page on screen again (every few seconds while the list is shown).</summary>
        public void RefreshPlayers()
        {
            // HasPlayerList also covers the Steam-mode and disconnected cases, so _server is only
            // used here under the same conditions that RequestProfile and NoteRun check.
            if (!HasPlayerList)
            {
                return;
            }

            // The time is recorded before sending, so KeepPlayersFresh measures from the last
            // request rather than from the last reply.
            _playersAskedAt = DateTime.UtcNow;
            _server.Send(new OnlineListRequest { Offset = _playersOffset });
        }

        public void KeepPlayersFresh()
        {
            // Meant to be called repeatedly. It asks again only once PlayersRefresh has passed
            // since the last request, and RefreshPlayers still does nothing when no list is shown.
            if (DateTime.UtcNow - _playersAskedAt >= PlayersRefresh)
            {
                RefreshPlayers();
            }
        }

        public void PlayersPage(int step)
        {
            // Moves one whole page per step and never below zero, so offset 0 with step -1 stays
            // at 0. A forward step at or past the known total is ignored, which stops paging at
            // the end.
            var next = Math.Max(0, _playersOffset + step * OnlineList.PageSize);
            if (next >= _playersTotal && step > 0)
            {
                return;
            }

            _playersOffset = (ushort)next;
            RefreshPlayers();
        }

        public bool PlayersHasPrevious => _playersOffset > 0;
        /// <summary>
        /// There is a next page while the first row after this page is still inside the total.
        /// </summary>
        public bool PlayersHasNext => _playersOffset + OnlineList.PageSize < _playersTotal;

        public void SelectPlayer(OnlineRowModel row)
        {
            // Clicking the row that is already selected (the same tag) clears the selection. Any
            // other row, or null, becomes the new selection.
            _selectedPlayer = _selectedPlayer != null && row != null && _selectedPlayer.Tag == row.Tag
                ? null
                : row;
        }

        private void OnOnlineList(OnlineList list)
        {
            // The rows are rebuilt from the reply. The selected player is then looked up again by
            // tag among the new rows, and the selection becomes null if that player is not on this
            // page.
            _playersTotal = list.Total;
            _playersOffset = list.Offset;
            PlayerRows.Clear();
            foreach (var entry in list.Entries)
            {
                // Your own row uses Good, plain online players use Accent, and anyone in a match,
                // a lobby, a queue or spectating uses Warn.
                PlayerRows.Add(new OnlineRowModel
                {
                    Tag = entry.Tag,
                    Name = entry.Name,
                    Activity = ActivityText(entry.Activity),
                    Brush = entry.You ? Theme.Good
                        : entry.Activity == PlayerActivity.Online ? Theme.Accent : Theme.Warn,
                    You = entry.You,
                    LobbyId = entry.LobbyId,
                    Watchable = entry.Watchable,
                });
            }

            if (_selectedPlayer != null)
            {
                _selectedPlayer = PlayerRows.FirstOrDefault(r => r.Tag == _selectedPlayer.Tag);
            }

            // A total of exactly one means only you are online. When the total is more than one
            // page, the range is appended. For example, a total of 30 with offset 20 and 10 rows
            // reads "30 players online (21-30)." when 30 exceeds PageSize.
            var last = Math.Min(_playersTotal, _playersOffset + PlayerRows.Count);
            PlayersStatus = _playersTotal == 1
                ? "Only you are online right now."
                : _playersTotal + " players online"
                    + (_playersTotal > OnlineList.PageSize ? " (" + (_playersOffset + 1) + "-" + last + ")" : "") + ".";
        }

        public static string ActivityText(PlayerActivity activity)
        {
            // Any activity without its own case, Online included, reads ONLINE.
            switch (activity)
            {
                case PlayerActivity.RankedSearching: return "RANKED - SEARCHING";
                case PlayerActivity.RankedInGame: return "RANKED - IN GAME";
                case PlayerActivity.RankedSolo: return "RANKED SOLO - IN GAME";
                case PlayerActivity.Lobby: return "IN A LOBBY";
                case PlayerActivity.LobbyInGame: return "LOBBY - IN GAME";
                case PlayerActivity.Spectating: return "SPECTATING";
                default: return "ONLINE";
            }
        }

        public bool IsMuted(string name)
        {
            // Names are compared ignoring case, so entries that differ only in case count as the
            // same player.
            return _settings.Muted.Any(n => string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase));
        }

        public void ToggleMute(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            bool muted = IsMuted(name);
            // Every case variant is removed first. Muting then leaves a single entry, and unmuting
            // clears all variants.
            _settings.Muted.RemoveAll(n => string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase));
            if (!muted)
            {
                _settings.Muted.Add(name);
            }

            _settings.Save();
            // A newly muted player is also removed from every room's typing list right away, so
            // the typing line stops naming them before their notes expire.
            if (!muted)
            {
                foreach (var room in _typers.Values)
                {
                    room.Remove(name);
                }
            }

            Log(muted ? name + " is no longer muted." : name + " is muted: their chat lines are hidden.");
        }

        /// <summary>A player whose lobby you can join: they are in one, you are not in a match, and not
        /// already in that lobby.</summary>
        public bool CanJoinFromList(OnlineRowModel row)
        {
            // A lobby id of 0 means the player is in no lobby. Joining is also refused during your
            // own match, and when you are already in that same lobby.
            return row != null && row.LobbyId != 0 && _phase != ClientPhase.InMatch
                && (!_hasLobby || _lobbyId != row.LobbyId);
        }

        public void JoinFromList(OnlineRowModel row)
        {
            if (CanJoinFromList(row))
            {
                JoinListedLobby(row.LobbyId);
            }
        }

        // --- The profile popup ---

        public Profile ShownProfile => _profile != null && _profile.Tag == _profileAsked ? _profile : null;

        public void RequestProfile(OnlineRowModel row)
        {
            if (row == null || !HasPlayerList)
            {
                return;
            }

            // The old profile is cleared first, so ProfileStatus reads Loading until the reply
            // comes. ShownProfile hides any profile whose tag differs from _profileAsked, so a
            // late reply to an earlier click is never shown.
            _profileAsked = row.Tag;
            _profile = null;
            _server.Send(new ProfileRequest { Tag = row.Tag });
        }

        private void OnProfile(Profile profile)
        {
            // Stored as it arrives; the tag check happens in ShownProfile.
            _profile = profile;
        }

        /// <summary>What the popup shows: the headline stats, then every leaderboard spot they hold.</summary>
        public List<KeyValuePair<string, string>> ProfileLines()
        {
            // Returns an empty list while loading or when the player was not found, so the popup
            // then shows only ProfileStatus.
            var lines = new List<KeyValuePair<string, string>>();
            var p = ShownProfile;
            if (p == null || !p.Found)
            {
                return lines;
            }

            // The best time is the lowest value on the 1v1 and solo time boards, labelled with the
            // board it came from. With no such place, the line shows a dash.
            var fastest = p.Places.Where(x => x.Board == BoardKind.DuelTime || x.Board == BoardKind.SoloTime)
                .OrderBy(x => x.Value).FirstOrDefault();
            lines.Add(Line("BEST TIME", fastest != null
                ? RaceFormat.Time(fastest.Value, 2) + (fastest.Board == BoardKind.SoloTime ? " (ranked solo)" : " (ranked 1v1)")
                : "-"));
            lines.Add(Line("RATING", p.Rating.ToString()));
            // The win rate has at most one decimal. For example, 7 wins and 3 losses give "7-3
            // 70% won". With zero games the percentage is left out, so there is no division by
            // zero.
            var games = p.Wins + p.Losses;
            lines.Add(Line("RANKED 1V1", p.Wins + "-" + p.Losses
                + (games > 0 ? "   " + (100.0 * p.Wins / games).ToString("0.#") + "% won" : "")));
            lines.Add(Line("RUNS FINISHED", p.RankedRuns + " ranked   " + p.UnrankedRuns + " unranked"));
            lines.Add(Line("RESETS", p.Resets.ToString()));
            // One line per leaderboard place. The rating board shows the raw value, and every
            // other board shows a time to two places.
            foreach (var place in p.Places)
            {
                lines.Add(Line(BoardLabel(place.Board), "#" + place.Rank + "   "
                    + (place.Board == BoardKind.Rating ? place.Value.ToString() : RaceFormat.Time(place.Value, 2))));
            }

            if (p.Places.Count == 0)
            {
                lines.Add(Line("LEADERBOARDS", "Not on a leaderboard yet."));
            }

            return lines;
        }

        public string ProfileStatus
        {
            get
            {
                var p = ShownProfile;
                if (p == null)
                {
                    return "Loading the profile...";
                }

                // Found being false means the server answered but the player is no longer online.
                return p.Found ? "" : "That player is no longer online.";
            }
        }

        private static KeyValuePair<string, string> Line(string label, string value)
        {
            return new KeyValuePair<string, string>(label, value);
        }

        private static string BoardLabel(BoardKind kind)
        {
            // A board that belongs to a segment is named after that segment. Only boards outside
            // every segment use the fixed labels, and any kind not listed reads SOLO TIMES.
            var segment = Segments.Find(Segments.OfBoard(kind));
            if (segment != null)
            {
                return segment.Name + " SEGMENT";
            }

            switch (kind)
            {
                case BoardKind.DuelTime: return "1V1 TIMES";
                case BoardKind.Rating: return "RATING BOARD";
                default: return "SOLO TIMES";
            }
        }

        /// <summary>Tell the server what kind of run you are on, for your player-list entry.</summary>
        private void NoteRun(byte kind, byte segment)
        {
            // The note is sent only when a player list is in use, which also guarantees a
            // connected server.
            if (HasPlayerList)
            {
                _server.Send(new RunNote { Kind = kind, Segment = segment });
            }
        }

        // --- Chat (rooms: GLOBAL when connected, with its own ON/OFF in Settings, on by default;
        // MATCH opens with a match or lobby) ---

        public byte SelectedRoom => _selectedRoom;

        public ChatRoomModel Room(byte id)
        {
            // A linear search that returns null when no room has the id. SelectRoom, JoinRoom and
            // LeaveRoom all check for null before going on.
            foreach (var room in Rooms)
            {
                if (room.Id == id)
                {
                    return room;
                }
            }

            return null;
        }

        public bool ChatConnected => _server != null && _link == LinkState.Connected;

        /// <summary>Seconds left of the chat flood-blocking cooloff (zero when you may chat).</summary>
        public int ChatSilencedSeconds
        {
            get
            {
                // Rounded up, so 0.2 seconds left still shows as 1. Once the deadline has passed,
                // or while it holds its default value, the result is 0.
                var left = (_chatSilencedUntil - DateTime.UtcNow).TotalSeconds;
                return left > 0 ? (int)Math.Ceiling(left) : 0;
            }
        }

        /// <summary>Above the room list: how many players are in the queue, while connected.</summary>
        public string QueuedText
        {
            get
            {
                // A negative count means the count is unknown (CloseChatRooms sets it to -1) and
                // hides the text. Exactly one player reads PLAYER instead of PLAYERS.
                return ChatConnected && _playersQueued >= 0
                    ? "IN QUEUE  -  " + _playersQueued + (_playersQueued == 1 ? " PLAYER" : " PLAYERS")
                    : "";
            }
        }

        /// <summary>The chat box reports whether you are typing. Sent on change, refreshed at most every
        /// three seconds, and not sent when the server does not know the note.</summary>
        public void NoteTyping(bool typing)
        {
            // When no note can be sent, any earlier note is forgotten, so no stop note is tried
            // for it later.
            if (!_chatTypingKnown || _server == null || _link != LinkState.Connected)
            {
                _typingSent = false;
                return;
            }

            DateTime now = DateTime.UtcNow;
            byte room = _selectedRoom;
            if (typing)
            {
                // On switching rooms while typing, the old room first gets a stop note, so it no
                // longer shows you as typing.
                if (_typingSent && _typingRoom != room)
                {
                    _server.Send(new ChatTyping { Room = _typingRoom, Typing = false });
                }

                // While you keep typing in the same room, the note is repeated only after 3
                // seconds. For example, keystrokes at 0s, 1s and 3.1s send at 0s and 3.1s only.
                // Since a receiver keeps a note for five seconds, this keeps your name shown.
                if (_typingSent && _typingRoom == room && (now - _typingSentAt).TotalSeconds < 3)
                {
                    return;
                }

                _server.Send(new ChatTyping { Room = room, Typing = true });
                _typingSent = true;
                _typingRoom = room;
                _typingSentAt = now;
            }
            else if (_typingSent)
            {
                // A stop note goes out only if a start was sent, and it goes to the room that
                // start went to.
                _server.Send(new ChatTyping { Room = _typingRoom, Typing = false });
                _typingSent = false;
            }
        }

        private void OnTypingNote(ChatTypingNote note)
        {
            // Start notes from muted players are dropped. Stop notes still pass, so an entry added
            // before the mute is removed.
            if (note.Typing && IsMuted(note.From))
            {
                return;
            }

            // Each room gets its own map from name to expiry time when its first note arrives.
            if (!_typers.TryGetValue(note.Room, out var set))
            {
                _typers[note.Room] = set = new Dictionary<string, DateTime>();
            }

            if (note.Typing)
            {
                // Each start note moves the expiry to five seconds from now, and TypingText treats
                // entries past that time as gone.
                set[note.From] = DateTime.UtcNow.AddSeconds(5.0);
            }
            else
            {
                set.Remove(note.From);
            }
        }

        /// <summary>Who is typing in the open room, for the line above the chat box. Expired notes
        /// (five seconds old without a refresh) are treated as gone.</summary>
        public string TypingText(byte roomId)
        {
            if (!_typers.TryGetValue(roomId, out var set) || set.Count == 0)
            {
                return "";
            }

            var now = DateTime.UtcNow;
            // Names are sorted ignoring case, so the line lists them in a stable order.
            var live = set.Where(t => t.Value > now).Select(t => t.Key)
                .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).ToList();
            // Expired entries are pruned only when some have expired, so the map does not fill
            // with names of players who stopped sending.
            if (live.Count != set.Count)
            {
                foreach (var name in set.Keys.Where(k => set[k] <= now).ToList())
                {
                    set.Remove(name);
                }
            }

            if (live.Count == 0)
            {
                return "";
            }

            if (live.Count == 1)
            {
                return live[0] + " is typing...";
            }

            if (live.Count == 2)
            {
                return live[0] + " and " + live[1] + " are typing...";
            }

            // Reached only with exactly three names. Four or more collapse into the generic line
            // below.
            if (live.Count <= 3)
            {
                return live[0] + ", " + live[1] + " and " + live[2] + " are typing...";
            }

            return "Several players are typing...";
        }

        /// <summary>The Settings switch for the chat preview. On by default.</summary>
        public bool ChatPreview
        {
            get => !_settings.ChatPreviewOff;
            set
            {
                // Stored inverted, as an "off" flag, so a settings file without it means on. An
                // unchanged value returns early.
                if (_settings.ChatPreviewOff == !value)
                {
                    return;
                }

                _settings.ChatPreviewOff = !value;
                _settings.Save();
                Raise(nameof(ChatPreview));
            }
        }

        /// <summary>The Settings switch for GLOBAL chat. On by default; turning it on joins at once.</summary>
        public bool ChatAutoGlobal
        {
            // Always off in Steam mode, whatever the saved setting says.
            get => !SteamMode && !_settings.ChatGlobalOff;
            set
            {
                if (_settings.ChatGlobalOff == !value)
                {
                    return;
                }

                _settings.ChatGlobalOff = !value;
                _settings.Save();
                Raise(nameof(ChatAutoGlobal));
                // Turning it on joins GLOBAL at once. JoinRoom itself does nothing while
                // disconnected.
                if (value && !Room(ChatRooms.Global).Joined)
                {
                    JoinRoom(ChatRooms.Global);
                }
            }
        }

        public void SelectRoom(byte id)
        {
            var room = Room(id);
            // Only joined rooms can be selected, and selecting one clears its unread count.
            if (room == null || !room.Joined)
            {
                return;
            }

            _selectedRoom = id;
            room.Unread = 0;
        }

        public void SelectNextRoom()
        {
            // Searches forward from the current room, wrapping round, for the next joined room. If
            // the current room is missing, the search starts as if from index 0, so index 0 is
            // checked last. If no other room is joined, the current one is found again.
            int from = Rooms.FindIndex(r => r.Id == _selectedRoom);
            for (int step = 1; step <= Rooms.Count; step++)
            {
                var next = Rooms[(Math.Max(0, from) + step) % Rooms.Count];
                if (next.Joined)
                {
                    SelectRoom(next.Id);
                    return;
                }
            }
        }

        public void JoinRoom(byte id)
        {
            var room = Room(id);
            // Rooms that are unknown, already joined or not available are left alone.
            if (room == null || room.Joined || !room.Available)
            {
                return;
            }

            // GLOBAL needs the server: its old lines are cleared and a join is sent, while
            // disconnected nothing happens. MATCH is joined locally only.
            if (id == ChatRooms.Global)
            {
                if (!ChatConnected)
                {
                    return;
                }

                // Clearing the leave flag lets OnWelcomeChat join GLOBAL again automatically after
                // a reconnect.
                _globalLeft = false;
                room.Lines.Clear();
                _server.Send(new ChatJoin { Room = id, Join = true });
            }
            else if (id == ChatRooms.Match)
            {
                _matchLeft = false;
            }

            // Joining also selects the room.
            room.Joined = true;
            room.Unread = 0;
            _selectedRoom = id;
        }

        public void LeaveRoom(byte id)
        {
            var room = Room(id);
            if (room == null || !room.Joined)
            {
                return;
            }

            if (id == ChatRooms.Global)
            {
                // Remembering the leave keeps OnWelcomeChat from rejoining GLOBAL at the next
                // welcome. The server is told only when connected.
                _globalLeft = true;
                if (ChatConnected)
                {
                    _server.Send(new ChatJoin { Room = id, Join = false });
                }
            }
            else if (id == ChatRooms.Match)
            {
                // _matchLeft makes OnRoomChat drop system lines for the match room while that room
                // stays open.
                _matchLeft = true;
            }

            CloseRoom(room);
        }

        private void CloseRoom(ChatRoomModel room)
        {
            room.Joined = false;
            room.Unread = 0;
            room.Lines.Clear();
            // When the closed room was the selected one, the first joined room in list order takes
            // over. With none joined, the selection stays on the closed room.
            if (_selectedRoom != room.Id)
            {
                return;
            }

            foreach (var other in Rooms)
            {
                if (other.Joined)
                {
                    SelectRoom(other.Id);
                    return;
                }
            }
        }

        public void Say(string text)
        {
            SendChat(text);
        }

        private void OnWelcomeChat()
        {
            // On each welcome, GLOBAL is reset to not joined, so the JoinRoom call below passes
            // its already-joined check and sends the join again.
            var global = Room(ChatRooms.Global);
            global.Joined = false;
            global.Lines.Clear();
            if (ChatAutoGlobal && !_globalLeft)
            {
                // JoinRoom selects GLOBAL. The earlier selection is put back if that room is still
                // joined, so a reconnect does not move focus away from it.
                byte selected = _selectedRoom;
                JoinRoom(ChatRooms.Global);
                if (selected != ChatRooms.Global && Room(selected) != null && Room(selected).Joined)
                {
                    _selectedRoom = selected;
                }
            }
        }

        private void CloseChatRooms()
        {
            foreach (var room in Rooms)
            {
                room.Joined = false;
                room.Unread = 0;
                room.Lines.Clear();
            }

            // Resets the match-room tracking so UpdateMatchRoom opens it again for the next lobby
            // or match. A queue count of -1 hides QueuedText, and the flood cooloff is cleared.
            _inMatchRoom = false;
            _playersQueued = -1;
            _chatSilencedUntil = default(DateTime);
        }

        private void UpdateMatchRoom()
        {
            // The match room is open while connected and either in a lobby, or in a match that is
            // neither practice nor ranked solo.
            bool open = ChatConnected && (_hasLobby || (_hasMatch && _practice == null && !_rankedSolo));
            // Acts only when that state changes, so repeated calls do not clear lines or take the
            // selection.
            if (open == _inMatchRoom)
            {
                return;
            }

            _inMatchRoom = open;
            var room = Room(ChatRooms.Match);
            // Opening clears old lines, then joins and selects the room, even if the user had left
            // it before. Closing goes through CloseRoom.
            room.Available = open;
            if (open)
            {
                _matchLeft = false;
                room.Lines.Clear();
                room.Joined = true;
                room.Unread = 0;
                _selectedRoom = room.Id;
                return;
            }

            CloseRoom(room);
        }

        private void OnRoomChat(ChatMessage chat)
        {
            // A system line carrying SilencedMs starts the flood cooloff that ChatSilencedSeconds
            // counts down.
            if (chat.System && chat.SilencedMs > 0)
            {
                _chatSilencedUntil = DateTime.UtcNow.AddMilliseconds(chat.SilencedMs);
            }

            // A line for the match room first re-checks whether that room should be open, so its
            // lookup below sees the current state.
            if (chat.Room == ChatRooms.Match)
            {
                UpdateMatchRoom();
            }

            var room = Room(chat.Room);
            if (room == null || !room.Joined)
            {
                // A line for a room that is unknown or not joined is dropped unless it is a system
                // line. System lines go to the selected room instead, or to the log when that room
                // is not joined. They are still dropped for the match room when the user left it
                // and it is open.
                if (!chat.System || (room != null && room.Id == ChatRooms.Match && _matchLeft && _inMatchRoom))
                {
                    return;
                }

                room = Room(_selectedRoom);
                if (room == null || !room.Joined)
                {
                    Log(chat.Text);
                    return;
                }
            }

            // A line without a server timestamp gets the local time it was received.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            room.Lines.Add(new ChatRoomLine
            {
                UnixMs = chat.SentUnixMs > 0 ? chat.SentUnixMs : now,
                From = chat.From ?? "",
                Text = chat.Text ?? "",
                System = chat.System,
            });
            // Replayed history does not count as new activity.
            if (!chat.History)
            {
                room.LastLineAt = DateTime.UtcNow;
            }

            // Drops from the oldest end while there are more than RoomKeepLines lines or the line
            // is older than RoomKeepMs. The loop stops at the first line it keeps. For example,
            // RoomKeepLines + 3 recent lines lose their first 3.
            int drop = 0;
            while (drop < room.Lines.Count
                && (room.Lines.Count - drop > RoomKeepLines || room.Lines[drop].UnixMs <= now - RoomKeepMs))
            {
                drop++;
            }

            if (drop > 0)
            {
                room.Lines.RemoveRange(0, drop);
            }

            // Only live lines in a room that is not selected raise its unread count.
            if (!chat.History && room.Id != _selectedRoom)
            {
                room.Unread++;
            }
        }

        /// <summary>The rules for segment runs, saved in the settings.</summary>
        public RulesModel SegmentRules
        {
            get
            {
                // Built once, on first use, from the saved byte. The callback saves every rules
                // change the model reports.
                if (_segmentRules == null)
                {
                    _segmentRules = new RulesModel(
                        (MatchRules)_settings.SegmentRules,
                        MatchMode.Duel,
                        false,
                        r =>
                        {
                            _settings.SegmentRules = (byte)r.Stored;
                            _settings.Save();
                        });
                }

                return _segmentRules;
            }
        }

        /// <summary>The seed box on the segment card: blank for a random start. Not saved; the box is
        /// shared by every segment.</summary>
        public string SegmentSeed
        {
            get => _segmentSeed;
            // Null is stored as empty, so the Trim calls below never see null.
            set => _segmentSeed = value ?? "";
        }

        public bool ServerConnected => _link == LinkState.Connected;
        public bool CanStartSegment => _phase != ClientPhase.InMatch && !_matchActive;

        /// <summary>
        /// A segment run counts as ranked when its rules are the segment's ranked rules and no seed
        /// of your own is typed in.
        /// </summary>
        public bool SegmentAsRanked(byte id)
        {
            // The run is ranked only when the chosen rules resolve to the same rules as the ranked
            // preset for this segment, and the seed box is blank or whitespace.
            return Segments.Rules(id, SegmentRules.Stored) == Segments.Rules(id, MatchRules.Ranked)
                && _segmentSeed.Trim().Length == 0;
        }

        public bool SegmentCounts(byte id)
        {
            // Counting, which means going to ranked solo, also needs a server connection outside
            // Steam mode.
            return !SteamMode && ServerConnected && SegmentAsRanked(id);
        }

        public void ResetSegmentRules()
        {
            // Resets both the model and the saved byte, and clears the seed, so the segment counts
            // again when connected.
            SegmentRules.Reset(MatchRules.Ranked);
            _settings.SegmentRules = (byte)SegmentRules.Stored;
            _settings.Save();
            _segmentSeed = "";
        }

        public void StartSegment(byte id)
        {
            if (Segments.Find(id) == null || !CanStartSegment)
            {
                return;
            }

            // A counting run goes to StartRankedSolo. The seed box is blank in that case, as
            // SegmentAsRanked requires.
            if (SegmentCounts(id))
            {
                StartRankedSolo(id);
                return;
            }

            // Blank means a random seed; a typed whole number is used as the seed.
            int? seed = null;
            var typed = _segmentSeed.Trim();
            if (typed.Length > 0)
            {
                int number;
                // Parsed with the invariant culture and integer style, which allows a leading sign
                // and surrounding whitespace. For example, "-42" is a valid seed, while "4.2" or a
                // number beyond the int range is refused and nothing starts.
                if (!int.TryParse(typed, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out number))
                {
                    Log("A seed is a whole number (or leave the box blank for a random one).");
                    return;
                }

                seed = number;
            }

            // Cleared before the practice start, which is given the typed seed or null and this
            // segment's stored rules.
            _soloAgainst = null;
            StartPractice(seed, null, Segments.Rules(id, SegmentRules.Stored), false, id);
        }

        /// <summary>
        /// OfBoard returns 0 for a board that belongs to no segment.
        /// </summary>
        public bool IsSegmentBoard => Segments.OfBoard(_board) != 0;
        public byte BoardSegment => Segments.OfBoard(_board);
        public void ShowSegmentBoard(byte id)
        {
            // Works only while connected and for a segment id that exists.
            if (ServerConnected && Segments.Find(id) != null)
            {
                ShowBoard(Segments.Board(id));
            }
        }

        /// <summary>
        /// Spectating needs the server to support it, a connection, and no match of your own.
        /// </summary>
        public bool CanSpectate => _spectateKnown && _link == LinkState.Connected
            && _phase != ClientPhase.InMatch && !_matchActive;

        public bool IsWatching => _watching != null || _watchedLobby != null;

        /// <summary>The lobby being watched: whose it is, who is in it, and whether a spot is free.</summary>
        public WatchedLobby WatchedLobbyState => _watchedLobby;

        /// <summary>
        /// JOIN is offered only while watching a lobby that has a free spot, not while one of its
        /// matches is being watched, and not during your own match.
        /// </summary>
        public bool CanJoinWatched => _watchedLobby != null && _watchedLobby.CanJoin && _watching == null
            && _phase != ClientPhase.InMatch;

        public string WatchingText
        {
            get
            {
                var lobby = _watchedLobby;
                if (lobby != null)
                {
                    // For example, a 1v1 lobby with 2 of 2 players, not racing, reads "Watching
                    // <host>'s 1v1 lobby: 2/2 players, full.". The spectator count is added only
                    // when there is more than one spectator.
                    return "Watching " + lobby.Host + "'s " + (lobby.Mode == MatchMode.Party ? "party" : "1v1")
                        + " lobby: " + lobby.Members.Count + "/" + lobby.MaxPlayers + " players"
                        + (lobby.Racing ? ", in a match" + (_watching == null ? " (you watch from the next start)" : "")
                        : lobby.CanJoin ? ", a spot is free" : ", full")
                        + (lobby.Spectators > 1 ? ", " + lobby.Spectators + " watching" : "") + ".";
                }

                // Without a watched lobby, a watched match is named by the name saved when it was
                // requested, or "a match".
                return _watching != null
                    ? "Watching " + (_watchingName.Length > 0 ? _watchingName : "a match") + "."
                    : "";
            }
        }

        /// <summary>
        /// Watch someone's run, by player. The server answers with the match, which is passed on to the
        /// game's mod.
        /// </summary>
        public void SpectatePlayer(OnlineRowModel row)
        {
            if (row == null || !row.Watchable || !CanSpectate)
            {
                return;
            }

            // The name is kept so the log can use it when SpectateStart arrives.
            _watchingName = row.Name;
            Log("Asking to watch " + row.Name + "...");
            _server.Send(new SpectateRequest { Tag = row.Tag });
        }

        /// <summary>Watch a lobby by its id.</summary>
        public void SpectateLobby(uint lobbyId, string host)
        {
            if (!CanSpectate)
            {
                return;
            }

            _watchingName = host + "'s lobby";
            Log("Asking to watch " + _watchingName + "...");
            _server.Send(new SpectateRequest { LobbyId = lobbyId });
        }

        public void StopSpectating()
        {
            if (!IsWatching)
            {
                return;
            }

            // The server is told to stop when there is one. The mod gets an end for the watched
            // match, so it leaves that world.
            _server?.Send(new SpectateStop());
            if (_watching != null)
            {
                ToMod(new SpectateEnd { MatchId = _watching.MatchId, Reason = "You stopped spectating." });
            }

            // All watch state is cleared, including any lobby watch still waiting to be sent.
            _watching = null;
            _watchedLobby = null;
            _pendingWatch = 0;
            Log("You stopped spectating.");
            Raise(nameof(IsWatching));

            if (SteamMode)
            {
                LeaveWatchedSteamLobby();
            }
        }

        /// <summary>JOIN the lobby being watched, while a spot is free.</summary>
        public void JoinWatched()
        {
            if (!CanJoinWatched)
            {
                return;
            }

            // Steam mode joins through its Steam lobby; otherwise the listed-lobby join is used.
            uint id = _watchedLobby.LobbyId;
            if (SteamMode)
            {
                JoinWatchedSteamLobby(id);
            }
            else
            {
                JoinListedLobby(id);
            }
        }

        private void OnWatchedLobby(WatchedLobby w)
        {
            if (w.Closed)
            {
                // A close notice matters only for the lobby being watched; notices for other
                // lobbies are ignored.
                if (_watchedLobby != null && _watchedLobby.LobbyId == w.LobbyId)
                {
                    _watchedLobby = null;
                    Log(string.IsNullOrEmpty(w.Reason) ? "The lobby you watched closed." : w.Reason);
                    Raise(nameof(IsWatching));
                    if (SteamMode)
                    {
                        LeaveWatchedSteamLobby();
                    }
                }

                return;
            }

            // The first update logs how watching works, and later updates just replace the state.
            bool first = _watchedLobby == null;
            _watchedLobby = w;
            if (first)
            {
                Log("Watching " + w.Host + "'s lobby. Its matches show in your game from their start"
                    + (w.CanJoin ? "; JOIN takes the free spot." : "; JOIN works when a spot is free between matches."));
            }

            Raise(nameof(IsWatching));
        }

        private void OnJoinedWatchedLobby(LobbyState state)
        {
            // Once you have joined the watched lobby you are in it as a member, so watching it
            // ends.
            if (_watchedLobby == null || state.LobbyId != _watchedLobby.LobbyId)
            {
                return;
            }

            _watchedLobby = null;
            Raise(nameof(IsWatching));
        }

        /// <summary>Sends the watch request that was waiting, if any.</summary>
        private void SendPendingWatch()
        {
            // 0 means nothing is waiting. It is reset after sending, so each waiting request goes
            // out once.
            if (_pendingWatch == 0 || _server == null)
            {
                return;
            }

            _server.Send(new SpectateRequest { LobbyId = _pendingWatch });
            _pendingWatch = 0;
        }

        private void OnSpectateStart(SpectateStart start)
        {
            // Starts of your own go straight to the mod. Other starts are refused during your own
            // match, and only the first start of a watch is logged.
            if (!start.Own)
            {
                if (_phase == ClientPhase.InMatch || _matchActive)
                {
                    return;
                }

                bool first = _watching == null;
                _watching = start;
                if (first)
                {
                    Log("Spectating " + (_watchingName.Length > 0 ? _watchingName : "a match") + ". The game loads its world.");
                }

                Raise(nameof(IsWatching));
            }

            ToMod(start);
        }

        private void OnSpectateEnd(SpectateEnd end)
        {
            // An end matches the watched match by id, and Guid.Empty ends whatever is being
            // watched. Other ends leave the watch as it is but are still logged and passed to the
            // mod.
            bool old = _watching != null && (end.MatchId == _watching.MatchId || end.MatchId == System.Guid.Empty);
            if (_watching != null && old)
            {
                _watching = null;
                Raise(nameof(IsWatching));
            }

            if (!string.IsNullOrEmpty(end.Reason))
            {
                Log(end.Reason);
            }

            ToMod(end);
        }

        /// <summary>While watching: passes the watched match's roster, and opponent progress while you
        /// are not in a match of your own, on to the game's mod.</summary>
        private bool RouteWatched(Message message)
        {
            // Returns true when the message was handled here, so the caller should not handle it
            // again, and false to let normal handling run.
            if (_watching == null)
            {
                return false;
            }

            if (message is MatchRoster roster)
            {
                // A roster for any other match is left to normal handling.
                if (roster.MatchId != _watching.MatchId)
                {
                    return false;
                }

                ToMod(roster);
                return true;
            }

            if (message is OpponentSplit || message is OpponentAttempt || message is OpponentFinished)
            {
                // Opponent progress is passed on as part of the watched match only when you have
                // no active match of your own. Otherwise it falls through to normal handling.
                if (_match == null || !_matchActive)
                {
                    ToMod(message);
                    return true;
                }
            }

            return false;
        }
    }
}
