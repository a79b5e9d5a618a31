/*
 * Builds a queue of timed steps that drive the race mod's menus along a scripted walk and save
 * screenshots on the way, and lets Update run those steps one at a time. Start reads the
 * DebugMenuAction setting once and queues the whole path up front: the offline or online pages,
 * then the branch for the chosen action, with SteamWalk, MatchAgainstTestPlayer and
 * SegmentToItsEnd adding shared sequences. Each step is a function that returns true when it is
 * finished, and every step is queued through Do, Wait, WaitFor or Until. Those builders share the
 * _mark timestamp, which Update resets each time a step completes. Update must be called again and
 * again for anything to happen, and a failed wait or an exception empties the queue and ends the
 * walk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using BepInEx;
using UnityEngine;
using WKRace.Client;
using WKRace.Protocol;

namespace WKRace.Mod;

/// <summary>
/// Debugging aid: when the "DebugMenuAction" setting is on, this walks the menu and saves
/// screenshots to BepInEx/WKRace-screenshots. The chosen action goes on from there:
///   offline-segment, offline-solo, ranked-solo, unranked-solo, segment, spectate,
///   spectate-death, spectate-reload, watch-lobby, players, search, segment-lobby, lobby,
///   and the steam actions.
/// </summary>
internal static class MenuWalk
{
    /// <summary>
    /// Pending steps, head first. Update calls only the head, and a step that returns false stays
    /// at the head and is called again on the next Update, so steps never overlap and run strictly
    /// in the order they were queued.
    /// </summary>
    private static readonly Queue<Func<bool>> Steps = new();
    /// <summary>
    /// Set by the first Start and never cleared, so later calls to Start cannot queue a second copy
    /// of the walk into the same static queue.
    /// </summary>
    private static bool _started;
    /// <summary>
    /// Unscaled time at which the current head step became the head: set in Start and reset in
    /// Update after each completed step. Wait, WaitFor and Until measure their seconds from it, so
    /// their timers start when the previous step ends, not when they were queued. Because it is
    /// unscaled time, it keeps counting while the game is paused.
    /// </summary>
    private static float _mark;

    /// <summary>
    /// A property, so it is read again on every use and steps see whatever view model
    /// EmbeddedClient holds when they run.
    /// </summary>
    private static MainViewModel Vm => EmbeddedClient.Vm;

    /// <summary>
    /// Only queues steps; nothing in the menus changes until Update starts running the queue. Vm
    /// and RaceController lookups inside lambdas are resolved when their step runs, but plain
    /// values such as action here and the segment in SegmentToItsEnd are fixed while queuing.
    /// </summary>
    public static void Start()
    {
        if (_started)
            return;
        _started = true;
        // Starts the clock for the first Wait below, which therefore counts 3.2 seconds from this
        // call.
        _mark = Time.unscaledTime;

        Wait(3.2f);
        Do(MenuUi.Open);
        Wait(1.5f);
        Shot("menu-0-offline");

        // Read once; the whole plan is built from this value, so changing the setting later does
        // not affect a walk already queued. A value that is empty after trimming selects the chat
        // walk in the switch below.
        var action = RaceConfig.DebugMenuAction.Value.Trim();
        // Any value starting with "steam" takes the Steam route and returns, so none of the
        // offline or online steps below are queued; only "steam-lobby" goes past the pages in
        // SteamWalk.
        if (action.StartsWith("steam", StringComparison.Ordinal))
        {
            Do(() => Vm.GoSteam());
            Wait(1f);
            SteamWalk(action);
            return;
        }

        // Offline: a segment run, or a solo run.
        if (action == "offline-segment")
        {
            // Both offline branches return before GoOnline is queued, and each queues its own done
            // log.
            Page("menu-0-offline-segments", WksrWindow.Page.Segments);
            Do(() =>
            {
                Plugin.Log.LogInfo("WKSR menu test: " + action + " pressed.");
                Vm.StartSegment(1);
            });
            SegmentToItsEnd();
            Do(() => Plugin.Log.LogInfo("WKSR menu test: done."));
            return;
        }

        if (action == "offline-solo")
        {
            Page("menu-0-offline-unranked", WksrWindow.Page.Unranked);
            Do(() => Press(Vm.PracticeCommand, action));
            // A fixed 30 s with no condition: the run gets that long before its screenshot,
            // whatever state it reaches.
            Wait(30f);
            Shot("offline-run");
            Do(() => Plugin.Log.LogInfo("WKSR menu test: done."));
            return;
        }

        // Every other action, unknown ones included, goes online and walks the same pages first; a
        // value that matches no case in the switch just ends with the done log.
        Do(() => Vm.GoOnline());
        Wait(3f);
        Shot("menu-1-main");
        Page("menu-2-ranked", WksrWindow.Page.Ranked);
        Page("menu-3-lobby", WksrWindow.Page.Lobby);
        Page("menu-4-unranked", WksrWindow.Page.Unranked);
        Page("menu-4-segments", WksrWindow.Page.Segments);
        // The leaderboards page gets 2.5 s instead of Page's 1.5 s default before its screenshot.
        Page("menu-5-leaderboards", WksrWindow.Page.Boards, 2.5f);
        Page("menu-6-options", WksrWindow.Page.Options);
        Page("menu-7-replays", WksrWindow.Page.Replays);
        Do(() => MenuUi.Window.Home());

        switch (action)
        {
            case "":
                // The chat, before any race: open it, type lines, show the room list,
                // close it, flood it, and show the menu once offline.
                Do(() => RaceController.Current.Chat.OpenPanel());
                Wait(0.8f);
                Do(() => Vm.Say("hello from the game"));
                Wait(0.5f);
                Do(() => Vm.Say("a long line to see how it wraps: "
                    + string.Join(" ", Enumerable.Repeat("the quick brown fox jumps over the lazy dog", 9))));
                Wait(1.2f);
                Shot("chat-1-open");
                Do(() => RaceController.Current.Chat.ShowRooms = true);
                Wait(0.8f);
                Shot("chat-2-rooms");
                Do(() => RaceController.Current.Chat.Close());
                Wait(0.8f);
                Shot("chat-3-closed");
                Wait(5.5f);
                Do(() => RaceController.Current.Chat.OpenPanel());
                // All six lines are sent inside one step, with no wait between them.
                Do(() =>
                {
                    for (var i = 1; i <= 6; i++)
                        Vm.Say("fast line " + i);
                });
                Wait(1.6f);
                Shot("chat-5-silenced");
                Do(() => RaceController.Current.Chat.Close());
                Do(() => Vm.GoOffline());
                Wait(1.5f);
                Shot("menu-9-disconnected");
                break;
            case "ranked-solo":
                Do(() => Press(Vm.RankedSoloCommand, action));
                Wait(2.5f);
                Shot("solo-1-bans");
                Wait(0.5f);
                break;
            case "unranked-solo":
                Do(() => Press(Vm.PracticeCommand, action));
                break;
            case "segment":
                Do(() => MenuUi.Window.Show(WksrWindow.Page.Segments));
                Do(() =>
                {
                    Plugin.Log.LogInfo("WKSR menu test: " + action + " pressed.");
                    Vm.StartSegment(1);
                });
                SegmentToItsEnd();
                // Pauses the game and then presses the pause menu's button in the same step, so
                // the result screenshot shows the mod window over the pause screen.
                Do(() => { CL_GameManager.gMan.Pause(); MenuUi.PressPauseButton(); });
                Wait(1.5f);
                Shot("segment-3-result-wksr");
                // Press runs DismissCommand only if it can execute; otherwise it logs and the walk
                // goes on to the boards page.
                Do(() => Press(Vm.DismissCommand, "back"));
                Do(() => MenuUi.Window.Show(WksrWindow.Page.Boards));
                Wait(1f);
                Do(() => Vm.ShowSegmentBoard(1));
                Wait(2f);
                Shot("segment-4-board");
                break;
            case "spectate":
                Page("spectate-1-list", WksrWindow.Page.Players, 2f);
                // Each poll asks for a fresh player list and then looks for a watchable row; the
                // step fails after 60 s counted from the end of the previous step.
                Until("a match to watch", 60f, () =>
                {
                    Vm.KeepPlayersFresh();
                    return Vm.PlayerRows.Any(r => r.Watchable);
                });
                Do(() =>
                {
                    // First finds a row here because the Until above passed only once a watchable
                    // row was listed, unless the list changed since then.
                    Vm.SelectPlayer(Vm.PlayerRows.First(r => r.Watchable));
                    Plugin.Log.LogInfo("WKSR menu test: players: " + string.Join(" | ",
                        Vm.PlayerRows.Select(r => r.Name + " " + r.Activity + (r.Watchable ? " (watchable)" : ""))));
                });
                Wait(1f);
                Shot("spectate-2-card");
                Do(() => Vm.SpectatePlayer(Vm.SelectedPlayer));
                // Spectating turning non-null is what this walk takes as the spectator's world
                // being loaded.
                Until("the spectator's world", 60f, () => RaceController.Current.Spectating != null);
                Wait(4f);
                Shot("spectate-3-third-person");
                Do(() => Plugin.Log.LogInfo("WKSR menu test: spectating "
                    + RaceController.Current.Spectating?.WatchedName + " at "
                    + ENT_Player.playerObject.transform.position));
                Wait(6f);
                Shot("spectate-4-later");
                Do(() =>
                {
                    Plugin.Log.LogInfo("WKSR menu test: before next: "
                        + RaceController.Current.Spectating.Describe());
                    // Describe is logged before and after Next(1), so the log shows what changed.
                    RaceController.Current.Spectating.Next(1);
                    Plugin.Log.LogInfo("WKSR menu test: now spectating "
                        + RaceController.Current.Spectating.WatchedName + ", "
                        + RaceController.Current.Spectating.Describe());
                });
                Wait(3f);
                Shot("spectate-5-other-player");
                Do(() => RaceController.Current.Spectating.ToggleView());
                Wait(3f);
                Shot("spectate-6-first-person");
                Do(() => Plugin.Log.LogInfo("WKSR menu test: first person at "
                    + ENT_Player.playerObject.transform.position));
                Do(() => { CL_GameManager.gMan.Pause(); MenuUi.PressPauseButton(); });
                Wait(1.5f);
                Shot("spectate-7-wksr");
                // Leaving puts you back in the menu.
                Do(() =>
                {
                    // Stopping, closing the mod window and unpausing happen in one step; the Until
                    // below then gives GameBridge up to 20 s to report the menu.
                    Vm.StopSpectating();
                    MenuUi.Close();
                    CL_GameManager.gMan.UnPause();
                });
                Until("the main menu", 20f, () => GameBridge.InMenu);
                Wait(2f);
                Shot("spectate-8-menu");
                Do(() => Plugin.Log.LogInfo("WKSR menu test: back on the menu after spectating"));
                break;
            case "spectate-death":
                // Host a public party lobby, race, die, and spectate until the match ends.
                Do(() =>
                {
                    // The party and public flags are set in the same step as the press, so
                    // OpenLobbyCommand already sees them when it runs.
                    Vm.LobbyRules.IsParty = true;
                    Vm.LobbyPublic = true;
                    Press(Vm.OpenLobbyCommand, action);
                });
                Until("the lobby opening", 10f, () => Vm.ShowLobbyRoom && !string.IsNullOrEmpty(Vm.LobbyCode));
                Do(() => Plugin.Log.LogInfo("WKSR menu test: lobby code " + Vm.LobbyCode));
                // StartLobbyCommand becoming executable is what this walk takes as the test player
                // having joined.
                Until("the test player in the lobby", 30f, () => Vm.StartLobbyCommand.CanExecute(null));
                Do(() => Press(Vm.StartLobbyCommand, "start"));
                Until("the ready check", 90f, () => Vm.ShowReady && Vm.ReadyCommand.CanExecute(null));
                Do(() => Press(Vm.ReadyCommand, "ready"));
                Until("the match running", 90f, () => RaceController.Current.SessionPhase == RacePhase.Racing);
                Wait(8f);
                Shot("death-1-racing");
                Do(() =>
                {
                    Plugin.Log.LogInfo("WKSR menu test: dying");
                    ENT_Player.playerObject.Kill("debug");
                });
                Until("spectating after the death", 15f, () =>
                    RaceController.Current.Spectating != null);
                Wait(4f);
                Shot("death-2-spectating");
                Do(() => Plugin.Log.LogInfo("WKSR menu test: spectating "
                    + RaceController.Current.Spectating?.WatchedName + " at "
                    + ENT_Player.playerObject.transform.position));
                // Spectating going back to null marks the end of the match here; up to 120 s are
                // allowed.
                Until("the end of the match", 120f, () => RaceController.Current.Spectating == null);
                Wait(3f);
                Shot("death-3-after");
                Do(() => Plugin.Log.LogInfo("WKSR menu test: spectating over; dead "
                    + CL_GameManager.isDead()));
                break;
            case "spectate-reload":
                // Spectate BotFast, move on to the next player, and wait to follow BotSlow,
                // logging whether the view ended up below the world.
                Page("reload-1-list", WksrWindow.Page.Players, 2f);
                Until("a match to watch", 60f, () =>
                {
                    Vm.KeepPlayersFresh();
                    // Waits for the row named BotFast to be watchable, refreshing the list on each
                    // poll.
                    return Vm.PlayerRows.Any(r => r.Watchable && r.Name == "BotFast");
                });
                // Picks the row by name only; the Until above already required that row to be
                // watchable.
                Do(() => Vm.SpectatePlayer(Vm.PlayerRows.First(r => r.Name == "BotFast")));
                Until("the spectator's world", 60f, () => RaceController.Current.Spectating != null);
                Wait(45f);
                Shot("reload-2-fast");
                Do(() =>
                {
                    Plugin.Log.LogInfo("WKSR menu test: following "
                        + RaceController.Current.Spectating.WatchedName + " at "
                        + ENT_Player.playerObject.transform.position);
                    RaceController.Current.Spectating.Next(1);
                });
                Wait(2f);
                // Spectating may be null two seconds after Next; the ?. and ?? then log
                // "reloading" instead of throwing.
                Do(() => Plugin.Log.LogInfo("WKSR menu test: now "
                    + (RaceController.Current.Spectating?.WatchedName ?? "reloading")));
                // Passes only once spectating has resumed on BotSlow, within 90 s.
                Until("spectating again", 90f, () =>
                    RaceController.Current.Spectating != null
                    && RaceController.Current.Spectating.WatchedName == "BotSlow");
                Wait(4f);
                Shot("reload-3-slow");
                Do(() => Plugin.Log.LogInfo("WKSR menu test: following "
                    + RaceController.Current.Spectating.WatchedName + " at "
                    + ENT_Player.playerObject.transform.position + ", below the world "
                    + RaceController.Current.Spectating.BelowTheWorld()));
                break;
            case "watch-lobby":
                Page("watch-1-browse", WksrWindow.Page.Browse, 3f);
                Until("the lobby in the browser", 20f, () =>
                {
                    // Refresh the browser until it lists a lobby.
                    if (Vm.BrowseRows.Count == 0 && Vm.RefreshBrowseCommand.CanExecute(null))
                        Vm.RefreshBrowseCommand.Execute(null);
                    return Vm.BrowseRows.Count > 0;
                });
                // The Until above passes only once BrowseRows has a row, so First has one to take.
                Do(() => Press(Vm.BrowseRows.First().WatchCommand, "watch"));
                Until("the lobby watched", 10f, () => Vm.WatchedLobbyState != null);
                Wait(1.5f);
                Shot("watch-2-spectating");
                Do(() => Plugin.Log.LogInfo("WKSR menu test: " + Vm.WatchingText
                    + " can join " + Vm.CanJoinWatched));
                // Join from the watched lobby itself.
                Do(() => Vm.JoinWatched());
                // Either the lobby room showing or a match existing counts as joined.
                Until("the lobby joined", 10f, () => Vm.ShowLobbyRoom || Vm.HasMatch);
                Wait(1.5f);
                Shot("watch-3-joined");
                Do(() => Plugin.Log.LogInfo("WKSR menu test: joined the watched lobby; "
                    + "still watching " + Vm.IsWatching));
                break;
            case "players":
                Page("players-1-list", WksrWindow.Page.Players, 2.5f);
                // Rows with a non-zero LobbyId are tagged joinable in the log.
                Do(() => Plugin.Log.LogInfo("WKSR menu test: players: " + Vm.PlayersStatus
                    + " " + string.Join(" | ", Vm.PlayerRows.Select(r => r.Name + " "
                        + r.Activity + (r.LobbyId != 0 ? " (joinable)" : "")))));
                // Picks the first row that is not you, once the list has one.
                Until("another player in the list", 10f, () => Vm.PlayerRows.Any(r => !r.You));
                Do(() => Vm.SelectPlayer(
                    Vm.PlayerRows.FirstOrDefault(r => !r.You)));
                Wait(1f);
                Shot("players-2-card");
                Do(() =>
                {
                    // ToggleMute runs once here and once in the next step, so the player ends in
                    // the mute state they started in; each call logs IsMuted right after it.
                    Vm.ToggleMute(Vm.SelectedPlayer.Name);
                    Plugin.Log.LogInfo("WKSR menu test: muted " + Vm.IsMuted(Vm.SelectedPlayer.Name));
                });
                Wait(1f);
                Shot("players-3-muted");
                Do(() =>
                {
                    Vm.ToggleMute(Vm.SelectedPlayer.Name);
                    Plugin.Log.LogInfo("WKSR menu test: muted " + Vm.IsMuted(Vm.SelectedPlayer.Name));
                });
                // Requests the profile and shows its page in one step; 2 s then pass before the
                // screenshot, with no check that the profile arrived, and ProfileStatus is logged
                // after.
                Do(() => { Vm.RequestProfile(Vm.SelectedPlayer); MenuUi.Window.Show(WksrWindow.Page.Profile); });
                Wait(2f);
                Shot("players-4-profile");
                Do(() => Plugin.Log.LogInfo("WKSR menu test: profile " + Vm.ProfileStatus + " "
                    + string.Join(" | ", Vm.ProfileLines().Select(l => l.Key + " " + l.Value))));
                Do(() => MenuUi.Window.Show(WksrWindow.Page.Players));
                Wait(1f);
                // Joins through the selected player's row; the walk then needs ShowLobbyRoom
                // within 10 s or it fails.
                Do(() => Vm.JoinFromList(Vm.SelectedPlayer));
                Until("the lobby joined from the list", 10f, () => Vm.ShowLobbyRoom);
                Wait(1.5f);
                Shot("players-5-joined");
                Do(() => Plugin.Log.LogInfo("WKSR menu test: joined from the list: " + Vm.LobbyCode));
                break;
            case "search":
                Do(() => Press(Vm.FindCardCommand, action));
                // Same match walk as after hosting, but with a 200 s ready-check timeout instead
                // of 90 s.
                MatchAgainstTestPlayer(200f);
                break;
            case "segment-lobby":
            case "lobby":
                // Both labels share one body; only segment-lobby adds the segment choice first.
                if (action == "segment-lobby")
                {
                    // Pick the segment in the lobby first.
                    Do(() => { Vm.LobbySegmentIndex = 0; Vm.LobbySegmentOn = true; });
                    Page("menu-3b-lobby-segment", WksrWindow.Page.Lobby);
                    Do(() => MenuUi.Window.Home());
                }

                Do(() =>
                {
                    // No bans and a public lobby, set in the same step as the press.
                    Vm.LobbyRules.Bans = false;
                    Vm.LobbyPublic = true;
                    Press(Vm.OpenLobbyCommand, action);
                });
                Until("the lobby opening", 10f, () => Vm.ShowLobbyRoom && !string.IsNullOrEmpty(Vm.LobbyCode));
                // Give the open lobby a moment before looking it up in the browser.
                Wait(2f);
                // Executed directly, without the CanExecute check that Press makes.
                Do(() => Vm.RefreshBrowseCommand.Execute(null));
                // WaitFor rather than Until: after 5 s the walk logs whatever the browser shows
                // instead of failing. It waits for a status that is not empty and no longer starts
                // with "Looking".
                WaitFor(5f, () => !Vm.BrowseStatus.StartsWith("Looking", StringComparison.Ordinal)
                    && Vm.BrowseStatus.Length > 0);
                Do(() => Plugin.Log.LogInfo("WKSR menu test: browser while hosting: "
                    + Vm.BrowseStatus + " "
                    + string.Join(" | ", Vm.BrowseRows.Select(r => r.Host + " " + r.Mode + " "
                        + r.Players + " " + r.State))));
                Do(() =>
                {
                    Plugin.Log.LogInfo("WKSR menu test: lobby code " + Vm.LobbyCode);
                    // The chat, in the lobby this time.
                    Vm.SelectRoom(0);
                    Vm.Say("hello from the game");
                });
                Wait(1.5f);
                Shot("menu-8-lobby-room");
                Do(() => RaceController.Current.Chat.OpenPanel());
                Wait(1f);
                Shot("chat-4-lobby");
                Do(() => RaceController.Current.Chat.Close());
                Do(() => Plugin.Log.LogInfo("WKSR menu test: lobby ready for the second player"));
                // The ready check here must come within 90 s.
                MatchAgainstTestPlayer(90f);
                break;
        }

        Do(() => Plugin.Log.LogInfo("WKSR menu test: done."));
    }

    // The same walk over Steam: the pages, then, for "steam-lobby", a hosted Steam lobby
    // and a match in it.
    private static void SteamWalk(string action)
    {
        // Runs after the GoSteam step and the 1 s wait queued in Start.
        Shot("steam-0-main");
        Page("steam-1-lobby", WksrWindow.Page.Lobby);
        Page("steam-2-browse", WksrWindow.Page.Browse, 4f);
        Do(() => Plugin.Log.LogInfo("WKSR menu test: browser before hosting: "
            + Vm.BrowseStatus));
        Page("steam-3-unranked", WksrWindow.Page.Unranked);
        Page("steam-4-segments", WksrWindow.Page.Segments);
        Page("steam-5-options", WksrWindow.Page.Options);
        Do(() => MenuUi.Window.Home());
        // Every Steam action other than "steam-lobby" stops after the pages.
        if (action != "steam-lobby")
        {
            Do(() => Plugin.Log.LogInfo("WKSR menu test: done."));
            return;
        }

        Do(() =>
        {
            // Duel rules, no bans and a public lobby, all set in the same step as the press.
            Vm.LobbyRules.IsDuel = true;
            Vm.LobbyRules.Bans = false;
            Vm.LobbyPublic = true;
            Press(Vm.OpenLobbyCommand, action);
        });
        Until("the lobby opening", 15f, () => Vm.ShowLobbyRoom && !string.IsNullOrEmpty(Vm.LobbyCode));
        // On top of the lobby room, waits up to 20 s for the exact status "HOSTING A LOBBY" and
        // for the last event to mention the lobby browser.
        Until("the Steam lobby", 20f, () => Vm.SteamLobbyStatus == "HOSTING A LOBBY"
            && Vm.LastEvent.Contains("lobby browser"));
        Wait(1.5f);
        Shot("steam-6-lobby-room");
        Do(() => Vm.RefreshBrowseCommand.Execute(null));
        // Up to 10 s for a status that ends with a period and does not start with "Looking"; after
        // that the next step logs whatever is there.
        WaitFor(10f, () => Vm.BrowseStatus.EndsWith(".", StringComparison.Ordinal)
            && !Vm.BrowseStatus.StartsWith("Looking", StringComparison.Ordinal));
        Do(() =>
        {
            var found = string.Join(" | ", Vm.BrowseRows.Select(r => r.Host + " " + r.Mode + " "
                + r.Players + " " + r.State + " (" + r.Rules + ")"));
            Plugin.Log.LogInfo("WKSR menu test: browser while hosting: " + Vm.BrowseStatus + " " + found);
            Plugin.Log.LogInfo("WKSR menu test: lobby code " + Vm.LobbyCode);
            // The chat, in the Steam lobby this time.
            Vm.SelectRoom(0);
            Vm.Say("hello from the host");
        });
        Do(() => Plugin.Log.LogInfo("WKSR menu test: lobby ready for the second player"));
        MatchAgainstTestPlayer(90f);
        // The race over: close WKSR, resume, and leave the lobby.
        Do(() =>
        {
            // Hides the mod window by setting isOpen and unpauses, in one step.
            MenuUi.Window.isOpen = false;
            CL_GameManager.gMan.UnPause();
        });
        // Goes through Press, so if CancelLobbyCommand cannot execute it is skipped with a log
        // line and the walk goes on.
        Do(() => Press(Vm.CancelLobbyCommand, "leave"));
        Wait(2f);
        Do(() => Plugin.Log.LogInfo("WKSR menu test: after leaving: " + Vm.SteamLobbyStatus
            + " / " + Vm.LobbyText));
        // Then leave Steam as well.
        Do(() => Vm.LeaveSteam());
        Wait(1f);
        Shot("steam-7-left");
        Do(() => Plugin.Log.LogInfo("WKSR menu test: done."));
    }

    /// <summary>
    /// The walk after the lobby opens: find the match, be ready, race, and look at the
    /// pause menu, the result, and the chat. Forfeit if there is no result after 45 seconds.
    /// </summary>
    private static void MatchAgainstTestPlayer(float readyTimeout)
    {
        // A match must appear within a fixed 90 s; readyTimeout bounds only the ready check that
        // follows.
        Until("a match", 90f, () => Vm.HasMatch);
        Wait(1.5f);
        Shot("match-1-found");
        Until("the ready check", readyTimeout, () => Vm.ShowReady && Vm.ReadyCommand.CanExecute(null));
        Do(() => Press(Vm.ReadyCommand, "ready"));
        // A fixed 16 s of racing before the run screenshot, with no condition.
        Wait(16f);
        Shot("match-2-run");
        // Pause, then open WKSR from the game's pause menu.
        Do(() => CL_GameManager.gMan.Pause());
        Wait(1f);
        Shot("match-3-pause-menu");
        // The result of PressPauseButton is logged, so a missing button shows in the log without
        // stopping the walk.
        Do(() => Plugin.Log.LogInfo("WKSR menu test: pause menu button "
            + (MenuUi.PressPauseButton() ? "pressed." : "NOT FOUND.")));
        Wait(1.5f);
        Shot("match-4-pause-wksr");
        // Close WKSR and resume the race.
        Do(() =>
        {
            MenuUi.Window.isOpen = false;
            CL_GameManager.gMan.UnPause();
        });

        // Up to 45 s for a result. Example: a result at 30 s moves on and the next step does
        // nothing; no result by 45 s means the next step forfeits, and the Until after it then
        // allows 20 s more.
        WaitFor(45f, () => Vm.HasResult);
        // HasResult is checked again when this step runs, because WaitFor also moves on once its
        // time is up.
        Do(() => { if (!Vm.HasResult) Press(Vm.ForfeitCommand, "forfeit"); });
        Until("the result", 20f, () => Vm.HasResult);
        Wait(2.5f);
        Shot("match-5-result");
        // The result, in WKSR over the pause menu.
        Do(() =>
        {
            CL_GameManager.gMan.Pause();
            MenuUi.PressPauseButton();
        });
        Wait(1.5f);
        Shot("match-6-result-wksr");

        // The chat, in a match this time.
        Do(() => RaceController.Current.Chat.OpenPanel());
        Wait(1f);
        Shot("match-7-chat");
        Do(() => RaceController.Current.Chat.Close());
    }

    /// <summary>
    /// Walk the live segment run to its end: once the run is on its last level, press
    /// that level's end button and wait for the result.
    /// </summary>
    private static void SegmentToItsEnd()
    {
        // Looked up once while queuing, so every poll below tests buttons against the same
        // segment.
        var segment = Segments.Find(1);

        // The run counts as started once HasMatch is true.
        Until("the run", 30f, () => Vm.HasMatch);
        Wait(12f);
        Shot("segment-1-run");
        // The run is on its last level from the 11th split on, or once a split is in the
        // Pipeworks; only then look for the segment's end button.
        CL_Button end = null;
        // end is shared by this poll and the Do below; this poll is the only place that sets it,
        // and the Do runs only after this step passes, so end is set by then.
        Until("the segment's last level and its button", 150f, () =>
        {
            // Example: with 10 splits and none in a level whose name contains Pipeworks, last is
            // false and no buttons are scanned; at 11 splits the scan starts. A null Level counts
            // as an empty name.
            var last = Vm.Splits.Count >= 11
                || Vm.Splits.Any(r => (r.Level ?? "").IndexOf("Pipeworks", StringComparison.OrdinalIgnoreCase) >= 0);
            if (!last)
                return false;

            // Once last holds, every poll scans the active CL_Button objects and takes the first
            // one that SegmentEnd.Is accepts.
            foreach (var button in UnityEngine.Object.FindObjectsOfType<CL_Button>())
            {
                if (SegmentEnd.Is(button, segment))
                {
                    end = button;
                    return true;
                }
            }

            return false;
        });
        // A further 3 s pass after the button is found before it is pressed.
        Wait(3f);
        Do(() =>
        {
            Plugin.Log.LogInfo("WKSR menu test: pressing " + end.name + ".");
            end.Interact();
        });
        Until("the result", 15f, () => Vm.HasResult);
        Wait(2f);
        Shot("segment-2-result");
    }

    /// <summary>
    /// Runs at most one step per call: the head is called, and only a true result removes it and
    /// restarts the _mark clock for the next step.
    /// </summary>
    public static void Update()
    {
        // The queue is empty before Start and after the walk ends or fails, so those calls do
        // nothing.
        if (Steps.Count == 0)
            return;

        try
        {
            // false means the step is waiting for something to happen: try it again.
            if (Steps.Peek()() && Steps.Count > 0)
            {
                // Reached only when the step returned true and the queue still holds it; a step
                // that emptied the queue would otherwise make Dequeue throw.
                Steps.Dequeue();
                _mark = Time.unscaledTime;
            }
        }
        catch (Exception ex)
        {
            // Any exception in a step, such as a null Spectating dereference or a First with no
            // match, logs the failure and drops every remaining step, so the done log never
            // appears.
            Plugin.Log.LogError("WKSR menu test: FAILED: " + ex);
            Steps.Clear();
        }
    }

    /// <summary>
    /// Wraps an action as a step that runs once and completes in the same Update call.
    /// </summary>
    private static void Do(Action action) =>
        Steps.Enqueue(() =>
        {
            action();
            return true;
        });

    /// <summary>
    /// Completes once seconds have passed since the previous step finished, so consecutive Waits
    /// add up rather than overlap.
    /// </summary>
    private static void Wait(float seconds) =>
        Steps.Enqueue(() => Time.unscaledTime - _mark >= seconds);

    /// <summary>Move on once the condition holds, or seconds pass.</summary>
    private static void WaitFor(float seconds, Func<bool> condition) =>
        Steps.Enqueue(() => condition() || Time.unscaledTime - _mark >= seconds);

    /// <summary>
    /// Like WaitFor, but a timeout is a failure: it logs what was missing, clears every queued step
    /// and returns false, and Update then leaves the empty queue alone. The condition is checked
    /// before the timeout, so a condition that is true on the last poll still passes.
    /// </summary>
    private static void Until(string what, float timeout, Func<bool> condition) =>
        Steps.Enqueue(() =>
        {
            if (condition())
                return true;
            if (Time.unscaledTime - _mark < timeout)
                return false;

            Plugin.Log.LogError("WKSR menu test: FAILED: no " + what + " within " + timeout + " s.");
            Steps.Clear();
            return false;
        });

    /// <summary>
    /// Shows a page, waits the given seconds (1.5 by default) counted from the show, then queues
    /// the screenshot.
    /// </summary>
    private static void Page(string tag, WksrWindow.Page page, float seconds = 1.5f)
    {
        Do(() => MenuUi.Window.Show(page));
        Wait(seconds);
        Shot(tag);
        Wait(0.7f); // so each page's screenshot is not also the next one's
    }

    private static void Press(ICommand command, string what)
    {
        // A null command, or one that cannot execute now, is logged and skipped rather than
        // failing the walk; only a later Until notices if its effect is missing.
        var can = command != null && command.CanExecute(null);
        Plugin.Log.LogInfo("WKSR menu test: " + what + (can ? " pressed." : " cannot be pressed now."));
        if (can)
            command.Execute(null);
    }

    /// <summary>
    /// Queued as a step, so the capture happens when the walk reaches it. Files go to a
    /// WKRace-screenshots folder under the BepInEx root, named by the local time to the second plus
    /// the tag, e.g. 141503-menu-1-main.png; two shots with the same tag in the same second get the
    /// same name.
    /// </summary>
    private static void Shot(string tag) =>
        Do(() =>
        {
            var dir = Path.Combine(Paths.BepInExRootPath, "WKRace-screenshots");
            // CreateDirectory does nothing when the folder already exists, so it can run before
            // every shot.
            Directory.CreateDirectory(dir);
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, DateTime.Now.ToString("HHmmss") + "-" + tag + ".png"));
        });
}
