/*
 * Draws the mod's menu as an immediate-mode Imui window, rebuilt every frame from the state of a
 * MainViewModel, and turns clicks into that view model's commands and setters. Navigation is held
 * in _page and the _history stack: Go pushes the page being left, BACK pops it through Show, and
 * Home empties the stack. Each frame DrawPages first sends a page that the current mode cannot use
 * back to the first page, then draws a header for the server, Steam or offline mode. Spectating, a
 * match or a lobby room then replaces the page that would be drawn. Buttons tied to commands go
 * through Command, which greys them while the command cannot run.
 */
using System;
using UnityEngine;
using WKRace.Client;
using WKRace.Protocol;
using WKLib.API.UI;
using Imui;
using Imui.Controls;
using Imui.Core;
using Imui.Rendering;

namespace WKRace.Mod
{
    /// <summary>
    /// The menu: a window drawn each frame while it is open, over the top of everything; while it is closed,
    /// nothing is drawn.
    /// </summary>
    internal sealed class WksrWindow : WKLibWindow
    {
        /// <summary>
        /// Size handed to ImWindow.BeginWindow each frame; the page layouts size their cards from
        /// the layout width inside it, not from these numbers.
        /// </summary>
        private const float Width = 760;
        private const float Height = 700;
        /// <summary>
        /// The standard space between cards, buttons and sections, also used in the card width
        /// sums: two cards of (width - Gap - 8) / 2 plus one Gap fill the row with 8 to spare.
        /// </summary>
        private const float Gap = 12;
        /// <summary>
        /// Width of each leaderboard tab button, shared by Tab and the SEGMENTS tab so all four
        /// tabs line up.
        /// </summary>
        private const float TabWidth = 166;

        /// <summary>
        /// Main is the page that falls to the default branch of the page switch, and is also where
        /// BACK lands when the history is empty.
        /// </summary>
        internal enum Page { Main, Ranked, Lobby, Unranked, Boards, Options, Replays, Segments, Browse, Players, Profile }

        /// <summary>
        /// Headings, notes that need attention and selected text use Gold; secondary text uses Dim;
        /// errors and the match state use Red.
        /// </summary>
        private static readonly Color32 Gold = new Color32(0xea, 0xa1, 0x42, 0xff);
        private static readonly Color32 Dim = new Color32(0xa0, 0xa0, 0xa0, 0xff);
        private static readonly Color32 Red = new Color32(0xd9, 0x57, 0x3b, 0xff);

        /// <summary>
        /// The page the switch in DrawPages draws; changed only through Show, so every change also
        /// fetches that page's data and clears the hotkey error.
        /// </summary>
        private Page _page = Page.Main;
        /// <summary>
        /// Pages left by Go, newest on top. Example: Main, then LOBBY, then BROWSE LOBBIES leaves
        /// [Lobby, Main]; BACK shows Lobby, a second BACK shows Main. BACK uses Show, not Go, so
        /// the popped page is not pushed again.
        /// </summary>
        private readonly System.Collections.Generic.Stack<Page> _history = new System.Collections.Generic.Stack<Page>();
        /// <summary>
        /// Whether the chat was open on the previous frame; Draw compares it with ChatBox.AnyOpen
        /// to act once on the frame the chat opens.
        /// </summary>
        private bool _chatOpen;
        /// <summary>
        /// The text box contents live here between frames because the immediate-mode text edit only
        /// changes the string it is given by ref; each is copied into the view model when edited.
        /// </summary>
        private string _joinCode = "";
        private string _seed = "";
        private string _segmentSeed = "";
        // The segment shown on the segment boards: remembered for the rest of the run, so a player browsing them is
        // not snapped back to the first segment every time the boards are opened.
        private static byte _boardSegment = 1;
        // Shown on the first page offline and over Steam. It is advice, not a block.
        private const string OtherModsNote =
            "Cosmetic mods SHOULD work with this mod just make sure they're updated. This mod might have issues " +
            "with other mods that tamper with item generating, new items, physics, custom levels and world generating etc.";

        /// <summary>
        /// Back to the first page, and forgets where the player came from.
        /// </summary>
        public void Home()
        {
            // Emptied first so the BACK buttons of pages reached afterwards lead back toward this
            // first page rather than to pages from before.
            _history.Clear();
            Show(Page.Main);
        }

        /// <summary>Goes to a page, remembering where the player came from for BACK. Going to the page already
        /// shown does nothing.</summary>
        private void Go(Page page)
        {
            // Without this check a click on the current page's own button would push it, and the
            // next BACK would appear to do nothing.
            if (page == _page)
            {
                return;
            }
            _history.Push(_page);
            Show(page);
        }

        /// <summary>
        /// Sets the page without touching the history; Go and BACK both come through here. Every
        /// branch that fetches is skipped while the view model is missing.
        /// </summary>
        public void Show(Page page)
        {
            _page = page;
            // The lists a page shows are fetched when it is shown.
            var vm = EmbeddedClient.Vm;
            if (page == Page.Boards && vm != null)
            {
                // The leaderboard command runs each time the page is shown; the replay and browse
                // commands run only when their CanExecute allows.
                vm.LeaderboardsCommand.Execute(null);
            }
            if (page == Page.Replays && vm != null && vm.ReplaysCardCommand.CanExecute(null))
            {
                vm.ReplaysCardCommand.Execute(null);
            }
            if (page == Page.Browse && vm != null && vm.RefreshBrowseCommand.CanExecute(null))
            {
                vm.RefreshBrowseCommand.Execute(null);
            }
            if (page == Page.Players && vm != null)
            {
                vm.RefreshPlayers();
            }
            // Cleared on every page change, so an error from setting a hotkey is not shown again
            // on a later visit to OPTIONS.
            _keyProblem = null;
        }

        /// <summary>
        /// Nothing is done here; the clicks and typing in this window are taken by the controls
        /// drawn in Draw.
        /// </summary>
        public override void HandleInput(ImGui gui)
        {
        }

        /// <summary>
        /// A text box, read-only while the chat is open.
        /// </summary>
        private static bool TextBox(ImGui gui, ref string text, ImSize size, int limit)
        {
            // While any chat box is open the edit is read-only, so keys typed into the chat do not
            // also land in this box.
            gui.BeginReadOnly(ChatBox.AnyOpen);
            // The limit is the most characters the box takes: 24 for the board search, 40 for a
            // join code, 11 for a seed. Callers copy the string into the view model only when this
            // returns true.
            var done = ImTextEdit.TextEdit(gui, ref text, size, false, limit);
            gui.EndReadOnly();
            return done;
        }

        public override void Draw(ImGui gui, bool isRootPanelOpen)
        {
            // While the chat is open it has the keyboard: a control this window left active when the chat opened is
            // released. Otherwise MenuUi.Typing tells the game whether a box here is being typed in.
            MenuUi.Typing = false;
            if (!isOpen)
            {
                return;
            }
            if (ChatBox.AnyOpen)
            {
                // Only on the first frame with the chat open: the control this window had active
                // is released once, so the chat gets the keyboard. Later frames leave it alone,
                // since every text box here is read-only while the chat is open.
                if (!_chatOpen && gui.GetActiveControl() != 0)
                {
                    gui.ResetActiveControl();
                }
            }
            else
            {
                // Any active control counts as typing here, not only a text box.
                MenuUi.Typing = gui.GetActiveControl() != 0;
            }
            // Recorded every frame the window is open, so the next frame can tell whether the chat
            // has just opened.
            _chatOpen = ChatBox.AnyOpen;
            // isOpen is passed by ref, so the window's own close control can set it false; the
            // next frame then returns early and draws nothing.
            if (!ImWindow.BeginWindow(gui, "WKSR", ref isOpen, new ImSize(Width, Height), ImWindowFlag.NoScrollbar))
            {
                return;
            }
            // An exception while drawing the pages is logged instead of thrown, and EndWindow
            // below still runs, so the window's begin and end stay paired for Imui.
            try
            {
                var vm = EmbeddedClient.Vm;
                if (vm == null)
                {
                    // Until the client's view model exists only this line is drawn: the start-up
                    // problem if there is one, otherwise a waiting message.
                    ImText.Text(gui, (EmbeddedClient.StartProblem ?? "WKSR is starting...").AsSpan(), true);
                }
                else
                {
                    DrawPages(gui, vm);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("WKSR menu: " + ex);
            }
            ImWindow.EndWindow(gui);
        }

        /// <summary>
        /// The header, the page shown, the buttons to go back or to connect, and the last event.
        /// </summary>
        private void DrawPages(ImGui gui, MainViewModel vm)
        {
            // Three modes come from two flags: Steam lobbies, offline (neither online nor Steam),
            // and connected to the match server otherwise.
            bool steam = vm.SteamMode;
            // Offline, only the pages that work without the server stay open.
            bool offline = !vm.WantsOnline && !steam;
            // These redirect checks run before anything is drawn, so a page that the current mode
            // no longer supports is never drawn, even for one frame. Home also empties the
            // history, so BACK cannot lead back to it.
            if (steam && (_page == Page.Ranked || _page == Page.Boards))
            {
                Home();
            }
            // Without the list of players, its pages go back to the first page.
            if (!vm.HasPlayerList && (_page == Page.Players || _page == Page.Profile))
            {
                Home();
            }
            // Offline, only Main, Unranked, Replays and Segments remain. Example: choosing
            // DISCONNECT while the lobby page is shown makes the next frame show the first page
            // with an empty history.
            if (offline && _page != Page.Main && _page != Page.Unranked && _page != Page.Replays && _page != Page.Segments)
            {
                Home();
            }

            // While spectating, in a match or in a lobby room, that takes the place of the menu pages.
            if (steam)
            {
                SteamHeader(gui, vm);
            }
            else
            {
                Header(gui, vm, offline);
            }
            // Spectating wins over a match, and a match wins over the lobby room; in those three
            // views the page switch, BACK and the connect buttons are not drawn, but the last
            // event below still is.
            if (vm.IsWatching)
            {
                Watching(gui, vm);
            }
            else if (vm.HasMatch)
            {
                Match(gui, vm);
            }
            else if (vm.ShowLobbyRoom)
            {
                LobbyRoom(gui, vm);
            }
            else
            {
                switch (_page)
                {
                    case Page.Ranked: Ranked(gui, vm); break;
                    case Page.Lobby: Lobby(gui, vm); break;
                    case Page.Unranked: Unranked(gui, vm); break;
                    case Page.Boards: Boards(gui, vm); break;
                    case Page.Options: Options(gui, vm); break;
                    case Page.Replays: Replays(gui, vm); break;
                    case Page.Segments: SegmentRuns(gui, vm, offline); break;
                    case Page.Browse: Browse(gui, vm); break;
                    case Page.Players: Players(gui, vm); break;
                    case Page.Profile: PlayerProfile(gui, vm); break;
                    default:
                        // The first page has three forms, one per mode, all under Page.Main.
                        if (steam) { SteamMain(gui); }
                        else if (offline) { OfflineMain(gui); }
                        else { Main(gui, vm); }
                        break;
                }

                ImLayoutUtility.AddSpacing(gui, 16);
                ImLayoutUtility.BeginHorizontal(gui);
                // The row below holds BACK on every other page, and the mode buttons on the first
                // page only.
                var home = _page == Page.Main;
                // Every page after the first has a way back: picking a mode by mistake should cost one click.
                if (!home && ImButton.Button(gui, "BACK".AsSpan(), new ImSize(160, 40)))
                {
                    // An empty history, as after Home, still returns to the first page.
                    Show(_history.Count > 0 ? _history.Pop() : Page.Main);
                }
                if (home)
                {
                    // On the first page: the ways to connect, or to leave the connection.
                    if (offline)
                    {
                        if (ImButton.Button(gui, "CONNECT".AsSpan(), new ImSize(200, 40)))
                        {
                            vm.GoOnline();
                        }
                        ImLayoutUtility.AddSpacing(gui, Gap);
                        if (ImButton.Button(gui, "STEAM LOBBIES".AsSpan(), new ImSize(240, 40)))
                        {
                            vm.GoSteam();
                        }
                    }
                    else if (steam)
                    {
                        if (ImButton.Button(gui, "LEAVE STEAM LOBBIES".AsSpan(), new ImSize(280, 40)))
                        {
                            vm.LeaveSteam();
                        }
                    }
                    else if (ImButton.Button(gui, "DISCONNECT".AsSpan(), new ImSize(200, 40)))
                    {
                        vm.GoOffline();
                    }
                }
                ImLayoutUtility.EndHorizontal(gui);
            }

            ImLayoutUtility.AddSpacing(gui, 10);
            ImSeparator.Separator(gui);
            // Drawn under every view, including the match, the lobby room and spectating.
            if (!string.IsNullOrEmpty(vm.LastEvent))
            {
                ImText.Text(gui, vm.LastEvent.AsSpan(), Dim, true);
            }
        }

        /// <summary>
        /// Offline, the rating and status lines are left out and only the OFFLINE label and any
        /// start-up problem are shown.
        /// </summary>
        private static void Header(ImGui gui, MainViewModel vm, bool offline)
        {
            if (offline)
            {
                ImText.Text(gui, "OFFLINE".AsSpan(), Dim);
                if (EmbeddedClient.StartProblem != null)
                {
                    ImText.Text(gui, EmbeddedClient.StartProblem.AsSpan(), Red, true);
                }
                ImSeparator.Separator(gui);
                return;
            }

            // One line joining the name, rating and record; the status line below is coloured from
            // the view model's status brush.
            ImText.Text(gui, (vm.PlayerName + "     RATING " + vm.RatingText + "   " + vm.RecordText).AsSpan());
            ImText.Text(gui, vm.Status.AsSpan(), ToColor(vm.StatusBrush));
            var queued = vm.QueuedText;
            // The queue line is shown only when the text is not empty.
            if (queued.Length > 0)
            {
                ImText.Text(gui, queued.AsSpan(), Dim);
            }
            if (vm.HasUpdate)
            {
                // The update notice adds its own instruction to the view model's update text and
                // wraps onto several lines.
                ImText.Text(gui, (vm.UpdateText + ". Update the mod in your mod manager.").AsSpan(), Gold, true);
            }
            if (EmbeddedClient.StartProblem != null)
            {
                ImText.Text(gui, EmbeddedClient.StartProblem.AsSpan(), Red, true);
            }
            ImSeparator.Separator(gui);
        }

        // The first page offline: UNRANKED and SEGMENTS, which work without a server, and the two ways to play
        // with others.
        private void OfflineMain(ImGui gui)
        {
            Title(gui, "WHITE KNUCKLE SPEEDRUN", "UNRANKED is solo, with your own rules. SEGMENTS is a solo run of one part of the climb. Both work offline.");

            ImLayoutUtility.BeginHorizontal(gui);
            // The row is two cards and one Gap. With a layout width of 700, each card is (700 - 12
            // - 8) / 2 = 340 wide, and the row takes 692.
            float cardWidth = (ImLayoutUtility.GetLayoutWidth(gui) - Gap - 8) / 2;
            if (ImButton.Button(gui, "UNRANKED".AsSpan(), new ImSize(cardWidth, 90)))
            {
                Go(Page.Unranked);
            }
            ImLayoutUtility.AddSpacing(gui, Gap);
            if (ImButton.Button(gui, "SEGMENTS".AsSpan(), new ImSize(cardWidth, 90)))
            {
                Go(Page.Segments);
            }
            ImLayoutUtility.EndHorizontal(gui);

            ImLayoutUtility.AddSpacing(gui, Gap);
            ImText.Text(gui, "PLAY WITH OTHERS: TWO WAYS".AsSpan(), Gold);
            ImText.Text(
                gui,
                ("CONNECT: the official WKSR server. Ranked 1v1 and ranked solo with ratings, the leaderboards, lobbies " +
                 "(1v1 and party), the lobby browser and the Global chat.").AsSpan(),
                true);

            ImLayoutUtility.AddSpacing(gui, 6);
            ImText.Text(
                gui,
                ("STEAM LOBBIES: through Steam, without the WKSR server. A player opens a lobby and their game hosts it; " +
                 "others join from the lobby browser, with the code or a Steam invite. Lobbies (1v1 and party) and " +
                 "unranked runs only: no ratings, no leaderboards, no ranked play and no Global chat. If the host leaves, a match " +
                 "in progress ends without a result.").AsSpan(),
                true);

            ImLayoutUtility.AddSpacing(gui, Gap);
            // The same note as the Steam first page, drawn in gold and wrapped.
            ImText.Text(gui, OtherModsNote.AsSpan(), Gold, true);
        }

        /// <summary>The first page of the menu, while the match server connection is open.</summary>
        private void Main(ImGui gui, MainViewModel vm)
        {
            Title(gui, "WHITE KNUCKLE SPEEDRUN", "RANKED counts for your rating and the leaderboards. LOBBY is for playing with friends. UNRANKED is solo, with your own rules. SEGMENTS is a solo run of one part of the climb, with a leaderboard per segment.");

            // Computed once and used for both rows of cards and for the two-button row when there
            // is no player list.
            float cardWidth = (ImLayoutUtility.GetLayoutWidth(gui) - Gap - 8) / 2;
            ImLayoutUtility.BeginHorizontal(gui);
            if (ImButton.Button(gui, "RANKED".AsSpan(), new ImSize(cardWidth, 96)))
            {
                Go(Page.Ranked);
            }
            ImLayoutUtility.AddSpacing(gui, Gap);
            if (ImButton.Button(gui, "LOBBY".AsSpan(), new ImSize(cardWidth, 96)))
            {
                Go(Page.Lobby);
            }
            ImLayoutUtility.EndHorizontal(gui);

            ImLayoutUtility.AddSpacing(gui, Gap);
            ImLayoutUtility.BeginHorizontal(gui);
            if (ImButton.Button(gui, "UNRANKED".AsSpan(), new ImSize(cardWidth, 96)))
            {
                Go(Page.Unranked);
            }
            ImLayoutUtility.AddSpacing(gui, Gap);
            if (ImButton.Button(gui, "SEGMENTS".AsSpan(), new ImSize(cardWidth, 96)))
            {
                Go(Page.Segments);
            }
            ImLayoutUtility.EndHorizontal(gui);

            // LEADERBOARDS and OPTIONS fill the same widths as the cards above them instead of sitting in a
            // small pair, with PLAYERS between them while the server has sent the list of players online.
            ImLayoutUtility.AddSpacing(gui, Gap);
            ImLayoutUtility.BeginHorizontal(gui);
            if (vm.HasPlayerList)
            {
                // Three buttons and two Gap spacings. With a width of 700, each is (700 - 24 - 12)
                // / 3, about 221.3; the row then takes 664 + 24 = 688, leaving one Gap spare.
                float third = (ImLayoutUtility.GetLayoutWidth(gui) - 24 - Gap) / 3;
                if (ImButton.Button(gui, "LEADERBOARDS".AsSpan(), new ImSize(third, 56)))
                {
                    Go(Page.Boards);
                }
                ImLayoutUtility.AddSpacing(gui, Gap);
                if (ImButton.Button(gui, "PLAYERS".AsSpan(), new ImSize(third, 56)))
                {
                    Go(Page.Players);
                }
                ImLayoutUtility.AddSpacing(gui, Gap);
                if (ImButton.Button(gui, "OPTIONS".AsSpan(), new ImSize(third, 56)))
                {
                    Go(Page.Options);
                }
            }
            else
            {
                if (ImButton.Button(gui, "LEADERBOARDS".AsSpan(), new ImSize(cardWidth, 56)))
                {
                    Go(Page.Boards);
                }
                ImLayoutUtility.AddSpacing(gui, Gap);
                if (ImButton.Button(gui, "OPTIONS".AsSpan(), new ImSize(cardWidth, 56)))
                {
                    Go(Page.Options);
                }
            }
            ImLayoutUtility.EndHorizontal(gui);
        }

        /// <summary>Everyone online: one entry per player, paged. Selecting an entry shows its profile, mute, spectate
        /// and join buttons. The list is fetched when this page is opened and kept fresh while it stays open.</summary>
        private void Players(ImGui gui, MainViewModel vm)
        {
            // Called on every frame this page is drawn, not only when it opens; the fetch itself
            // is in the view model.
            vm.KeepPlayersFresh();
            Title(gui, "PLAYERS ONLINE", "Click a player for their profile, to mute or unmute them, or to join their lobby when it is public.");

            float width = ImLayoutUtility.GetLayoutWidth(gui);
            // Rows are one text line high, so the name buttons and activity texts line up with the
            // text beside them.
            float rowHeight = ImLayoutUtility.GetRowHeight(gui);
            var selected = vm.SelectedPlayer;
            // The list is shorter while a player is selected, 230 instead of 300, so the detail
            // row and its buttons stay inside the window.
            ImList.BeginList(gui, new ImSize(width, selected != null ? 230 : 300));
            foreach (var row in vm.PlayerRows)
            {
                ImLayoutUtility.BeginHorizontal(gui);
                // Rows are matched to the selection by Tag, not by name. Example: the selected row
                // of a muted player named Ann reads "> Ann (muted)".
                var label = (selected != null && selected.Tag == row.Tag ? "> " : "") + row.Name +
                            (row.You ? " (you)" : "") + (vm.IsMuted(row.Name) ? " (muted)" : "");
                if (ImButton.Button(gui, label.AsSpan(), new ImSize(width * 0.45f, rowHeight)))
                {
                    vm.SelectPlayer(row);
                }
                ImLayoutUtility.AddSpacing(gui, 8);
                // The activity is coloured from the row's brush; a missing activity draws an empty
                // cell, so the row keeps its width.
                ImText.Text(gui, (row.Activity ?? "").AsSpan(), ToColor(row.Brush), ImLayoutUtility.AddLayoutRect(gui, width * 0.45f, rowHeight));
                ImLayoutUtility.EndHorizontal(gui);
            }
            ImList.EndList(gui);

            ImLayoutUtility.BeginHorizontal(gui);
            ImText.Text(gui, (vm.PlayersStatus ?? "").AsSpan(), Dim, ImLayoutUtility.AddLayoutRect(gui, width * 0.5f, rowHeight));
            // UP and DOWN are greyed when there is no page before or after; the view model's page
            // step is called directly, not through Command.
            gui.BeginReadOnly(!vm.PlayersHasPrevious);
            if (ImButton.Button(gui, "UP".AsSpan(), new ImSize(80, 32))) { vm.PlayersPage(-1); }
            gui.EndReadOnly();
            ImLayoutUtility.AddSpacing(gui, 8);
            gui.BeginReadOnly(!vm.PlayersHasNext);
            if (ImButton.Button(gui, "DOWN".AsSpan(), new ImSize(80, 32))) { vm.PlayersPage(1); }
            gui.EndReadOnly();
            ImLayoutUtility.AddSpacing(gui, 8);
            if (ImButton.Button(gui, "REFRESH".AsSpan(), new ImSize(120, 32))) { vm.RefreshPlayers(); }
            ImLayoutUtility.EndHorizontal(gui);

            // Read again after the list, because a click in the list on this frame may have
            // changed the selection; the panel below then shows the new choice at once.
            selected = vm.SelectedPlayer;
            if (selected == null)
            {
                return;
            }
            ImLayoutUtility.AddSpacing(gui, 6);
            ImSeparator.Separator(gui);
            ImText.Text(gui, (selected.Name + "   " + selected.Activity).AsSpan(), Gold);
            ImLayoutUtility.BeginHorizontal(gui);
            if (ImButton.Button(gui, "PROFILE".AsSpan(), new ImSize(150, 40)))
            {
                // The profile is requested before the page changes; the profile page draws
                // whatever the view model holds for it and its status text.
                vm.RequestProfile(selected);
                Go(Page.Profile);
            }
            // MUTE is not offered on your own row; the label shows the action a click will take.
            if (!selected.You)
            {
                ImLayoutUtility.AddSpacing(gui, 8);
                if (ImButton.Button(gui, (vm.IsMuted(selected.Name) ? "UNMUTE" : "MUTE").AsSpan(), new ImSize(150, 40)))
                {
                    vm.ToggleMute(selected.Name);
                }
            }
            // SPECTATE needs all three: another player, one who can be watched, and the view model
            // allowing spectating now.
            if (!selected.You && selected.Watchable && vm.CanSpectate)
            {
                ImLayoutUtility.AddSpacing(gui, 8);
                if (ImButton.Button(gui, "SPECTATE".AsSpan(), new ImSize(170, 40)))
                {
                    vm.SpectatePlayer(selected);
                }
            }
            if (vm.CanJoinFromList(selected))
            {
                ImLayoutUtility.AddSpacing(gui, 8);
                if (ImButton.Button(gui, "JOIN GAME".AsSpan(), new ImSize(170, 40)))
                {
                    vm.JoinFromList(selected);
                }
            }
            ImLayoutUtility.EndHorizontal(gui);
        }

        /// <summary>The page while spectating: who is watched, the watched lobby's players with a JOIN, and the
        /// controls in the game.</summary>
        private static void Watching(ImGui gui, MainViewModel vm)
        {
            // The view model's watching text is the note under the title.
            Title(gui, "SPECTATING", vm.WatchingText);
            var present = vm.WatchedLobbyState;
            // With no watched lobby state, only the controls and the accuracy note are shown.
            if (present != null)
            {
                // Member names are joined with commas on one wrapped line.
                ImText.Text(gui, ("PLAYERS: " + string.Join(", ", present.Members)).AsSpan(), Dim, true);
                ImLayoutUtility.AddSpacing(gui, 6);
                // JOIN stays drawn but greyed while the watched lobby cannot be joined.
                gui.BeginReadOnly(!vm.CanJoinWatched);
                if (ImButton.Button(gui, "JOIN".AsSpan(), new ImSize(200, 40))) { vm.JoinWatched(); }
                gui.EndReadOnly();
                ImLayoutUtility.AddSpacing(gui, 8);
            }
            // The key name comes from the config each frame, so the text follows a rebinding made
            // on the options page.
            ImText.Text(gui, ("In the game: left click follows the next player, right click the one before. " +
                RaceConfig.SpectateViewKey.Value + " switches between first and third person; in third person the mouse " +
                "looks around the player and the wheel zooms.").AsSpan(), true);
            ImLayoutUtility.AddSpacing(gui, 6);
            ImText.Text(gui, ("Not 100% accurate: what you see is built from the positions the players send, in your own " +
                "copy of their world. Doors, the goo and other events of their world can differ.").AsSpan(), Dim, true);
            ImLayoutUtility.AddSpacing(gui, Gap);
            if (ImButton.Button(gui, "STOP SPECTATING".AsSpan(), new ImSize(260, 44))) { vm.StopSpectating(); }
        }

        /// <summary>A player's profile: their stats.</summary>
        private static void PlayerProfile(ImGui gui, MainViewModel vm)
        {
            var profile = vm.ShownProfile;
            // The player's name is the title only when the profile was found; otherwise the title
            // is PROFILE and the status note explains.
            Title(gui, profile != null && profile.Found ? profile.Name.ToUpperInvariant() : "PROFILE", vm.ProfileStatus);
            float rowHeight = ImLayoutUtility.GetRowHeight(gui);
            foreach (var line in vm.ProfileLines())
            {
                ImLayoutUtility.BeginHorizontal(gui);
                // A two-column table: keys in a 240-wide dim column, values in the layout width
                // minus 260, leaving 20 between them. A missing value draws as empty.
                ImText.Text(gui, line.Key.AsSpan(), Dim, ImLayoutUtility.AddLayoutRect(gui, 240, rowHeight));
                ImText.Text(gui, (line.Value ?? "").AsSpan(), ImLayoutUtility.AddLayoutRect(gui, ImLayoutUtility.GetLayoutWidth(gui) - 260, rowHeight));
                ImLayoutUtility.EndHorizontal(gui);
            }
            ImLayoutUtility.AddSpacing(gui, 8);
            ImText.Text(gui, "Runs finished are whole climbs played to the end (a 1v1 won without finishing does not count). Unranked runs are the ones played while connected.".AsSpan(), Dim, true);
        }

        /// <summary>The leaderboards, one board at a time: rating, 1v1 times, solo times and one board per segment,
        /// with a name search, FIND ME and paging. The tab of the board on screen is in brackets.</summary>
        private static void Boards(ImGui gui, MainViewModel vm)
        {
            ImLayoutUtility.BeginHorizontal(gui);
            // The three plain tabs run their board commands through Command, so a tab greys out
            // whenever its command cannot run.
            Tab(gui, "RATING", vm.IsRatingBoard, vm.BoardRatingCommand);
            ImLayoutUtility.AddSpacing(gui, Gap);
            Tab(gui, "1V1 TIMES", vm.IsDuelTimeBoard, vm.BoardDuelCommand);
            ImLayoutUtility.AddSpacing(gui, Gap);
            Tab(gui, "SOLO TIMES", vm.IsSoloTimeBoard, vm.BoardSoloCommand);
            ImLayoutUtility.AddSpacing(gui, Gap);
            // One board per segment, reachable only while connected to the server.
            gui.BeginReadOnly(!vm.ServerConnected);
            // The button call is on the left of the &&, so the tab is always drawn; a click on it
            // while the segment board is already shown does nothing.
            if (ImButton.Button(gui, (vm.IsSegmentBoard ? "[ SEGMENTS ]" : "SEGMENTS").AsSpan(), new ImSize(TabWidth, 36))
                && !vm.IsSegmentBoard)
            {
                // Opens on the segment remembered in _boardSegment, not on the first one.
                vm.ShowSegmentBoard(_boardSegment);
            }
            gui.EndReadOnly();
            ImLayoutUtility.EndHorizontal(gui);
            if (vm.IsSegmentBoard)
            {
                // Copied from the view model every frame the segment board shows, so the
                // remembered segment follows changes made by the buttons below or by the view
                // model.
                _boardSegment = vm.BoardSegment;
                ImLayoutUtility.BeginHorizontal(gui);
                ImText.Text(gui, "SEGMENT ".AsSpan(), Dim);
                foreach (var segment in Segments.All)
                {
                    // Selection is by segment Id; the chosen one is drawn in brackets and a click
                    // on it is ignored, with the button call first so it is still drawn.
                    bool selected = segment.Id == _boardSegment;
                    if (ImButton.Button(gui, (selected ? "[ " + segment.Name + " ]" : segment.Name).AsSpan(),
                        new ImSize(150, 30)) && !selected)
                    {
                        vm.ShowSegmentBoard(segment.Id);
                    }
                    ImLayoutUtility.AddSpacing(gui, 8);
                }
                ImLayoutUtility.EndHorizontal(gui);
            }

            ImLayoutUtility.AddSpacing(gui, 6);
            ImText.Text(gui, vm.BoardTitle.AsSpan(), Gold);

            ImLayoutUtility.BeginHorizontal(gui);
            var search = vm.BoardSearch;
            // The box holds at most 24 characters; an edit is written back to the view model only
            // when the box reports a change.
            if (TextBox(gui, ref search, new ImSize(220, 32), 24))
            {
                vm.BoardSearch = search;
            }
            ImLayoutUtility.AddSpacing(gui, 8);
            Command(gui, "SEARCH", vm.BoardSearchCommand, new ImSize(110, 32));
            ImLayoutUtility.AddSpacing(gui, 8);
            Command(gui, "CLEAR", vm.BoardClearCommand, new ImSize(90, 32));
            ImLayoutUtility.AddSpacing(gui, 8);
            Command(gui, "FIND ME", vm.BoardFindMeCommand, new ImSize(110, 32));
            ImLayoutUtility.EndHorizontal(gui);

            float width = ImLayoutUtility.GetLayoutWidth(gui);
            // Read once per frame, so every row in this frame is drawn for the same kind of board.
            bool timeBoard = vm.IsTimeBoard;
            // The header row passes "#" as its rank, which makes BoardLine open and close a line
            // of its own.
            BoardLine(gui, "#", "PLAYER", vm.BoardValueHeader, vm.BoardDetailHeader, Dim, width);
            // The list is 36 shorter on the segment board to make room for the segment picker row.
            ImList.BeginList(gui, new ImSize(width, vm.IsSegmentBoard ? 214 : 250));
            foreach (var row in vm.BoardRows)
            {
                ImLayoutUtility.BeginHorizontal(gui);
                BoardLine(gui, row.Rank, row.Name, row.Value, row.Detail, ToColor(row.Brush), width);
                // PLAY shows only on time boards and on rows that can be played; its command is
                // checked again before running.
                if (timeBoard && row.CanPlay && ImButton.Button(gui, "PLAY".AsSpan(), new ImSize(70, ImLayoutUtility.GetRowHeight(gui))))
                {
                    if (row.PlayCommand.CanExecute(null)) { row.PlayCommand.Execute(null); }
                }
                ImLayoutUtility.EndHorizontal(gui);
            }
            ImList.EndList(gui);

            // Where the page is in the board and where the player stands, on one dim line.
            ImText.Text(gui, (vm.BoardRangeText + "     " + vm.BoardYouText).AsSpan(), Dim);
            if (!string.IsNullOrEmpty(vm.BoardStatus))
            {
                ImText.Text(gui, vm.BoardStatus.AsSpan(), Gold, true);
            }
            ImLayoutUtility.BeginHorizontal(gui);
            Command(gui, "TOP", vm.BoardTopCommand, new ImSize(90, 34));
            ImLayoutUtility.AddSpacing(gui, 8);
            Command(gui, "UP", vm.BoardUpCommand, new ImSize(90, 34));
            ImLayoutUtility.AddSpacing(gui, 8);
            Command(gui, "DOWN", vm.BoardDownCommand, new ImSize(90, 34));
            ImLayoutUtility.EndHorizontal(gui);
        }

        /// <summary>A board tab: in brackets while its board is shown.</summary>
        private static void Tab(ImGui gui, string label, bool selected, System.Windows.Input.ICommand command)
        {
            // The selected tab is marked only by the brackets around its label.
            Command(gui, selected ? "[ " + label + " ]" : label, command, new ImSize(TabWidth, 36));
        }

        /// <summary>A leaderboard line: rank, player, value and detail, in one colour.</summary>
        private static void BoardLine(ImGui gui, string rank, string name, string value, string detail, Color32 color, float width)
        {
            float rowHeight = ImLayoutUtility.GetRowHeight(gui);
            // The header row and a player's row share the proportions, so the columns line up.
            bool own = rank == "#";
            if (own)
            {
                ImLayoutUtility.BeginHorizontal(gui);
            }
            // Fixed columns: rank 60, name 36% of the width, value 130, detail 150. Missing texts
            // draw as empty cells so the columns stay aligned.
            ImText.Text(gui, (rank ?? "").AsSpan(), color, ImLayoutUtility.AddLayoutRect(gui, 60, rowHeight));
            ImText.Text(gui, (name ?? "").AsSpan(), color, ImLayoutUtility.AddLayoutRect(gui, width * 0.36f, rowHeight));
            ImText.Text(gui, (value ?? "").AsSpan(), color, ImLayoutUtility.AddLayoutRect(gui, 130, rowHeight));
            ImText.Text(gui, (detail ?? "").AsSpan(), color, ImLayoutUtility.AddLayoutRect(gui, 150, rowHeight));
            if (own)
            {
                ImLayoutUtility.EndHorizontal(gui);
            }
        }

        // What went wrong setting the last hotkey, shown under the hotkeys.
        private static string? _keyProblem;

        /// <summary>Options: hotkeys, ghost opacity, match data export, privacy and the chat settings.</summary>
        private static void Options(ImGui gui, MainViewModel vm)
        {
            Title(gui, "OPTIONS", "Hotkeys in the game: press a key's button, then the new key.");
            // The hotkey rows are stacked in a column 420 wide, the same width as the opacity
            // slider below.
            ImLayoutUtility.BeginVertical(gui, 420);
            Key(gui, vm, "READY", "Ready");
            Key(gui, vm, "FORFEIT", "Forfeit");
            Key(gui, vm, "SPLITS ON / OFF", "Splits");
            Key(gui, vm, "GHOSTS ON / OFF", "Ghost");
            Key(gui, vm, "OPEN / CLOSE CHAT", "Chat");
            Key(gui, vm, "AFTER A WIN: END RUN", "EndRun");
            Key(gui, vm, "AFTER A WIN: KEEP RUNNING", "KeepRunning");
            Key(gui, vm, "SPECTATING: FIRST / THIRD PERSON", "SpectateView");
            ImLayoutUtility.EndVertical(gui);
            if (_keyProblem != null)
            {
                ImText.Text(gui, _keyProblem.AsSpan(), Red, true);
            }

            ImLayoutUtility.AddSpacing(gui, 14);
            ImText.Text(gui, ("GHOST OPACITY   " + vm.GhostOpacityText).AsSpan(), Gold);
            // The slider moves from 0 to 100 in steps of 5; the value is written to the view model
            // only on frames when the slider reports a change.
            float opacity = (float)vm.GhostOpacity;
            if (ImSlider.Slider(gui, ref opacity, 0, 100, new ImSize(420, 28), 5))
            {
                vm.GhostOpacity = opacity;
            }

            ImLayoutUtility.AddSpacing(gui, 14);
            ImText.Text(gui, "MATCH DATA".AsSpan(), Gold);
            ImText.Text(gui, "Saves what this session's matches and runs sent and received as a file in your Documents folder, for a bug report on Discord.".AsSpan(), Dim, true);
            Command(gui, "EXPORT MATCH DATA", vm.ExportCommand, new ImSize(240, 36));

            // The privacy section is drawn only when the view model has a page for it.
            if (vm.HasPrivacyPage)
            {
                ImLayoutUtility.AddSpacing(gui, 14);
                ImText.Text(gui, "YOUR DATA".AsSpan(), Gold);
                ImText.Text(gui, "What the match server keeps about you, and how to get a copy or have it deleted. Opens in your browser.".AsSpan(), Dim, true);
                Command(gui, "PRIVACY NOTICE", vm.PrivacyCommand, new ImSize(240, 36));
            }
            ImLayoutUtility.AddSpacing(gui, 14);
            ImText.Text(gui, "CHAT".AsSpan(), Gold);
            // The Global chat is WKSR-server chat; Steam lobbies do not use it, so the setting is kept but hidden.
            if (!vm.SteamMode)
            {
                bool autoGlobal = vm.ChatAutoGlobal;
                if (ImCheckbox.Checkbox(gui, ref autoGlobal, "JOIN THE GLOBAL CHAT WHEN I CONNECT".AsSpan()))
                {
                    vm.ChatAutoGlobal = autoGlobal;
                }
            }
            // Shown in every mode, unlike the Global chat setting above.
            bool preview = vm.ChatPreview;
            if (ImCheckbox.Checkbox(gui, ref preview, "SHOW NEW CHAT LINES AT THE BOTTOM WHILE THE CHAT IS CLOSED".AsSpan()))
            {
                vm.ChatPreview = preview;
            }
        }

        private static void Key(ImGui gui, MainViewModel vm, string label, string action)
        {
            // The binding is stored as an int in the view model and cast to a Unity KeyCode for
            // the keybind control, then back to an int when a new key is taken.
            var key = (KeyCode)vm.KeyCodeOf(action);
            if (UIUtility.Keybind(gui, label, ref key))
            {
                // Assigned on every new key, so a null result clears an error left by an earlier
                // attempt.
                _keyProblem = vm.SetKey(action, (int)key);
            }
        }

        private static void Ranked(ImGui gui, MainViewModel vm)
        {
            Title(gui, "RANKED", "Counts for your rating and the leaderboards. All modifiers on.");

            // Shown only when Steam is available but not yet linked; the view model's Steam status
            // is added to the note.
            if (vm.SteamAvailable && !vm.SteamLinked)
            {
                ImText.Text(gui, ("Ranked needs your Steam account. It links by itself when the game runs through Steam. " + vm.SteamStatus).AsSpan(), Gold, true);
                ImLayoutUtility.AddSpacing(gui, 10);
            }

            float cardWidth = (ImLayoutUtility.GetLayoutWidth(gui) - Gap - 8) / 2;
            ImLayoutUtility.BeginHorizontal(gui);
            ImLayoutUtility.BeginVertical(gui, cardWidth);
            // The same command both starts and stops the search; only the label changes, to STOP
            // SEARCHING while FindTitle is "SEARCHING".
            Command(gui, vm.FindTitle == "SEARCHING" ? "STOP SEARCHING" : "1V1", vm.FindCardCommand, new ImSize(cardWidth, 90));
            ImText.Text(gui, "A rated match against one other player on the same mod version.".AsSpan(), true);
            ImLayoutUtility.EndVertical(gui);

            ImLayoutUtility.AddSpacing(gui, Gap);
            ImLayoutUtility.BeginVertical(gui, cardWidth);
            Command(gui, "SOLO", vm.RankedSoloCommand, new ImSize(cardWidth, 90));
            ImText.Text(gui, "A rated solo run for the leaderboard. Every restart gives a new seed.".AsSpan(), true);
            ImLayoutUtility.EndVertical(gui);
            ImLayoutUtility.EndHorizontal(gui);

            // The queue text appears under the cards only when it is not empty.
            if (!string.IsNullOrEmpty(vm.QueueText))
            {
                ImText.Text(gui, vm.QueueText.AsSpan(), Gold, true);
            }
        }

        private void Lobby(ImGui gui, MainViewModel vm)
        {
            Title(gui, "LOBBY", "Play with friends. Unranked.");

            float cardWidth = (ImLayoutUtility.GetLayoutWidth(gui) - Gap - 8) / 2;
            ImLayoutUtility.BeginHorizontal(gui);

            ImLayoutUtility.BeginVertical(gui, cardWidth);
            ImText.Text(gui, "CREATE LOBBY".AsSpan(), Gold);
            Rules(gui, vm.LobbyRules);
            // The segment controls appear only when the view model offers lobby segments.
            if (vm.HasLobbySegments)
            {
                // A lobby on one segment.
                bool segmentOn = vm.LobbySegmentOn;
                ImLayoutUtility.BeginHorizontal(gui);
                if (ImCheckbox.Checkbox(gui, ref segmentOn, "SEGMENT".AsSpan()))
                {
                    vm.LobbySegmentOn = segmentOn;
                }
                ImLayoutUtility.AddSpacing(gui, Gap);
                // The dropdown is greyed while SEGMENT is unticked; its value is an index into the
                // view model's segment names.
                gui.BeginReadOnly(!vm.LobbySegmentOn);
                int segment = vm.LobbySegmentIndex;
                if (ImDropdown.Dropdown(gui, ref segment, vm.SegmentNames, new ImSize(200, 32)))
                {
                    vm.LobbySegmentIndex = segment;
                }
                gui.EndReadOnly();
                ImLayoutUtility.EndHorizontal(gui);
                if (vm.LobbySegmentOn)
                {
                    ImText.Text(gui, vm.LobbySegmentNote.AsSpan(), Dim, true);
                }
            }
            if (vm.HasLobbyBrowser)
            {
                // Only where there is a lobby browser to list it in.
                bool isPublic = vm.LobbyPublic;
                if (ImCheckbox.Checkbox(gui, ref isPublic, "PUBLIC (IN THE LOBBY BROWSER)".AsSpan()))
                {
                    vm.LobbyPublic = isPublic;
                }
            }
            ImLayoutUtility.AddSpacing(gui, 6);
            // OPEN LOBBY runs through Command, so it greys whenever the view model's open-lobby
            // command cannot run.
            Command(gui, "OPEN LOBBY", vm.OpenLobbyCommand, new ImSize(cardWidth, 44));
            ImLayoutUtility.EndVertical(gui);

            ImLayoutUtility.AddSpacing(gui, Gap);
            ImLayoutUtility.BeginVertical(gui, cardWidth);
            ImText.Text(gui, "JOIN LOBBY".AsSpan(), Gold);
            ImText.Text(gui, "Paste the code a friend sent you (WKR-XXXX-XXXX).".AsSpan(), true);
            // The code box takes up to 40 characters and is copied to the view model on each edit;
            // the JOIN command's availability comes from the view model.
            if (TextBox(gui, ref _joinCode, new ImSize(cardWidth, 36), 40))
            {
                vm.JoinCode = _joinCode;
            }
            ImLayoutUtility.AddSpacing(gui, 6);
            Command(gui, "JOIN", vm.JoinLobbyCommand, new ImSize(cardWidth, 44));
            if (vm.HasLobbyBrowser)
            {
                // The public lobbies, on a page of their own.
                ImLayoutUtility.AddSpacing(gui, 14);
                ImText.Text(gui, "LOBBY BROWSER".AsSpan(), Gold);
                ImText.Text(gui, "The public lobbies of players on your version.".AsSpan(), true);
                if (ImButton.Button(gui, "BROWSE LOBBIES".AsSpan(), new ImSize(cardWidth, 44)))
                {
                    Go(Page.Browse);
                }
            }
            ImLayoutUtility.EndVertical(gui);

            ImLayoutUtility.EndHorizontal(gui);

            // The lobby text shows under both columns whenever it is not empty.
            if (!string.IsNullOrEmpty(vm.LobbyText))
            {
                ImText.Text(gui, vm.LobbyText.AsSpan(), Gold, true);
            }
        }

        private void LobbyRoom(ImGui gui, MainViewModel vm)
        {
            // The view model supplies both the room's title and the rules line under it.
            Title(gui, vm.LobbyTitle, vm.LobbyRulesText);

            ImLayoutUtility.BeginHorizontal(gui);
            ImText.Text(gui, ("CODE  " + vm.LobbyCode).AsSpan(), Gold);
            ImLayoutUtility.AddSpacing(gui, Gap);
            // The code text and its COPY CODE button sit on one line.
            Command(gui, "COPY CODE", vm.CopyCodeCommand, new ImSize(140, 30));
            ImLayoutUtility.EndHorizontal(gui);

            ImLayoutUtility.AddSpacing(gui, 6);
            ImList.BeginList(gui, new ImSize(ImLayoutUtility.GetLayoutWidth(gui), 150));
            // Members are listed in the order the view model gives, each coloured from its brush.
            foreach (var member in vm.LobbyMembers)
            {
                ImText.Text(gui, (member.Name + "    " + member.Detail).AsSpan(), ToColor(member.Brush));
            }
            ImList.EndList(gui);

            ImText.Text(gui, ("The lobby talks in the chat's Match room: press " + vm.KeyChatText + " to open the chat.").AsSpan(), Dim, true);

            // The let-the-last-player-finish checkbox appears only when the view model says the
            // lobby has that option.
            if (vm.ShowLetLastFinish)
            {
                bool let = vm.LobbyLetLastFinish;
                // Only the host can change it.
                gui.BeginReadOnly(!vm.IsLobbyHost);
                // Everyone sees the checkbox, greyed for all but the host; the button call comes
                // first so it is drawn, and only the host's change is passed on.
                if (ImCheckbox.Checkbox(gui, ref let, "LET THE LAST PLAYER FINISH THEIR RUN".AsSpan()) && vm.IsLobbyHost)
                {
                    vm.SetLetLastFinish(let);
                }
                gui.EndReadOnly();
            }

            if (!string.IsNullOrEmpty(vm.LobbyText))
            {
                ImText.Text(gui, vm.LobbyText.AsSpan(), Gold, true);
            }

            ImLayoutUtility.AddSpacing(gui, 8);
            ImLayoutUtility.BeginHorizontal(gui);
            // START is offered only to the host, with its label from the view model; LEAVE is
            // offered to every member.
            if (vm.IsLobbyHost)
            {
                Command(gui, vm.StartText, vm.StartLobbyCommand, new ImSize(200, 40));
                ImLayoutUtility.AddSpacing(gui, Gap);
            }
            Command(gui, "LEAVE", vm.CancelLobbyCommand, new ImSize(140, 40));
            ImLayoutUtility.EndHorizontal(gui);
        }

        private void Unranked(ImGui gui, MainViewModel vm)
        {
            Title(gui, "UNRANKED", "Solo, with your own modifiers and seed. Nothing is uploaded.");

            ImText.Text(gui, "SOLO UNRANKED".AsSpan(), Gold);
            ImLayoutUtility.BeginHorizontal(gui);
            ImText.Text(gui, "SEED ".AsSpan());
            // The seed box takes up to 11 characters; each edit goes to the view model as the
            // practice seed.
            if (TextBox(gui, ref _seed, new ImSize(220, 36), 11))
            {
                vm.PracticeSeed = _seed;
            }
            ImLayoutUtility.AddSpacing(gui, Gap);
            Command(gui, "START", vm.PracticeCommand, new ImSize(160, 36));
            ImLayoutUtility.EndHorizontal(gui);
            ImText.Text(gui, "With a seed typed in, restarting in the game restarts that same seed. With no seed, every restart is a new random seed.".AsSpan(), Dim, true);

            ImLayoutUtility.AddSpacing(gui, 6);
            // The solo rules include the bans line, unlike the segment rules.
            Rules(gui, vm.PracticeRules);

            ImLayoutUtility.AddSpacing(gui, 10);
            if (ImButton.Button(gui, "SAVED REPLAYS".AsSpan(), new ImSize(220, 36)))
            {
                Go(Page.Replays);
            }
        }

        /// <summary>The segments, each with a START and whether a run of it counts for the leaderboard, then the
        /// modifiers and seed for segment runs and a note on whether the run will be ranked.</summary>
        private void SegmentRuns(ImGui gui, MainViewModel vm, bool offline)
        {
            Title(gui, "SEGMENTS", vm.SteamMode
                ? "A solo run of one part of the climb: the clock stops where the segment ends."
                : "A solo run of one part of the climb: the clock stops where the segment ends. Every segment has a leaderboard of its own (LEADERBOARDS, SEGMENTS).");

            // Starts true and is ANDed with every segment's answer, so one segment that would not
            // run as ranked makes the whole page warn. With no segments listed it stays true.
            bool ranked = true;
            foreach (var segment in Protocol.Segments.All)
            {
                bool counts = vm.SegmentCounts(segment.Id);
                ranked &= vm.SegmentAsRanked(segment.Id);
                ImText.Text(gui, segment.Name.AsSpan(), Gold);
                ImText.Text(gui, segment.About.AsSpan(), true);
                ImLayoutUtility.BeginHorizontal(gui);
                // START is greyed while no segment can start, and the same check is made again
                // before a click is acted on.
                gui.BeginReadOnly(!vm.CanStartSegment);
                bool start = ImButton.Button(gui, "START".AsSpan(), new ImSize(200, 44));
                gui.EndReadOnly();
                if (start && vm.CanStartSegment)
                {
                    vm.StartSegment(segment.Id);
                }
                ImLayoutUtility.AddSpacing(gui, Gap);
                // Each segment's own line says whether its run counts, separately from the note at
                // the bottom.
                ImText.Text(gui, (counts ? "COUNTS FOR THE LEADERBOARD" : "UNRANKED").AsSpan(), counts ? Gold : Dim);
                ImLayoutUtility.EndHorizontal(gui);
                ImLayoutUtility.AddSpacing(gui, 10);
            }

            ImText.Text(gui, "MODIFIERS".AsSpan(), Gold);
            // Changing these makes a segment run unranked; the note below says so.
            Rules(gui, vm.SegmentRules, false);
            ImLayoutUtility.AddSpacing(gui, 8);
            ImLayoutUtility.BeginHorizontal(gui);
            ImText.Text(gui, "SEED ".AsSpan());
            // Up to 11 characters; each edit goes to the view model as the segment seed.
            if (TextBox(gui, ref _segmentSeed, new ImSize(220, 36), 11))
            {
                vm.SegmentSeed = _segmentSeed;
            }
            ImLayoutUtility.AddSpacing(gui, Gap);
            ImText.Text(gui, "Blank: a random seed.".AsSpan(), Dim);
            ImLayoutUtility.EndHorizontal(gui);

            // Whether a run started now counts for the leaderboard, said before the player starts.
            ImLayoutUtility.AddSpacing(gui, 8);
            // The note is chosen in order: Steam, then offline, then changed settings, then no
            // server connection, then the leaderboard note. Example: connected with a changed
            // modifier, the red warning shows.
            if (vm.SteamMode)
            {
                // Nothing to rank here and nowhere to upload: every segment run is unranked over Steam.
                ImText.Text(gui, "Segment runs are unranked here: nothing is uploaded.".AsSpan(), Dim, true);
            }
            else if (offline)
            {
                ImText.Text(gui, ("Offline: segment runs are unranked and nothing is uploaded. CONNECT on the first page for runs " +
                    "that count for the leaderboards.").AsSpan(), Dim, true);
            }
            else if (!ranked)
            {
                ImText.Text(gui, ("NOT FOR THE LEADERBOARD: with changed modifiers or a seed of your own the run is unranked, and " +
                    "its time is not uploaded.").AsSpan(), Red, true);
                if (ImButton.Button(gui, "BACK TO LEADERBOARD SETTINGS".AsSpan(), new ImSize(330, 34)))
                {
                    // Puts the rules back and empties the seed box on this page.
                    vm.ResetSegmentRules();
                    _segmentSeed = "";
                }
            }
            else
            {
                if (!vm.ServerConnected)
                {
                    ImText.Text(gui, "Not connected to the match server right now: a run started now is unranked.".AsSpan(), Dim, true);
                }
                else
                {
                    ImText.Text(gui, "Leaderboard runs use these modifiers. Every run, and every restart in the game, is on a new seed, and your fastest time goes on the segment's leaderboard.".AsSpan(), Dim, true);
                    // Even with ranked settings, the Steam link note is added when Steam is
                    // available but not linked.
                    if (vm.SteamAvailable && !vm.SteamLinked)
                    {
                        ImText.Text(gui, ("They need your Steam account. It links by itself when the game runs through Steam. " + vm.SteamStatus).AsSpan(), Gold, true);
                    }
                }
            }
        }

        /// <summary>The lobby browser: the public lobbies, each with a JOIN and, where it can be watched, a WATCH.</summary>
        private static void Browse(ImGui gui, MainViewModel vm)
        {
            Title(gui, "LOBBY BROWSER", "Public lobbies you can join. Private lobbies are not listed: they are joined with their code.");

            float width = ImLayoutUtility.GetLayoutWidth(gui);
            // The header row passes true so it opens its own line; the rows pass false because
            // they share a line with JOIN and WATCH.
            BrowseLine(gui, "HOST", "MODE", "PLAYERS", "", Dim, width, true);
            ImList.BeginList(gui, new ImSize(width, 300));
            foreach (var row in vm.BrowseRows)
            {
                ImLayoutUtility.BeginHorizontal(gui);
                BrowseLine(gui, row.Host, row.Mode, row.Players, row.State, ToColor(row.Brush), width, false);
                // Every row has a JOIN; WATCH is drawn only for rows that carry a watch command.
                Command(gui, "JOIN", row.JoinCommand, new ImSize(80, ImLayoutUtility.GetRowHeight(gui)));
                if (row.WatchCommand != null)
                {
                    ImLayoutUtility.AddSpacing(gui, 6);
                    Command(gui, "WATCH", row.WatchCommand, new ImSize(90, ImLayoutUtility.GetRowHeight(gui)));
                }
                ImLayoutUtility.EndHorizontal(gui);
                // Each lobby's rules sit on a dim, wrapped line under its row.
                ImText.Text(gui, (row.Rules ?? "").AsSpan(), Dim, true);
                ImLayoutUtility.AddSpacing(gui, 4);
            }
            ImList.EndList(gui);

            if (!string.IsNullOrEmpty(vm.BrowseStatus))
            {
                ImText.Text(gui, vm.BrowseStatus.AsSpan(), Gold, true);
            }
            if (!string.IsNullOrEmpty(vm.LobbyText))
            {
                ImText.Text(gui, vm.LobbyText.AsSpan(), Gold, true);
            }
            // REFRESH runs the same browse command that Show runs when this page opens.
            Command(gui, "REFRESH", vm.RefreshBrowseCommand, new ImSize(160, 36));
        }

        /// <summary>A lobby browser line: host, mode, players and state. The header row is a line of its own; a
        /// lobby's row shares its line with the buttons.</summary>
        private static void BrowseLine(ImGui gui, string host, string mode, string players, string state, Color32 color, float width, bool own)
        {
            float rowHeight = ImLayoutUtility.GetRowHeight(gui);
            if (own)
            {
                ImLayoutUtility.BeginHorizontal(gui);
            }
            // Fixed columns: host 38% of the width, mode 100, players 100, state 120; missing
            // texts draw empty.
            ImText.Text(gui, (host ?? "").AsSpan(), color, ImLayoutUtility.AddLayoutRect(gui, width * 0.38f, rowHeight));
            ImText.Text(gui, (mode ?? "").AsSpan(), color, ImLayoutUtility.AddLayoutRect(gui, 100, rowHeight));
            ImText.Text(gui, (players ?? "").AsSpan(), color, ImLayoutUtility.AddLayoutRect(gui, 100, rowHeight));
            ImText.Text(gui, (state ?? "").AsSpan(), color, ImLayoutUtility.AddLayoutRect(gui, 120, rowHeight));
            if (own)
            {
                ImLayoutUtility.EndHorizontal(gui);
            }
        }

        /// <summary>Saved runs. RUN AGAINST starts an unranked run on the replay's seed against it as a ghost; the
        /// folder button shows the files.</summary>
        private static void Replays(ImGui gui, MainViewModel vm)
        {
            Title(gui, "SAVED REPLAYS", "The runs you saved with SAVE REPLAY. They stay on this PC. RUN AGAINST starts an unranked run on the same seed, with the same modifiers and bans, against the replay as a ghost.");

            ImList.BeginList(gui, new ImSize(ImLayoutUtility.GetLayoutWidth(gui), 300));
            // The loop walks a copy of the rows, so a DELETE run during the loop that changes the
            // view model's collection does not disturb the enumeration.
            foreach (var row in new System.Collections.Generic.List<ReplayRowModel>(vm.ReplayRows))
            {
                float rowHeight = ImLayoutUtility.GetRowHeight(gui);
                ImLayoutUtility.BeginHorizontal(gui);
                // Columns: time 165, seed 155 in gold, result 150, then the two buttons; the
                // detail goes on a dim line below.
                ImText.Text(gui, (row.When ?? "").AsSpan(), ImLayoutUtility.AddLayoutRect(gui, 165, rowHeight));
                ImText.Text(gui, (row.Seed ?? "").AsSpan(), Gold, ImLayoutUtility.AddLayoutRect(gui, 155, rowHeight));
                ImText.Text(gui, (row.Result ?? "").AsSpan(), ImLayoutUtility.AddLayoutRect(gui, 150, rowHeight));
                Command(gui, "RUN AGAINST", row.PlayCommand, new ImSize(125, rowHeight));
                ImLayoutUtility.AddSpacing(gui, 6);
                Command(gui, "DELETE", row.DeleteCommand, new ImSize(80, rowHeight));
                ImLayoutUtility.EndHorizontal(gui);
                ImText.Text(gui, (row.Detail ?? "").AsSpan(), Dim, true);
                ImLayoutUtility.AddSpacing(gui, 4);
            }
            ImList.EndList(gui);

            // The range text under the list comes from the view model and is drawn even when the
            // list is empty.
            ImText.Text(gui, vm.ReplayRangeText.AsSpan(), Dim);
            if (!string.IsNullOrEmpty(vm.ReplayStatus))
            {
                ImText.Text(gui, vm.ReplayStatus.AsSpan(), Gold, true);
            }
            ImLayoutUtility.BeginHorizontal(gui);
            Command(gui, "UP", vm.ReplaysUpCommand, new ImSize(90, 34));
            ImLayoutUtility.AddSpacing(gui, 8);
            Command(gui, "DOWN", vm.ReplaysDownCommand, new ImSize(90, 34));
            ImLayoutUtility.AddSpacing(gui, 8);
            Command(gui, "OPEN FOLDER", vm.ReplaysFolderCommand, new ImSize(160, 34));
            ImLayoutUtility.EndHorizontal(gui);
        }

        /// <summary>The rule toggles. With withBans false the artifact bans line is left out.</summary>
        private static void Rules(ImGui gui, RulesModel rules, bool withBans = true)
        {
            // Only a click that ticks a box is passed on, and only as true; unticking the mode
            // already chosen does nothing, so a mode is changed by ticking the other box.
            if (rules.ShowMode)
            {
                ImLayoutUtility.BeginHorizontal(gui);
                bool isDuel = rules.IsDuel;
                bool isParty = rules.IsParty;
                if (ImCheckbox.Checkbox(gui, ref isDuel, "1V1".AsSpan()) && isDuel) { rules.IsDuel = true; }
                ImLayoutUtility.AddSpacing(gui, Gap);
                if (ImCheckbox.Checkbox(gui, ref isParty, "PARTY (UP TO 15)".AsSpan()) && isParty) { rules.IsParty = true; }
                ImLayoutUtility.EndHorizontal(gui);
            }
            if (withBans)
            {
                bool bans = rules.Bans;
                // The bans box is greyed while the rules say bans are not available.
                gui.BeginReadOnly(!rules.BansAvailable);
                if (ImCheckbox.Checkbox(gui, ref bans, "ARTIFACT BANS (1V1 ONLY)".AsSpan()))
                {
                    rules.Bans = bans;
                }
                gui.EndReadOnly();
            }
            bool curated = rules.Curated;
            if (ImCheckbox.Checkbox(gui, ref curated, "CURATED SEEDS".AsSpan()))
            {
                rules.Curated = curated;
            }
            // The food, perks and items boxes are indented under CURATED SEEDS.
            ImLayoutUtility.BeginIndent(gui);
            bool food = rules.Food;
            bool perks = rules.Perks;
            bool items = rules.Items;
            if (ImCheckbox.Checkbox(gui, ref food, "DEEP STORAGE FOOD".AsSpan())) { rules.Food = food; }
            if (ImCheckbox.Checkbox(gui, ref perks, "PERKS".AsSpan())) { rules.Perks = perks; }
            if (ImCheckbox.Checkbox(gui, ref items, "ITEMS".AsSpan())) { rules.Items = items; }
            ImLayoutUtility.EndIndent(gui);
        }

        // The ready screen and the match.
        private static void Match(ImGui gui, MainViewModel vm)
        {
            // The opponent and the clock share the top line, both in gold.
            ImLayoutUtility.BeginHorizontal(gui);
            ImText.Text(gui, vm.OpponentText.AsSpan(), Gold);
            ImLayoutUtility.AddSpacing(gui, 24);
            ImText.Text(gui, vm.TimerText.AsSpan(), Gold);
            ImLayoutUtility.EndHorizontal(gui);

            ImText.Text(gui, vm.SeedText.AsSpan(), Dim, true);
            // The bans line appears only when there are bans to show.
            if (!string.IsNullOrEmpty(vm.BansText))
            {
                ImText.Text(gui, vm.BansText.AsSpan(), Dim, true);
            }
            ImText.Text(gui, vm.MatchState.AsSpan(), Red);

            // The result is coloured from the result brush; the board note shows only with a
            // result.
            if (vm.HasResult)
            {
                ImText.Text(gui, vm.ResultText.AsSpan(), ToColor(vm.ResultBrush), true);
                if (vm.HasBoardNote)
                {
                    ImText.Text(gui, vm.BoardNoteText.AsSpan(), Gold, true);
                }
            }

            // READY shows only on the ready screen and runs through Command.
            if (vm.ShowReady)
            {
                Command(gui, "READY", vm.ReadyCommand, new ImSize(200, 44));
            }

            ImList.BeginList(gui, new ImSize(ImLayoutUtility.GetLayoutWidth(gui), 230));
            // Party matches list standings; any other match lists splits, one row per split.
            if (vm.IsPartyMatch)
            {
                foreach (var row in vm.StandingsRows)
                {
                    ImText.Text(gui, (row.Place + "   " + row.Name + "     " + row.Detail).AsSpan(), ToColor(row.Brush));
                }
            }
            else
            {
                foreach (var row in vm.Splits)
                {
                    // Fixed-width text columns: index padded to 2, level to 34, your time to 10,
                    // the opponent's to 12, then the delta. Example: split 3 starts " 3  ".
                    ImText.Text(gui, (row.Index.ToString().PadLeft(2) + "  " + (row.Level ?? "").PadRight(34) + row.You.PadLeft(10) + row.Opp.PadLeft(12) + "  " + row.Delta).AsSpan());
                }
            }
            ImList.EndList(gui);

            // The save row appears only when the view model says so; the SAVE REPLAY button needs
            // the prompt flag as well.
            if (vm.ShowSaveRow)
            {
                ImLayoutUtility.BeginHorizontal(gui);
                ImText.Text(gui, vm.SavePromptText.AsSpan(), Dim);
                if (vm.ShowSavePrompt)
                {
                    ImLayoutUtility.AddSpacing(gui, Gap);
                    Command(gui, "SAVE REPLAY", vm.SaveReplayCommand, new ImSize(160, 30));
                }
                ImLayoutUtility.EndHorizontal(gui);
            }

            ImLayoutUtility.AddSpacing(gui, 6);
            ImLayoutUtility.BeginHorizontal(gui);
            // Each button shows only while its command can run, so the ones left close up beside each other rather
            // than leaving a hole.
            if (vm.ForfeitCommand.CanExecute(null))
            {
                Command(gui, vm.ForfeitText, vm.ForfeitCommand, new ImSize(150, 40));
                ImLayoutUtility.AddSpacing(gui, Gap);
            }
            if (vm.PracticeSeedCommand.CanExecute(null))
            {
                Command(gui, "RUN THIS SEED", vm.PracticeSeedCommand, new ImSize(190, 40));
                ImLayoutUtility.AddSpacing(gui, Gap);
            }
            if (vm.DismissCommand.CanExecute(null))
            {
                Command(gui, "BACK", vm.DismissCommand, new ImSize(140, 40));
            }
            ImLayoutUtility.EndHorizontal(gui);
        }

        /// <summary>
        /// A command button, read-only while its command cannot run.
        /// </summary>
        private static void Command(ImGui gui, string label, System.Windows.Input.ICommand command, ImSize size)
        {
            // A null command is never run and its button is greyed. The enabled test is made once,
            // before drawing, and again on click, so a click on a greyed button does nothing.
            bool enabled = command != null && command.CanExecute(null);
            gui.BeginReadOnly(!enabled);
            bool clicked = ImButton.Button(gui, label.AsSpan(), size);
            gui.EndReadOnly();
            if (clicked && enabled)
            {
                command.Execute(null);
            }
        }

        /// <summary>
        /// Only the brush's red, green and blue are used; alpha is always 255. A null brush gives
        /// white.
        /// </summary>
        private static Color32 ToColor(System.Windows.Media.Brush? brush)
        {
            if (brush != null)
            {
                return new Color32(brush.Color.R, brush.Color.G, brush.Color.B, 255);
            }
            return Color.white;
        }

        private static void Title(ImGui gui, string title, string note)
        {
            // The note is skipped when empty, but the Gap under the title is always added.
            ImText.Text(gui, title.AsSpan(), Gold);
            if (!string.IsNullOrEmpty(note))
            {
                ImText.Text(gui, note.AsSpan(), true);
            }
            ImLayoutUtility.AddSpacing(gui, Gap);
        }

        // ---- Steam lobby pages: the header and the first page. Ranked and the leaderboards have no place here
        // (DrawPages sends them back to the first page). ----

        private static void SteamHeader(ImGui gui, MainViewModel vm)
        {
            // The name and the mode label share the first line; the Steam lobby status is gold
            // while in a lobby and dim otherwise.
            ImText.Text(gui, (vm.PlayerName + "     STEAM LOBBIES").AsSpan());
            ImText.Text(gui, vm.SteamLobbyStatus.AsSpan(), vm.HasLobby ? Gold : Dim);
            if (EmbeddedClient.StartProblem != null)
            {
                ImText.Text(gui, EmbeddedClient.StartProblem.AsSpan(), Red, true);
            }
            ImSeparator.Separator(gui);
        }

        private void SteamMain(ImGui gui)
        {
            Title(gui, "STEAM LOBBIES", "LOBBY is for playing with others without the match server: open a lobby and " +
                "you host it in your game, or join one from the lobby browser, with a code or a Steam invite. " +
                "UNRANKED is solo, with your own rules. SEGMENTS is a solo run of one part of the climb. Nothing is ranked here.");
            // Two tall cards on the first row, LOBBY and UNRANKED, and two short ones below, with
            // the same (width - Gap - 8) / 2 width as the other first pages.
            float cardWidth = (ImLayoutUtility.GetLayoutWidth(gui) - Gap - 8) / 2;
            ImLayoutUtility.BeginHorizontal(gui);
            if (ImButton.Button(gui, "LOBBY".AsSpan(), new ImSize(cardWidth, 120))) { Go(Page.Lobby); }
            ImLayoutUtility.AddSpacing(gui, Gap);
            if (ImButton.Button(gui, "UNRANKED".AsSpan(), new ImSize(cardWidth, 120))) { Go(Page.Unranked); }
            ImLayoutUtility.EndHorizontal(gui);
            ImLayoutUtility.AddSpacing(gui, Gap);
            ImLayoutUtility.BeginHorizontal(gui);
            if (ImButton.Button(gui, "SEGMENTS".AsSpan(), new ImSize(cardWidth, 56))) { Go(Page.Segments); }
            ImLayoutUtility.AddSpacing(gui, Gap);
            if (ImButton.Button(gui, "OPTIONS".AsSpan(), new ImSize(cardWidth, 56))) { Go(Page.Options); }
            ImLayoutUtility.EndHorizontal(gui);
            ImLayoutUtility.AddSpacing(gui, Gap);
            ImText.Text(gui, OtherModsNote.AsSpan(), Gold, true);
        }
    }
}
