// The mod's heart: keeps a live link to the client, turns race events into split records and
// wire messages, replays opponent traffic, and runs the local HUD. All of it is confined to
// match worlds by RaceRules.InRaceWorld.

using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using WKRace.Protocol;

namespace WKRace.Mod
{
    /// <summary>
    /// Runs a race session as a Unity component. Each frame it pumps the embedded client link and
    /// dispatches every received message to a handler for its type. It then advances chat, hotkeys,
    /// the session's phase machine, the spectator, ghosts and queued screenshots. The one
    /// RaceSession in _session is the shared state: server messages and game hooks (world
    /// initializing, level entered, win, death, button pressed) change its phase, and UpdateSession
    /// acts on whichever phase is current. A match run moves through Banning, Starting, Loading,
    /// Waiting, Countdown, Racing, Finished and Done, and pauses sit on top as a hold that freezes
    /// the world. Spectating another player's match uses the same loading path with a session built
    /// from the spectate data, and then hands the view to a Spectator that follows one racer and
    /// replays that racer's queued events.
    /// </summary>
    internal sealed class RaceController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance, so
        /// tearing down a second controller cannot null out the live one.
        /// </summary>
        public static RaceController Current { get; private set; }

        /// <summary>
        /// Created in Start, so code that can run before Start has to tolerate null; Update and
        /// VersionMismatch check for it.
        /// </summary>
        private IModLink _link;
        /// <summary>
        /// The open match or spectate session. A new MatchFound or SpectateStart replaces it whole,
        /// and EndSession or a return to the main menu sets it to null.
        /// </summary>
        private RaceSession _session;
        /// <summary>
        /// The two HUD layers. _hud draws the session, toasts, flashes and gaps. _chatHud is drawn
        /// with no session and also supplies the virtual screen size that the chat box lays itself
        /// out in.
        /// </summary>
        private readonly Hud _hud = new Hud(false);
        private readonly Hud _chatHud = new Hud(true);
        private readonly ChatBox _chat = new ChatBox();
        /// <summary>
        /// A single PlayerState that is refilled and sent on every state tick instead of allocating
        /// a new message each time; see SendState.
        /// </summary>
        private readonly PlayerState _stateMessage = new PlayerState();
        /// <summary>
        /// The last status the client reported. It is reset to null when the link drops, so a
        /// version notice from an earlier connection does not linger in VersionMismatch.
        /// </summary>
        private ClientStatus _clientStatus;
        /// <summary>
        /// Own state send rate: 1/15 s is about 66.7 ms between PlayerState messages, halved to
        /// 1/30 s (about 33.3 ms) while the server reports spectators on this match.
        /// </summary>
        private const float StateInterval = 1f / 15f;
        private const float WatchedStateInterval = 1f / 30f;
        /// <summary>
        /// Also paces ReplayEvents, so pending opponent events are tried at most four times a
        /// second.
        /// </summary>
        private const float RankingInterval = 0.25f;
        /// <summary>
        /// How long the split gap readouts stay on screen.
        /// </summary>
        private const float GapSeconds = 6f;
        /// <summary>
        /// Period for re-sending MatchReady, PlayerReady and the final result while waiting on the
        /// server.
        /// </summary>
        private const float RetryInterval = 2f;
        /// <summary>
        /// The second press of the join or forfeit key has to land within this many seconds of the
        /// first.
        /// </summary>
        private const float ConfirmWindow = 3f;
        /// <summary>
        /// How long a match result shows before the Done branch ends the session, or in practice
        /// only closes the result.
        /// </summary>
        private const float ResultSeconds = 25f;
        /// <summary>
        /// Unscaled-time deadlines: each one fires once Time.unscaledTime reaches it and is then
        /// pushed forward. A value of 0 means the deadline is already due.
        /// </summary>
        private float _nextRanking;
        private float _nextState;
        private float _nextRetry;
        private float _nextAutoStart;
        private float _joinConfirmUntil;
        private float _forfeitConfirmUntil;
        /// <summary>
        /// The last practice mark from the server. A later MatchFound with the same MatchId becomes
        /// a practice session that carries the mark's best time and levels.
        /// </summary>
        private PracticeMark _practiceMark;
        /// <summary>
        /// Set when a practice restart has been requested. The next practice MatchFound, or the end
        /// of its bans, then starts the new run without waiting for the join key.
        /// </summary>
        private bool _practiceRestartPending;
        /// <summary>
        /// The Connected value seen last frame, so Update reacts only when the link goes up or
        /// down.
        /// </summary>
        private bool _linkWasUp;
        /// <summary>
        /// The ghost colour text that was last parsed. The colour is parsed again only when the
        /// setting's text changes.
        /// </summary>
        private string _ghostColorText;
        private Color _ghostColor;

        // The run goes on: win prompt, spectating your own run, ending it.
        private const float WinPromptSeconds = 30f;
        /// <summary>
        /// How many seconds the death screen is held back while waiting for the server's
        /// SpectateStart after dying.
        /// </summary>
        private const float OwnSpectateWait = 4f;
        /// <summary>
        /// The active spectator, used both for watching your own match after dying and for watching
        /// another player's match; null when not spectating.
        /// </summary>
        private Spectator _spectator;
        /// <summary>
        /// True while the spectator follows your own match after death. When SpectateEnd arrives,
        /// it shows the held-back death screen instead of scheduling a return to the menu.
        /// </summary>
        private bool _ownSpectating;
        /// <summary>
        /// Static so the first- or third-person choice carries over to every new spectator, across
        /// sessions too. It is updated whenever the view is toggled.
        /// </summary>
        private static bool _firstPerson;
        // When the followed player is out of the world or finishes, the spectator cuts to the leader
        // after HoldOnOutSeconds.
        private const float HoldOnOutSeconds = 3f;
        /// <summary>
        /// The moment the followed player was first seen out, finished or unknown; -1 while that
        /// clock is not running.
        /// </summary>
        private float _watchedOutAt = -1f;
        // After a spectated match ends, this long passes before leaving to the menu.
        private const float LeaveAfterEndSeconds = 5f;
        // How long the followed player stays below the world before it is built again.
        private const float ReloadAfterSeconds = 1.5f;
        /// <summary>
        /// The moment the followed player was first seen below the world; -1 when they are not
        /// below it.
        /// </summary>
        private float _belowWorldSince = -1f;
        /// <summary>
        /// The server's spectator count, stored with the match it was sent for. SpectatorsWatching
        /// ignores the count once that match is not the open one.
        /// </summary>
        private int _spectators;
        private Guid _spectatorsFor;

        // Lets the held-back death through DeathBecomesSpectating once.
        internal static bool AllowDeath;

        // When pending opponent events are next replayed.
        private float _nextReplay;
        // While waiting to spectate your own match after dying; -1 when not waiting.
        private float _ownSpectateUntil = -1f;
        /// <summary>
        /// Used as YourRacer in a session that only watches someone else's match and has no run of
        /// its own.
        /// </summary>
        private const byte ServerSpectatorRacer = 255;

        internal bool ReportsRunEvents
        {
            get
            {
                // Besides the ownership checks below, it requires the Racing phase, a match world
                // and a connected link. Every other phase reads false.
                RaceSession s = _session;
                // Only a player's own run reports itself, and in solo only a ranked one.
                return s != null && !s.Spectating && _spectator == null
                       && (!s.Practice || s.RankedSolo)
                       && s.Phase == RacePhase.Racing && RaceRules.InRaceWorld && _link != null && _link.Connected;
            }
        }

        internal void SendRunEvent(RunEvent e)
        {
            // Stamps the event with the current race time, clamped so that a negative RaceMs
            // before the go reports as 0, and sends it. Without a session it does nothing;
            // ReportsRunEvents is not checked here.
            RaceSession s = _session;
            if (s == null) { return; }
            e.RaceTimeMs = Math.Max(0, s.RaceMs);
            _link.Send(e);
        }

        private void OnOpponentEvent(OpponentEvent e)
        {
            // Sorts incoming opponent events. An item use only produces a feed line; every other
            // kind is queued for replay and also kept in the full history.
            RaceSession s = _session;
            if (s == null)      { return; }
            switch (e.Kind)
            {
                case RunEventKind.ItemUsed:
                {
                    // Shown in the feed while watching; a use is not replayed.
                    if (!e.History && (_spectator != null || s.Spectating)
                        && s.Rivals.TryGetValue(e.Racer, out Rival user))
                    {
                        _hud.Feed(user.Name + " used " + e.Name);
                    }
                    break;
                }
                default:
                {
                    // Game state replays once, on whichever view is showing the player.
                    s.PendingEvents.Add(e);
                    // AllEvents keeps every non-item event, so ReloadWorld can queue the whole
                    // list again for a rebuilt world.
                    s.AllEvents.Add(e);
                    break;
                }
            }
        }

        // Other players' state replays here, restricted to the player on view.
        private void ReplayEvents()
        {
            // Runs only with a spectator. Events for any racer other than the one followed stay
            // queued, so switching to that racer later replays them in the order they arrived.
            Spectator s = _spectator;
            RaceSession session = _session;
            if (s == null || session == null || session.PendingEvents.Count == 0
                || Time.unscaledTime < _nextReplay) { return; }
            // Throttled to RankingInterval, 0.25 s. An event whose Replay reports it is not done
            // stays in the list and is tried again on a later pass.
            _nextReplay = Time.unscaledTime + RankingInterval;
            for (int i = 0; i < session.PendingEvents.Count; i++)
            {
                OpponentEvent e = session.PendingEvents[i];
                if (e.Racer != s.Racer) { continue; }
                bool done;
                try { done = RunEvents.Replay(e); }
                catch (Exception ex)
                {
                    // A bad event is dropped rather than replayed again forever.
                    Plugin.Log.LogWarning("Could not replay " + e.Name + ": " + ex.Message);
                    done = true;
                }
                if (done)
                {
                    if (RaceConfig.Verbose) { Plugin.Log.LogDebug("Replayed " + e.Kind + " " + e.Name); }
                    // Removing in place and stepping i back keeps the next entry from being
                    // skipped. For example, removing index 2 of [a, b, c, d] moves d into index 2,
                    // which i-- makes the loop visit next.
                    session.PendingEvents.RemoveAt(i);
                    i--;
                }
            }
        }

        // The session's phase, reading Done when there is none.
        internal RacePhase SessionPhase { get { return _session == null ? RacePhase.Done : _session.Phase; } }

        // The server's count, kept only while it describes the open match.
        internal int SpectatorsWatching
        {
            // For example, a count of 3 received for match A reads 0 once the open session is
            // match B, and reads 0 with no session at all.
            get { return _session != null && _session.MatchId == _spectatorsFor ? _spectators : 0; }
        }

        private void OnSpectatorCount(SpectatorCount count)
        {
            // Stores the raw count with its match id; the check against the open match happens on
            // read.
            _spectators = count.Count;
            _spectatorsFor = count.MatchId;
        }

        // The spectator in use, if any.
        internal Spectator Spectating { get { return _spectator; } }

        // The death type held back while waiting to spectate.
        private string _deathType = "";

        private void OnSpectateStart(SpectateStart start)
        {
            // Handles three cases. In the first, the server lets you watch your own match after
            // you died. In the second, the spectate already running is sent again. In the third,
            // you ask to watch someone else's match, which builds a session of its own and loads
            // that match's world.
            RaceSession s = _session;
            if (s != null && s.MatchId == start.MatchId && !s.Spectating)
            {
                // The match went on past your result, and the server brought you back: keep spectating.
                if (_spectator != null) { return; }
                // Cancels the own-spectate timer. From here on the held-back death waits for
                // SpectateEnd.
                _ownSpectateUntil = -1f;
                _ownSpectating = true;
                // The spectator takes over at once in the world already loaded, because it is your
                // own match's world.
                _spectator = new Spectator(s, start.WatchRacer, _firstPerson);
                _spectator.Enter();
                _watchedOutAt = -1f;
                _hud.Toast(
                    "Spectating the rest of the match. Left / right click switch player, "
                    + RaceConfig.SpectateViewKey.Value
                    + " switches the view.",
                    7f);
                Plugin.Log.LogInfo("Spectating the rest of the match, following "
                    + _spectator.WatchedName + ".");
                return;
            }
            if (s != null && s.Spectating && s.MatchId == start.MatchId)
            {
                // The same match, re-sent when the player lands in it: nothing to rebuild.
                return;
            }
            // Watching another player: an earlier spectate of your own run is over.
            if (_spectator != null) { _spectator.Exit(); }
            _spectator = null;
            DestroyGhosts(_session);
            // A MatchFound is assembled from the spectate data so that RaceSession is built the
            // same way as for a real match, with PlayerCount 0 and the spectator racer slot in
            // place of a local racer.
            MatchFound synthetic = new MatchFound
            {
                MatchId = start.MatchId, Seed = start.Seed, Competitive = start.Competitive,
                Ranked = start.Ranked, Rules = start.Rules, Mode = start.Mode,
                YourRacer = ServerSpectatorRacer, PlayerCount = 0,
                Segment = start.Segment
            };
            // WatchStart records whom to follow. OnWorldReady passes the session to BeginWatching,
            // which reads it once the world is ready.
            _session = new RaceSession(synthetic) { Spectating = true, WatchStart = start.WatchRacer };
            MenuUi.Close();
            RaceGuarantees.Rules = start.Rules;
            // The bans are replaced by the watched match's bans, not merged with them.
            ArtifactBans.Clear();
            ArtifactBans.Set(start.Bans);
            GameBridge.ClearFreezeFlags();
            // The phase goes straight to Starting, skipping the bans, and auto-start is turned off
            // because StartRun below loads the world right away.
            _session.Phase = RacePhase.Starting;
            _session.AutoStartPending = false;
            // The "N" format has no hyphens, so the first 8 characters are the leading hex digits
            // of the match id.
            Plugin.Log.LogInfo("Spectating match " + start.MatchId.ToString("N").Substring(0, 8)
                + ", seed " + start.Seed + ", rules " + start.Rules);
            if (!StartRun()) { _hud.Toast("Could not find the Campaign gamemode.", Hud.DeltaColor(1), 5); }
        }

        private void OnSpectateEnd(SpectateEnd end)
        {
            // Ends whichever kind of spectating is on. It resets the spectator and the count and
            // shows the server's reason. Then it either releases the held-back death (your own
            // match) or schedules the return to the menu (another player's match).
            RaceSession s = _session;
            if (_ownSpectateUntil >= 0f && s != null && !s.Spectating)
            {
                // Still waiting to spectate your own match: the held-back death goes ahead.
                RunDeferredDeath();
                return;
            }
            // Nothing is being watched, so a SpectateEnd that arrives now is ignored.
            if (_spectator == null && (s == null || !s.Spectating)) { return; }
            if (_spectator != null) { _spectator.Exit(); }
            _spectator = null;
            _spectators = 0;
            if (!string.IsNullOrEmpty(end.Reason)) { _hud.Toast(end.Reason, 6f); }
            Plugin.Log.LogInfo("Spectating ended: " + end.Reason);
            if (_ownSpectating)
            {
                _ownSpectating = false;
                RunDeferredDeath();
                return;
            }
            if (s != null && s.Spectating)
            {
                // With the phase at Done and no spectator, UpdateSession's Done branch calls
                // EndSession and LeaveToMenu once DoneUntil has passed.
                s.Phase = RacePhase.Done;
                s.ResultClosed = true;
                // A few seconds before the menu returns.
                s.DoneUntil = Time.unscaledTime + LeaveAfterEndSeconds;
            }
        }

        private void BeginWatching(RaceSession s)
        {
            // Called from OnWorldReady for a session that only watches. It follows WatchStart and
            // sets the phase to Spectating, which CheckBelowWorld requires before it will rebuild
            // the world again.
            _ownSpectating = false;
            s.Phase = RacePhase.Spectating;
            Plugin.Log.LogInfo("Spectating: the world is ready, following racer " + s.WatchStart + ".");
            _spectator = new Spectator(s, s.WatchStart, _firstPerson);
            _spectator.Enter();
            _watchedOutAt = -1f;
            _hud.Flash("SPECTATING", "", Hud.DeltaColor(0));
        }

        private void UpdateSpectator()
        {
            // Spectator logic for each frame: the out-or-finished clock, event replay, the
            // below-world check, and then mouse and key input unless a menu, the pause screen or
            // chat input has the input.
            Spectator s = _spectator;
            if (s == null) { return; }
            // Followed player out or finished: after a few seconds the leader is shown. Someone who
            // could be followed again resets the clock.
            Rival w = s.Watched;
            if (w != null && !w.IsOut && !w.Finished)
            {
                _watchedOutAt = -1f;
            }
            else if (_watchedOutAt < 0f)
            {
                _watchedOutAt = Time.unscaledTime;
            }
            else if (Time.unscaledTime - _watchedOutAt >= HoldOnOutSeconds)
            {
                Plugin.Log.LogInfo("Spectating: " + (w == null ? "the player followed is not known" : w.Name + " is out or finished") + "; following the leader.");
                // Worked through: the followed player goes out at t=10. The first frame stamps 10,
                // later frames wait, and the first frame at or after t=13 switches to the leader
                // and clears the clock.
                s.FollowLeaderIfOut();
                _watchedOutAt = -1f;
            }
            ReplayEvents();
            CheckBelowWorld(s);
            if (MenuUi.IsOpen || GameBridge.GamePaused || ChatInputBlock.Active) { return; }
            // A left click steps forward and a right click steps back. When both are pressed in
            // the same frame, the left click wins.
            int step = Input.GetMouseButtonDown(0) ? 1 : Input.GetMouseButtonDown(1) ? -1 : 0;
            if (step != 0 && !s.Next(step))
            {
                // Next returns false while switching is still on cooldown. CeilToInt rounds
                // SwitchWait up, so 0.2 s left reads as 1 s. ReloadAfterSeconds (1.5 s) serves
                // here only as the toast's duration.
                _hud.Toast("Switching again in " + Mathf.CeilToInt(s.SwitchWait) + " s.", ReloadAfterSeconds);
            }
            if (Input.GetKeyDown(RaceConfig.SpectateViewKey.Value))
            {
                s.ToggleView();
                // Stored in the static field so the next spectator starts in the same view.
                _firstPerson = s.FirstPerson;
            }
        }

        // The followed player can fall below all of this world's levels. Your own match only shows a
        // notice; when spectating someone else's, the world is built again where that player is.
        private void CheckBelowWorld(Spectator sp)
        {
            // Debounces BelowTheWorld with _belowWorldSince. The first frame below starts the
            // clock and, in your own match, shows the notice once. Only after ReloadAfterSeconds
            // of staying below does a watching session rebuild the world.
            RaceSession s = _session;
            if (s == null || !sp.BelowTheWorld())
            {
                _belowWorldSince = -1f;
                return;
            }
            if (_belowWorldSince < 0f)
            {
                _belowWorldSince = Time.unscaledTime;
                if (!s.Spectating)
                {
                    _hud.Toast(sp.WatchedName + " is too far behind to show in your world: follow someone else.", 5f);
                }
                return;
            }
            // Spectating your own match never reloads. Neither does a session whose phase has
            // already left Spectating, such as one in the middle of a reload.
            if (!s.Spectating || s.Phase != RacePhase.Spectating || Time.unscaledTime - _belowWorldSince < ReloadAfterSeconds)
            {
                return;
            }
            _belowWorldSince = -1f;
            Plugin.Log.LogInfo("Spectating: " + sp.WatchedName + " is below this world's levels; building it again.");
            ReloadWorld(s, sp);
        }

        // The world is built again to stand where the one watched is.
        internal void ReloadWorld(RaceSession s, Spectator sp)
        {
            // The watched racer is copied into WatchStart before the spectator is torn down, so
            // BeginWatching follows the same player in the new world.
            _hud.Toast("Loading the world again where " + sp.WatchedName + " is...", 5f);
            s.WatchStart = sp.Racer;
            sp.Exit();
            _spectator = null;
            // The new world replays every event again.
            s.PendingEvents.Clear();
            s.PendingEvents.AddRange(s.AllEvents);
            // Starting only matters if StartRun fails. On success StartRun moves the phase to
            // Loading, and OnWorldReady later calls BeginWatching.
            s.Phase = RacePhase.Starting;
            if (!StartRun()) { _hud.Toast("Could not find the Campaign gamemode.", Hud.DeltaColor(1), 5); }
        }

        // Returns true when the death becomes spectating instead: the death screen is held back
        // while the server is asked to let you watch the rest of your match.
        internal bool DeathBecomesSpectating(string type)
        {
            // The death goes through normally in practice, while spectating, outside Racing,
            // outside a match world or with the link down. AllowDeath is true only inside
            // RunDeferredDeath, so the re-issued death is not held back a second time.
            RaceSession s = _session;
            if (AllowDeath || s == null || s.Spectating || s.Practice
                || s.Phase != RacePhase.Racing || !RaceRules.InRaceWorld || !_link.Connected) { return false; }
            // Nobody left in the match to watch: the death screen is the end of the run.
            bool anyAlive = false;
            // A rival still counts as someone to watch if it is neither out nor finished.
            foreach (Rival r in s.Rivals.Values) { if (!r.IsOut && !r.Finished) { anyAlive = true; } }
            if (!anyAlive) { return false; }
            _deathType = type ?? "";
            // The death is recorded and reported to the server now, before any death screen. Only
            // the game's own screen waits, and _deathType is handed back to Die later.
            OnLocalDeath();
            // If no SpectateStart arrives within OwnSpectateWait, UpdateOwnSpectateWait shows the
            // death screen. For example, dying at t=100 releases it at t=104.
            _ownSpectateUntil = Time.unscaledTime + OwnSpectateWait;
            _link.Send(new SpectateRequest { OwnMatch = s.MatchId });
            return true;
        }

        private void UpdateOwnSpectateWait()
        {
            // Polled every frame; -1 means no wait is running.
            if (_ownSpectateUntil < 0f || Time.unscaledTime < _ownSpectateUntil) { return; }
            RunDeferredDeath();
        }

        private void RunDeferredDeath()
        {
            // The wait is cleared first so that neither the timer nor SpectateEnd can run the
            // death twice. Die is then called with the saved type while AllowDeath is raised, and
            // the finally block lowers AllowDeath even if Die throws.
            _ownSpectateUntil = -1f;
            CL_GameManager gm = CL_GameManager.gMan;
            // With no game manager there is no death screen to show, but the wait has already been
            // cleared.
            if (gm == null) { return; }
            AllowDeath = true;
            try { gm.Die(_deathType); }
            catch (Exception e) { Plugin.Log.LogWarning("The death screen could not be shown: " + e.Message); }
            finally { AllowDeath = false; }
        }

        internal ChatBox Chat { get { return _chat; } }

        private void Awake()
        {
            // Set in Awake rather than Start, so other components can reach the controller before
            // its first frame.
            Current = this;
        }

        private void Start()
        {
            // The link to the client lives here.
            _link = new EmbeddedLink("0.9.6", GameBridge.GameVersion());
            // Starts the link with the mod's and the game's version strings, then subscribes to
            // scene loads. OnDestroy undoes both.
            _link.Start();
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            // Releases everything the controller owns: it stops the link, destroys the ghosts and
            // both HUDs, closes chat, clears the freeze flags and ends the race rules.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (_link != null) { _link.Stop(); }
            DestroyGhosts(_session);
            _hud.Destroy();
            _chatHud.Destroy();
            _chat.Close();
            GameBridge.ClearFreezeFlags();
            RaceRules.End();
            if (Current == this) { Current = null; }
        }

        private void Update()
        {
            // The order matters. The link's transition is handled first, then the queued messages,
            // so the session logic further down sees this frame's updates.
            if (_link == null) { return; }
            EmbeddedClient.Update();
            bool up = _link.Connected;
            if (up != _linkWasUp)
            {
                _linkWasUp = up;
                // A dropped link clears the client status and, during a race, becomes a hold
                // through OnLinkLost.
                if (!up) { _clientStatus = null; OnLinkLost(); }
                else
                {
                    // Announce the other mods loaded besides this one. A link that drops and returns
                    // sends them again.
                    List<ModEntry> others = ModList.Loaded();
                    // LoadedMods.Split turns the list into one or more messages, and each one is
                    // sent in turn.
                    foreach (LoadedMods batch in LoadedMods.Split(others)) { _link.Send(batch); }
                    if (others.Count > 0)
                    {
                        Plugin.Log.LogInfo("Reported " + others.Count + (others.Count == 1 ? " other mod" : " other mods") + " to WKSR.");
                    }
                }
            }
            // At most 256 messages are handled per frame. The rest stay queued for the next frame,
            // which bounds the work after a burst.
            const int MaxMessages = 256;
            for (int i = 0; i < MaxMessages && _link.TryReceive(out Message message); i++)
            {
                // Each message is handled inside its own try, so a failing handler is logged and
                // the rest of the queue still runs.
                try { Handle(message); }
                catch (Exception e) { Plugin.Log.LogError("Failed to handle " + message.Type + ": " + e); }
            }
            Perf.Frame();
            // Everything between Perf.Start and Perf.Update is timed as the update cost.
            // LateUpdate times the HUD draw the same way.
            long uStart = Perf.Start();
            UpdateChat();
            HandleHotkeys();
            if (_session != null) { UpdateSession(_session); }
            UpdateSpectator();
            UpdateOwnSpectateWait();
            RaceGuarantees.Update();
            InventoryLayout.Update();
            MenuUi.Update();
            UpdateGhost();
            UpdateShots();
            Perf.Update(uStart);
        }

        /// <summary>
        /// Queued screenshots as pairs of due time and tag.
        /// </summary>
        private readonly System.Collections.Generic.List<KeyValuePair<float, string>> _shots
            = new System.Collections.Generic.List<KeyValuePair<float, string>>();

        // Screenshots of key moments while debugging from a log and screenshots alone.
        private void Shot(string tag, float delay)
        {
            // Nothing is queued unless the AutoScreenshots setting is on. The delay gives the HUD
            // time to show the moment before it is captured.
            if (RaceConfig.AutoScreenshots.Value)
            {
                _shots.Add(new KeyValuePair<float, string>(Time.unscaledTime + delay, tag));
            }
        }

        private void UpdateShots()
        {
            // Walks the list backwards so RemoveAt does not shift entries still to be visited.
            // Each due entry saves one PNG into WKRace-screenshots under the BepInEx root, named
            // by local time and tag, for example 142305-result.png.
            for (int i = _shots.Count - 1; i >= 0; i--)
            {
                if (Time.unscaledTime < _shots[i].Key) { continue; }
                string dir = Path.Combine(Paths.BepInExRootPath, "WKRace-screenshots");
                Directory.CreateDirectory(dir);
                ScreenCapture.CaptureScreenshot(Path.Combine(dir,
                    DateTime.Now.ToString("HHmmss") + "-" + _shots[i].Value + ".png"));
                _shots.RemoveAt(i);
            }
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update call of the frame, so the spectator camera is
            // placed and the HUD drawn from this frame's final state.
            long pStart = Perf.Start();
            if (_spectator != null) { _spectator.LateTick(); }
            _hud.Spectating = _spectator;
            _hud.Spectators = SpectatorsWatching;
            // The main HUD gets the whole picture. The chat HUD gets only the chat, with no
            // session, status or menu.
            _hud.Draw(_session, _chat, _clientStatus, _link != null && _link.Connected,
                GameBridge.InMenu, VersionMismatch());
            _chatHud.Draw(null, _chat, null, false, false, null);
            Perf.Hud(pStart);
        }

        private void UpdateSession(RaceSession s)
        {
            // A run that starts with cheats on is declared, not struck: the run goes on.
            if (RaceRules.InRaceWorld && !s.Cheated && CommandConsole.hasCheated
                && s.Phase != RacePhase.Done && !RaceConfig.CheatsAllowed)
            {
                // Cheated is set only once, and SendFinish sends it along with the finish.
                s.Cheated = true;
                _hud.Toast("Cheats detected: this run will be disqualified.", Hud.DeltaColor(1), 8);
            }
            // While held, starting, counting down and racing wait.
            if (s.Held)
            {
                UpdateHold(s);
                // Checked again after UpdateHold because the hold may have ended this frame. Other
                // phases, such as Banning, Loading, Finished and Done, keep running while held.
                if (s.Held && (s.Phase == RacePhase.Starting || s.Phase == RacePhase.Countdown
                               || s.Phase == RacePhase.Racing))
                {
                    return;
                }
            }
            switch (s.Phase)
            {
                case RacePhase.Banning:
                    UpdateBans(s);
                    break;
                case RacePhase.Starting:
                    // Auto-start tries once a second from the menu and keeps trying until StartRun
                    // finds the Campaign gamemode.
                    if (s.AutoStartPending && RaceConfig.AutoStartFromMenu.Value && GameBridge.InMenu
                        && _link.Connected && Time.unscaledTime >= _nextAutoStart)
                    {
                        _nextAutoStart = Time.unscaledTime + 1.0f;
                        if (StartRun()) { s.AutoStartPending = false; }
                    }
                    break;
                case RacePhase.Loading:
                    // Both the seed pass (WorldInitialized) and the game's own readiness are
                    // required. OnWorldReady clears WorldInitialized, so this fires once per world
                    // load.
                    if (s.WorldInitialized && GameBridge.IsWorldReady()) { OnWorldReady(s); }
                    break;
                case RacePhase.Waiting:
                    // Re-announce until the go arrives (covers reconnects mid-wait).
                    if (Time.unscaledTime >= _nextRetry)
                    {
                        _nextRetry = Time.unscaledTime + RetryInterval;
                        // MatchReady repeats every RetryInterval. OnWorldReady sets _nextRetry to
                        // 0, so the first repeat goes out on the next frame.
                        SendReady(s);
                        // The readiness check: keep asking until the server confirms.
                        if (s.ReadyPressed && !s.ReadyConfirmed)
                        {
                            _link.Send(new PlayerReady { MatchId = s.MatchId });
                        }
                    }
                    break;
                case RacePhase.Countdown:
                    // GO fires on the first frame at which the race clock is no longer negative.
                    if (s.RaceMs >= 0) { GoNow(s); }
                    break;
                case RacePhase.Racing:
                    // Time in the game's pause is tracked, except in practice.
                    if (!s.Practice && s.OnGameClock && RaceRules.InRaceWorld && GameBridge.GamePaused)
                    {
                        GameBridge.AddPausedTime(Time.unscaledDeltaTime);
                    }
                    // The first split is the starting level; ensure it was recorded.
                    if (s.MySplits.Count == 0 && CurrentLevel() is M_Level start) { AddSplit(s, start, isStart: true); }
                    SendState(s);
                    // Only party matches rank racers, and only every RankingInterval. A duel shows
                    // no place.
                    if (s.Party && Time.unscaledTime >= _nextRanking)
                    {
                        _nextRanking = Time.unscaledTime + RankingInterval;
                        UpdateRanking(s);
                    }
                    break;
                case RacePhase.Finished:
                    if (Time.unscaledTime >= _nextRetry)
                    {
                        _nextRetry = Time.unscaledTime + RetryInterval;
                        // The result is sent again every 2 s until the match result moves the
                        // phase to Done. A run ended with the end-run key has none to send.
                        if (s.Died) { SendDied(s); } else if (s.MyFinishMs >= 0) { SendFinish(s); }
                    }
                    break;
                case RacePhase.Done:
                    // Nothing ends while a spectator is active. Once DoneUntil passes, practice
                    // keeps its session and only closes the result, while a match ends its session
                    // and leaves the player in the current world.
                    if (_spectator == null)
                    {
                        // A spectated match leaves to the menu once the result has been shown.
                        if (s.Spectating && Time.unscaledTime >= s.DoneUntil)
                        {
                            EndSession();
                            GameBridge.LeaveToMenu();
                            break;
                        }
                        if (Time.unscaledTime >= s.DoneUntil)
                        {
                            if (s.Practice) { s.ResultClosed = true; }
                            else { EndSession(); }
                        }
                    }
                    break;
            }
        }

        // Every known player's ghost, ticked each frame; out players' ghosts are hidden. The local
        // player's camera is the reference.
        private void UpdateGhost()
        {
            // The colour is parsed only when the setting's text changes, not on every frame.
            if (_ghostColorText != RaceConfig.GhostColor.Value)
            {
                _ghostColorText = RaceConfig.GhostColor.Value;
                _ghostColor = RaceConfig.ParseGhostColor();
            }
            RaceSession s = _session;
            if (s == null) { return; }
            Spectator spectator = _spectator;
            // Ghosts show while racing with the ghost setting on, or at any phase while
            // spectating, and never outside a match world.
            bool live = ((RaceConfig.ShowGhost.Value && s.Phase == RacePhase.Racing) || spectator != null)
                        && RaceRules.InRaceWorld;
            ENT_Player local = ENT_Player.playerObject;
            foreach (Rival rival in s.Rivals.Values)
            {
                // The hands only exist for the one being watched, in first person.
                rival.Ghost.HandsOnly = spectator != null && spectator.FirstPerson
                                        && spectator.Racer == rival.Racer;
                // Every rival is ticked every frame. The visibility argument is false for rivals
                // who are out, and for everyone when not live.
                rival.Ghost.Tick(live && !rival.IsOut, _ghostColor, RaceConfig.GhostOpacity.Value,
                    local != null ? local.cam : null);
            }
        }

        private static void ClearGhosts(RaceSession s)
        {
            // Clear is used when the session lives on, for example when a result arrives or
            // players go out. DestroyGhosts below is used when the session itself is replaced or
            // torn down.
            if (s == null) { return; }
            foreach (Rival rival in s.Rivals.Values) { rival.Ghost.Clear(); }
        }

        private static void DestroyGhosts(RaceSession s)
        {
            if (s == null) { return; }
            foreach (Rival rival in s.Rivals.Values) { rival.Ghost.Destroy(); }
        }

        // Where you stand, and who you are comparing yourself against. Positions are decided by
        // distance along the route, and you are moving, so both are re-read a few times a second.
        private void UpdateRanking(RaceSession s)
        {
            // PlaceOf gives a 1-based place, which the rival index below relies on.
            System.Collections.Generic.List<RacerProgress> ranking = s.Ranking();
            int place = RaceSession.PlaceOf(ranking, s.YourRacer);
            _hud.SetPlace(place, ranking.Count, s.MyProgress().OnShortcut);
            // Second: your rival is who you are chasing. First: your rival is who is behind you.
            int rival = place >= 2 ? place - 2 : 1;
            // Compare is cleared when that index is past the end of the ranking, as in a ranking
            // of one, or when it lands on yourself.
            s.Compare = rival < ranking.Count && ranking[rival].Racer != s.YourRacer
                ? s.RivalFor((byte)ranking[rival].Racer)
                : null;
        }

        private void UpdateChat()
        {
            // Update returns the text submitted this frame, or null. A message submitted while the
            // link is down is dropped with a notice.
            string sent = _chat.Update(_chatHud.VirtualWidth, _chatHud.VirtualHeight);
            // The menu window waits out chat typing, and chat waits out the window.
            MenuQuiet.Update(_chat.Open || (MenuUi.IsOpen && GameBridge.InMenu));
            if (sent == null) { return; }
            if (_link == null || !_link.Connected)
            {
                _hud.Toast("WKSR is not running, so chat cannot be sent.", 4f);
                return;
            }
            _link.Send(new ChatSend { Text = sent });
        }

        private void OnModSettings(ModSettings settings)
        {
            // Clamped: a corrupted setting must not break the ghost opacity.
            float ghost = Mathf.Clamp01(settings.GhostOpacityPercent / 100f);
            if (Mathf.Abs(RaceConfig.GhostOpacity.Value - ghost) > 0.001f) { RaceConfig.GhostOpacity.Value = ghost; }
            // Shared keys are applied when sent.
            if (settings.Keys != null) { RaceConfig.ApplyKeys(settings.Keys); }
        }

        private void OnRoster(MatchRoster roster)
        {
            // Applies the server's roster to the open match. Your own entry only confirms
            // readiness; every other entry updates that racer's rival.
            RaceSession s = _session;
            if (s == null || s.MatchId != roster.MatchId) { return; }
            s.Roster = roster;
            // The seconds left become a local deadline. A negative value means there is no ready
            // deadline and stores -1.
            s.ReadyDeadline = roster.ReadySecondsLeft >= 0
                ? Time.unscaledTime + roster.ReadySecondsLeft : -1f;
            foreach (RosterEntry entry in roster.Racers)
            {
                if (entry.Racer == s.YourRacer)
                {
                    if (entry.Status == RacerStatus.Ready || entry.Status == RacerStatus.Racing)
                    {
                        s.ReadyConfirmed = true;
                    }
                    continue;
                }
                Rival rival = s.RivalFor(entry.Racer);
                bool wasOut = rival.IsOut;
                rival.Name = entry.Name;
                rival.Rating = entry.Rating;
                rival.Status = entry.Status;
                // Out and Left both record the race time at which the racer stopped.
                if (entry.Status == RacerStatus.Out || entry.Status == RacerStatus.Left)
                {
                    rival.OutMs = entry.TimeMs;
                }
                // FinishMs is taken only from the first Finished entry, so later rosters do not
                // overwrite it.
                if (entry.Status == RacerStatus.Finished && !rival.Finished)
                {
                    rival.Finished = true;
                    rival.FinishMs = entry.TimeMs;
                }
                // A player going out should disappear at once, not on the next snapshot.
                if (!wasOut && rival.IsOut) { rival.Ghost.Clear(); }
            }
        }

        private void Handle(Message message)
        {
            // Matches on the message's runtime type. A type that no case matches falls through and
            // does nothing, and ChatMessage has an empty case.
            switch (message)
            {
                case ClientStatus status:
                    _clientStatus = status;
                    break;
                case MatchFound found: OnMatchFound(found); break;
                case StartCountdown countdown: OnStartCountdown(countdown); break;
                case OpponentState state: OnOpponentState(state); break;
                case OpponentSplit split: OnOpponentSplit(split); break;
                case OpponentAttempt attempt: OnOpponentAttempt(attempt); break;
                case OpponentFinished finished: OnOpponentFinished(finished); break;
                case RacePaused paused: OnRacePaused(paused); break;
                case RaceResumed resumed: OnRaceResumed(resumed); break;
                case MatchResult result: OnMatchResult(result); break;
                case LastStanding last: OnLastStanding(last); break;
                case EndRun run:
                    // A server EndRun counts only while the match is decided and your run is still
                    // going.
                    if (_session != null && _session.MatchId == run.MatchId
                        && (_session.AfterWin || _session.LastStanding)
                        && _session.Phase == RacePhase.Racing)
                    {
                        EndRunAfterWin(_session);
                    }
                    break;
                case BanState banState: OnBanState(banState); break;
                case PracticeMark mark: _practiceMark = mark; break;
                case MatchRoster roster: OnRoster(roster); break;
                case ChatMessage _: break;
                case ModSettings modSettings: OnModSettings(modSettings); break;
                case VoiceActivity voice: _hud.SetVoice(voice); break;
                case ErrorMessage error:
                    _hud.Toast(error.Text, Hud.DeltaColor(1), 6f);
                    break;
                case SpectateStart spectateStart: OnSpectateStart(spectateStart); break;
                case SpectateEnd spectateEnd: OnSpectateEnd(spectateEnd); break;
                case SpectatorCount count: OnSpectatorCount(count); break;
                case OpponentEvent opponentEvent: OnOpponentEvent(opponentEvent); break;
            }
        }

        private void OnMatchFound(MatchFound found)
        {
            // Starts a new session or, for the match already open, treats the message as a
            // reconnect. A new match tears down any spectator and ghosts, resets bans and freeze
            // flags, applies a practice mark with the same id, and announces the kind of run.
            if (_session != null && _session.MatchId == found.MatchId)
            {
                // A reconnect of the same match: identical outcome, so just send the history again.
                if (!_session.Party)
                {
                    // A rejoin sends the match with a name that may have been blank.
                    _session.OpponentName = found.OpponentName;
                    _session.OpponentRating = found.OpponentRating;
                }
                // A rejoin asks for ready confirmation again, so the Waiting branch keeps sending
                // PlayerReady until a roster confirms it.
                if (_session.ReadyPressed) { _session.ReadyConfirmed = false; }
                ReplayRun(_session);
                return;
            }
            if (_spectator != null) { _spectator.Exit(); }
            _spectator = null;
            DestroyGhosts(_session);
            _session = new RaceSession(found);
            MenuUi.Close();
            RaceGuarantees.Rules = found.Rules;
            PracticeMark mark = _practiceMark;
            // The practice mark has to arrive before its MatchFound to apply. A mark for another
            // match id is ignored.
            if (mark != null && found.MatchId == mark.MatchId)
            {
                _session.Practice = true;
                _session.RankedSolo = mark.Ranked;
                _session.PracticeBestMs = mark.BestTimeMs;
                _session.PracticeBestFinished = mark.BestFinished;
                _session.PracticeBestLevels = mark.BestLevels;
            }
            // Bans from an earlier match do not carry over.
            ArtifactBans.Clear();
            GameBridge.ClearFreezeFlags();
            M_Gamemode campaign = GameBridge.FindCampaign();
            if (campaign != null) { RaceRules.Begin(campaign, found.Seed, found.Competitive); } // restrictions apply from game start
            if (_session.Segment != 0)
            {
                _hud.Toast(
                    Segments.Find(_session.Segment).Title + " segment on seed " + found.Seed
                    + (_session.RankedSolo ? ", for the leaderboard." : ", unranked.")
                    + " The clock stops at the end of the segment.", 7f);
            }
            else if (_session.RankedSolo)
            {
                _hud.Toast("Ranked solo run on seed " + found.Seed + ".", 6f);
            }
            else if (_session.Practice)
            {
                _hud.Toast("Unranked run on seed " + found.Seed
                    + (_session.PracticeBestMs >= 0 ? ", against your best (" + _session.PracticeBestText.ToLowerInvariant() + ")" : ""), 6f);
            }
            else if (found.Party)
            {
                _hud.Toast("Party match with " + found.PlayerCount + " players. " + RulesText.Describe(found.Rules) + ".", 6f);
            }
            else
            {
                _hud.Toast((found.Ranked ? "Match found vs " : "Friendly match vs ")
                    + found.OpponentName + " (" + found.OpponentRating + "). "
                    + RulesText.Describe(found.Rules) + ".", 6f);
            }
            Plugin.Log.LogInfo((_session.RankedSolo ? "Ranked solo run " : _session.Practice ? "Unranked solo run " : "Match ")
                + found.MatchId.ToString("N").Substring(0, 8) + " "
                + (found.Party ? "party of " + found.PlayerCount : "vs " + found.OpponentName)
                + ", seed " + found.Seed + ", rules " + found.Rules
                + (found.ResumeElapsedMs >= 0 ? " (resumed)" : ""));
            // Outside practice, a pending restart is dropped. In practice, a new match without
            // artifact bans starts its world at once; with bans, OnBanState starts it when they
            // are done.
            if (!_session.Practice)
            {
                _practiceRestartPending = false;
                return;
            }
            if (_practiceRestartPending && !found.ArtifactBans)
            {
                StartRestartedRun();
            }
        }

        // A restart once the new world is ready: bans done, nothing to roll for.
        private void StartRestartedRun()
        {
            // The flag is cleared before StartRun, so a failed start leaves no restart pending.
            _practiceRestartPending = false;
            if (!StartRun()) { _hud.Toast("Could not find the Campaign gamemode.", Hud.DeltaColor(1), 5); }
        }

        // The countdown announced ahead of the seeded start, sent once ready and loaded.
        private void OnStartCountdown(StartCountdown countdown)
        {
            // The go time is stored in any phase, so a countdown that arrives while loading is
            // kept. Only a session in Waiting switches to Countdown here.
            RaceSession s = _session;
            if (s == null || s.MatchId != countdown.MatchId) { return; }
            s.SetGoIn(countdown.MsUntilGo);
            if (s.Phase == RacePhase.Waiting)
            {
                s.Phase = RacePhase.Countdown;
                Shot("countdown", 1.5f);
            }
        }

        // The rival a message is about; in a duel always the one opponent.
        private static Rival RivalOf(RaceSession s, byte racer)
        {
            // Returns null with no session, and for your own racer in a party match. In a duel
            // every racer id maps to Primary, so the id on the message does not matter there.
            if (s == null || (racer == s.YourRacer && s.Party)) { return null; }
            return s.Spectating ? s.RivalFor(racer) : (s.Party ? s.RivalFor(racer) : s.Primary);
        }

        private void OnOpponentState(OpponentState state)
        {
            Rival rival = RivalOf(_session, state.Racer);
            // Attempt numbers order the messages. Older attempts are dropped, and a newer one
            // resets the rival before its state is stored and its ghost retargeted.
            if (rival == null || state.Attempt < rival.Attempt) { return; }
            if (state.Attempt > rival.Attempt) { rival.Reset(state.Attempt); }
            rival.Last = state;
            rival.LastTime = Time.unscaledTime;
            rival.Ghost.SetTarget(state);
        }

        private void OnOpponentSplit(OpponentSplit split)
        {
            RaceSession s = _session;
            Rival rival = RivalOf(s, split.Racer);
            if (rival == null || split.Attempt < rival.Attempt) { return; }
            if (split.Attempt > rival.Attempt) { rival.Reset(split.Attempt); }
            SplitRecord previous = rival.Find(split.Index);
            SplitRecord record = new SplitRecord
            {
                Index = split.Index, Level = split.Level, Region = split.Region, TimeMs = split.RaceTimeMs
            };
            // The split is stored even when it is a repeat. A split whose index and time match the
            // stored one is treated as a replay and goes no further, which keeps reconnect resends
            // silent.
            rival.SetSplit(record);
            if (previous != null && previous.TimeMs == split.RaceTimeMs) { return; } // replay
            if (s.Phase != RacePhase.Racing || split.Index <= 0) { return; } // not shown in other phases
            string levelKey = rival.KeyOf(record);
            if (s.Party)
            {
                // Shares the _nextRanking throttle with UpdateSession, so the place is refreshed
                // at most every 0.25 s.
                if (Time.unscaledTime >= _nextRanking)
                {
                    _nextRanking = Time.unscaledTime + RankingInterval;
                    UpdateRanking(s);
                }
                SplitRecord mine = FindMine(s, levelKey);
                // As the leader, you get a gap only when the racer who just split is your
                // comparison rival, the runner-up. The gap is their time minus yours: you at 61000
                // ms and them at 63500 ms gives +2500.
                if (mine != null && _hud.CurrentPlace == 1 && ReferenceEquals(s.Compare, rival))
                {
                    _hud.Gaps(new[] { new Hud.Gap(rival.Name + " (2nd)", split.RaceTimeMs - mine.TimeMs, true) },
                        GapSeconds);
                }
                return;
            }
            // Deliberately not saying how far ahead or behind they are: that would give away where
            // you stand. The comparison happens when you reach the same level.
            if (!s.HaveReached(levelKey))
            {
                _hud.Toast(rival.Name + " reached " + Labels.Level(split.Level) + " at " + RaceFormat.Time(split.RaceTimeMs, 2), 4f);
            }
        }

        private static SplitRecord FindMine(RaceSession s, string key)
        {
            // A linear search for your split with the same level key; null when you have not
            // reached that level.
            foreach (SplitRecord record in s.MySplits) { if (record.Key == key) { return record; } }
            return null;
        }

        private void OnOpponentAttempt(OpponentAttempt attempt)
        {
            Rival rival = RivalOf(_session, attempt.Racer);
            // Only a strictly higher attempt resets the rival. A repeated or late announcement is
            // ignored, so the toast shows once per reset.
            if (rival == null || attempt.Attempt <= rival.Attempt) { return; }
            rival.Reset(attempt.Attempt);
            rival.Ghost.Clear();
            _hud.Toast(rival.Name + " reset (attempt " + attempt.Attempt + ")", 5f);
        }

        private void OnOpponentFinished(OpponentFinished finished)
        {
            RaceSession s = _session;
            Rival rival = RivalOf(s, finished.Racer);
            // Finished is set only once, so a repeated finish is neither counted nor announced
            // again.
            if (rival == null || rival.Finished) { return; }
            rival.Finished = true;
            rival.FinishMs = finished.RaceTimeMs;
            rival.Status = RacerStatus.Finished;
            if (s.Party)
            {
                // The place counts every rival marked finished, this one included. For example,
                // with one rival already finished and your finish accepted, a second rival
                // finishing is announced as 3rd.
                int finishers = 0;
                foreach (Rival r in s.Rivals.Values) { if (r.Finished) { finishers++; } }
                // Counting yourself only once your finish has been accepted: a forfeit or a death
                // afterwards takes that finish back.
                if (s.MyFinishMs >= 0 && !s.Died
                    && (s.Phase == RacePhase.Finished || s.Phase == RacePhase.Done)) { finishers++; }
                _hud.Toast(rival.Name + " finished " + Standings.Ordinal(finishers) + " in "
                    + RaceFormat.Time(finished.RaceTimeMs, 2), 6f);
                return;
            }
            _hud.Toast(rival.Name + " finished in " + RaceFormat.Time(finished.RaceTimeMs, 2), Hud.DeltaColor(1), 8f);
        }

        private void OnRacePaused(RacePaused paused)
        {
            RaceSession s = _session;
            // A pause applies only to the open match while it is active. Repeated pause messages
            // refresh the hold, but only the first one logs and takes a screenshot. The last
            // argument tells Hold whether a race time came with the message, with -1 meaning none.
            if (s == null || s.MatchId != paused.MatchId || !s.IsActive) { return; }
            bool wasNew = !s.Held;
            s.Hold(paused.Reason, paused.SecondsLeft, paused.RaceTimeMs, paused.RaceTimeMs != -1);
            ApplyHold(s);
            if (wasNew) { Plugin.Log.LogInfo("Match paused: " + paused.Reason + " (" + paused.SecondsLeft + " s left)"); Shot("paused", 1.0f); }
        }

        // A pause is ending: the resume is scheduled. Without a hold, only the go time is set.
        private void OnRaceResumed(RaceResumed resumed)
        {
            RaceSession s = _session;
            if (s == null || s.MatchId != resumed.MatchId || !s.IsActive) { return; }
            // Without a hold, a resume with nothing left to wait for (MsUntilResume of 0 or less)
            // only updates the go time. With a hold, both times go to ScheduleResume, and
            // UpdateHold releases the hold later.
            if (!s.Held)
            {
                if (resumed.MsUntilResume <= 0)
                {
                    s.SetGoIn(resumed.MsUntilGo);
                }
                return;
            }
            s.ScheduleResume(resumed.MsUntilGo, resumed.MsUntilResume);
            Plugin.Log.LogInfo("Match resumes in " + resumed.MsUntilResume + " ms at " + RaceFormat.Time(Math.Max(0, s.HeldRaceMs), 2));
            Shot("resuming", 0.5f);
        }

        private void OnLinkLost()
        {
            RaceSession s = _session;
            // Only a race that has had its go and is not in Finished is held, so a run whose
            // result is still being resent is not frozen. The hold counts down the session's grace
            // period.
            if (s == null || !s.IsActive || !s.HasGo || s.Phase == RacePhase.Finished) { return; }
            s.Hold("Lost connection to the WKSR client", s.GraceSeconds, 0, false);
            ApplyHold(s);
            Plugin.Log.LogInfo("Match paused: lost the WKSR client.");
        }

        // Keeps the hold applied and releases it when it ends; a race in the match world thaws.
        private void UpdateHold(RaceSession s)
        {
            // Applied every frame because the world can become ready or be rebuilt during a hold.
            // When TryRelease reports the end of the hold, the world thaws only if the race is on
            // in a match world.
            ApplyHold(s);
            if (!s.TryRelease()) { return; }
            Plugin.Log.LogInfo("Match resumed at " + RaceFormat.Time(Math.Max(0, s.RaceMs), 2));
            if (s.Phase == RacePhase.Racing && RaceRules.InRaceWorld) { GameBridge.ThawWorld(); }
        }

        // Keeps the world frozen while a pause applies, in a ready match world while waiting,
        // counting down or racing.
        private static void ApplyHold(RaceSession s)
        {
            // Does nothing until the world is ready. The freeze is retried from UpdateHold and
            // OnWorldReady, so it is applied once the world exists.
            if (!s.Held || !RaceRules.InRaceWorld || !GameBridge.IsWorldReady()) { return; }
            if (s.Phase == RacePhase.Racing || s.Phase == RacePhase.Countdown || s.Phase == RacePhase.Waiting)
            {
                GameBridge.FreezeWorld();
            }
        }

        // After a reconnect, re-send the current attempt's route so far. The server drops
        // duplicates and each carries its attempt.
        private void ReplayRun(RaceSession s)
        {
            // Nothing is resent before the first attempt or outside Racing and Finished. Attempt 1
            // gets no AttemptStarted, matching BeginAttempt, which announces only restarts; the
            // splits follow in index order.
            if (!s.AttemptBegun || (s.Phase != RacePhase.Racing && s.Phase != RacePhase.Finished)) { return; }
            if (s.Attempt > 1)
            {
                _link.Send(new AttemptStarted { Attempt = s.Attempt, RaceTimeMs = s.AttemptStartMs });
            }
            foreach (SplitRecord split in s.MySplits)
            {
                _link.Send(new SplitReached
                {
                    Attempt = s.Attempt, Index = split.Index, Level = split.Level,
                    Region = split.Region, RaceTimeMs = split.TimeMs
                });
            }
            if (RaceConfig.Verbose)
            {
                Plugin.Log.LogDebug("Replayed attempt " + s.Attempt + " with " + s.MySplits.Count + " splits.");
            }
        }

        private void OnMatchResult(MatchResult result)
        {
            // Ends the match for this session. The exception is a result that asks to keep running
            // while you are still racing: then the result is stored, the end-or-continue prompt
            // opens for WinPromptSeconds, ghosts are cleared, and the session waits for
            // EndRunAfterWin.
            RaceSession s = _session;
            if (s == null || s.MatchId != result.MatchId) { return; }
            // The run is kept going after the win: keep the session and offer to end it.
            if (result.KeepRunning && s.Phase == RacePhase.Racing)
            {
                s.Result = result;
                s.AfterWin = true;
                s.PromptUntil = Time.unscaledTime + WinPromptSeconds;
                ClearGhosts(s);
                Plugin.Log.LogInfo("Match won: " + result.Reason + " The run goes on.");
                return;
            }
            s.AfterWin = false;
            s.LastStanding = false;
            // EndRaceMs freezes the race time shown with the result, with a negative value clamped
            // to 0.
            s.EndRaceMs = Math.Max(0, s.RaceMs);
            s.Result = result;
            s.Phase = RacePhase.Done;
            // The hold and any pending resume are dropped so that nothing freezes a match that is
            // over, and the world thaws.
            s.Held = false;
            s.ResumePending = false;
            s.DoneUntil = Time.unscaledTime + ResultSeconds;
            GameBridge.ThawWorld();
            ClearGhosts(s);
            Shot("result", 1.0f);
            Plugin.Log.LogInfo("Match over: " + result.Outcome + " - " + result.Reason);
        }

        // The last one still racing: the match is decided, but you may keep going.
        private void OnLastStanding(LastStanding last)
        {
            RaceSession s = _session;
            if (s == null || s.MatchId != last.MatchId || s.Phase != RacePhase.Racing) { return; }
            // Unlike AfterWin, no result has arrived yet. EndRunAfterWin sends EndRun and leaves
            // the session in Finished until the result comes.
            s.LastStanding = true;
            s.PromptUntil = Time.unscaledTime + WinPromptSeconds;
            Plugin.Log.LogInfo("Last one standing: the run goes on.");
        }

        // The player chose to end their run: the match result follows normally, and the session waits
        // on it (AfterWin) instead of going away.
        private void EndRunAfterWin(RaceSession s)
        {
            // EndRun is sent in both cases. For AfterWin the result has already arrived, so the
            // run concludes here. For last standing, the phase shows Finished until the
            // MatchResult moves it to Done.
            _link.Send(new EndRun { MatchId = s.MatchId });
            // A PromptUntil of 0 closes the end-or-continue prompt.
            s.PromptUntil = 0f;
            if (s.AfterWin)
            {
                ConcludeAfterWin(s); // the match result already arrived
            }
            else
            {
                s.Phase = RacePhase.Finished; // reflects it at once; the result follows
                _hud.Toast("Ending your run...", 3f);
            }
        }

        // The run went on past the match and is over now: the result screen stays until it is closed.
        private void ConcludeAfterWin(RaceSession s)
        {
            // Reaches the same end state as a normal MatchResult, using the result stored earlier.
            // Ghosts were already cleared when that result arrived.
            s.AfterWin = false;
            s.EndRaceMs = Math.Max(0, s.RaceMs);
            s.Phase = RacePhase.Done;
            s.Held = false;
            s.ResumePending = false;
            s.DoneUntil = Time.unscaledTime + ResultSeconds;
            GameBridge.ThawWorld();
            Shot("result", 1.0f);
        }

        private bool StartRun()
        {
            // Needs both a session and the Campaign gamemode. Most callers show the Campaign
            // notice when this returns false.
            RaceSession s = _session;
            M_Gamemode campaign = GameBridge.FindCampaign();
            if (s == null || campaign == null) { return false; }
            RaceRules.Begin(campaign, s.Seed, s.Competitive);
            RaceGuarantees.Rules = s.Rules;
            // Clear the resume flags so the run starts fresh.
            SetStatic(typeof(CL_SaveManager), "isSavedRun", false);
            SetStatic(typeof(CL_SaveManager), "loadSessionSaveOnLoad", false);
            GameBridge.ClearFreezeFlags();
            // WorldInitialized is reset so the Loading branch waits for OnWorldInitializing of the
            // new world, not a flag left over from the previous one.
            s.WorldInitialized = false;
            s.Phase = RacePhase.Loading;
            GameBridge.BeginSeededRun(campaign, s.Seed);
            return true;
        }

        // The seed pass, as the world initializes.
        public void OnWorldInitializing()
        {
            // InRaceWorld starts false and becomes true only once the session's seed is applied to
            // a Campaign world, so any other world is not treated as a match world.
            RaceRules.InRaceWorld = false;
            RaceSession s = _session;
            // With no session, or one that is Done, the race rules are removed for this world.
            if (s == null || s.Phase == RacePhase.Done)
            {
                RaceRules.End();
                return;
            }
            M_Gamemode campaign = CL_GameManager.gamemode;
            if (campaign == null || !string.Equals(campaign.gamemodeName, "Campaign", StringComparison.OrdinalIgnoreCase))
            {
                _hud.Toast("Matches are played on the Campaign gamemode.", Hud.DeltaColor(1), 6);
                return;
            }
            RaceRules.Begin(campaign, s.Seed, s.Competitive);
            RaceGuarantees.Rules = s.Rules;
            GameBridge.ApplySeed(s.Seed);
            RaceRules.InRaceWorld = true;
            GameBridge.ClearFreezeFlags(); // never carry a hold into a fresh world
            s.AutoStartPending = false;
            s.WorldInitialized = true;
            // A Finished session keeps its phase so its result keeps being resent. Every other
            // phase goes to Loading until OnWorldReady.
            if (s.Phase != RacePhase.Finished) { s.Phase = RacePhase.Loading; }
        }

        private void OnWorldReady(RaceSession s)
        {
            // Clearing WorldInitialized stops the Loading check from firing again for the same
            // world.
            s.WorldInitialized = false;
            if (s.Spectating) { BeginWatching(s); return; }
            int levelCount;
            // The fingerprint and the level count travel in MatchReady.
            s.WorldHash = GameBridge.WorldFingerprint(out levelCount);
            s.LevelCount = levelCount;
            Plugin.Log.LogInfo("World ready: " + levelCount + " levels, fingerprint " + s.WorldHash.ToString("X8"));
            RaceGuarantees.LogFirstLevel();
            // There are three cases. On the first arrival the world freezes and readiness is
            // reported. When the go has already passed, as on a rejoin after the start, the
            // attempt begins at once. Otherwise the world waits frozen in Countdown or Waiting.
            if (!s.ReadySent && !s.HasGo)
            {
                s.Phase = RacePhase.Waiting;
                GameBridge.FreezeWorld();
                _nextRetry = 0f;
                SendReady(s);
                // A positive ReadySeconds marks a match with a ready check, which the join key
                // answers through PressReady.
                if (s.ReadySeconds > 0) { Shot("ready-check", 2.0f); }
            }
            else if (s.HasGo && s.RaceMs >= 0)
            {
                BeginAttempt(s);
            }
            else
            {
                s.Phase = s.HasGo ? RacePhase.Countdown : RacePhase.Waiting;
                GameBridge.FreezeWorld();
            }
            ApplyHold(s); // re-apply if a server hold expired while we waited
        }

        private void GoNow(RaceSession s)
        {
            // Runs on the frame the countdown reaches zero. The flash title is the first that
            // applies of segment, ranked solo, unranked and match.
            GameBridge.ThawWorld();
            _hud.Flash(s.Segment != 0 ? s.SegmentLabel : s.RankedSolo ? "RANKED SOLO" : s.Practice ? "UNRANKED" : "MATCH STARTED", "GO!", Hud.DeltaColor(-1));
            BeginAttempt(s);
            Shot("racing", 5f);
            Shot("racing-later", 20f);
        }

        // Starts the run clock. A later attempt is announced to the server.
        private void BeginAttempt(RaceSession s)
        {
            // A second call on the same session counts as a restart: the attempt number goes up
            // and the server is told. The first call keeps the session's attempt and sends
            // nothing.
            bool restart = s.AttemptBegun;
            if (restart) { s.Attempt++; }
            s.AttemptBegun = true;
            s.Phase = RacePhase.Racing;
            // Splits, seen levels and the finish time belong to a single attempt, so they are
            // cleared here.
            s.ClearMySplits();
            s.SeenLevels.Clear();
            s.MyFinishMs = -1;
            // The game clock starts from the shared real race time.
            GameBridge.SetGameTime(Math.Max(0, s.RealMs));
            s.OnGameClock = true;
            s.AttemptStartMs = Math.Max(0, s.RaceMs);
            // Setting _nextState to 0 makes the first state message go out on the next Racing
            // frame.
            _nextState = 0f;
            if (restart) { _link.Send(new AttemptStarted { Attempt = s.Attempt, RaceTimeMs = s.AttemptStartMs }); }
            // The world may have finished loading before GO; record the current level as a split.
            if (CurrentLevel() is M_Level level) { AddSplit(s, level, isStart: true); }
        }

        public void OnLevelEntered(M_Level level)
        {
            // Game hook for entering a level. It counts only while racing in a match world.
            RaceSession s = _session;
            if (s == null || s.Phase != RacePhase.Racing || level == null || !RaceRules.InRaceWorld) { return; }
            AddSplit(s, level, isStart: false);
        }

        private void AddSplit(RaceSession s, M_Level level, bool isStart)
        {
            // SeenLevels holds instance ids, so re-entering a level adds no second split. So does
            // recording the start level from both BeginAttempt and UpdateSession.
            if (!s.SeenLevels.Add(level.GetInstanceID())) { return; } // entered this run
            // The index is the count before adding, so splits are numbered 0, 1, 2 and so on.
            // Index 0 is the starting level, which OnOpponentSplit does not announce. The region
            // prefers the subregion name, then the region name, and otherwise is empty.
            SplitRecord record = new SplitRecord
            {
                Index = s.MySplits.Count, Level = level.levelName,
                Region = level.subRegion != null ? level.subRegion.subregionName : (level.region != null ? level.region.regionName : ""),
                TimeMs = Math.Max(0, s.RaceMs)
            };
            s.AddMySplit(record);
            _link.Send(new SplitReached
            {
                Attempt = s.Attempt, Index = record.Index, Level = record.Level,
                Region = record.Region, RaceTimeMs = record.TimeMs
            });
            if (!isStart) { Shot("split", 0.8f); }
            if (!isStart && s.Party) { ShowPartyGaps(s, record); }
        }

        // Gaps against whoever is directly ahead, and against the race leader when that is someone
        // else, read at the level you just reached.
        private void ShowPartyGaps(RaceSession s, SplitRecord mine)
        {
            // The ranking is refreshed first so the place reflects this split, and the throttle is
            // pushed back. The leader (place 1) gets no gaps here.
            _nextRanking = Time.unscaledTime + RankingInterval;
            UpdateRanking(s);
            System.Collections.Generic.List<RacerProgress> ranking = s.Ranking();
            int place = RaceSession.PlaceOf(ranking, s.YourRacer);
            if (place <= 1) { return; }
            System.Collections.Generic.List<Hud.Gap> gaps = new System.Collections.Generic.List<Hud.Gap>();
            // ranking[place - 2] is the racer one place ahead; in 3rd, index 1 is the racer in
            // 2nd.
            Rival ahead = s.RivalFor((byte)ranking[place - 2].Racer);
            SplitRecord aheadSplit = ahead.FindAt(mine.Key);
            if (aheadSplit != null)
            {
                // A positive gap means you are behind: you at 65000 ms and them at 62000 ms gives
                // +3000.
                gaps.Add(new Hud.Gap(ahead.Name + " (" + Standings.Ordinal(place - 1) + ")",
                    mine.TimeMs - aheadSplit.TimeMs, false));
            }
            // The leader's gap is added only from 3rd place down, because in 2nd the racer ahead
            // is already the leader.
            if (place > 2)
            {
                Rival leader = s.RivalFor((byte)ranking[0].Racer);
                SplitRecord leaderSplit = leader.FindAt(mine.Key);
                if (leaderSplit != null)
                {
                    gaps.Add(new Hud.Gap(leader.Name + " (1st)", mine.TimeMs - leaderSplit.TimeMs, false));
                }
            }
            if (gaps.Count > 0) { _hud.Gaps(gaps.ToArray(), GapSeconds); }
        }

        public void OnLocalWin()
        {
            RaceSession s = _session;
            // Game hook for the win; ignored unless the session is racing.
            if (s == null || s.Phase != RacePhase.Racing) { return; }
            FinishRun(s, "FINISHED");
        }

        // A segment run ends when the segment's end button is pressed.
        public void OnButtonPressed(CL_Button button)
        {
            RaceSession s = _session;
            // Applies only to segment runs while racing, and only for the button that SegmentEnd
            // matches to this segment.
            if (s == null || s.Segment == 0 || s.Phase != RacePhase.Racing
                || !SegmentEnd.Is(button, Segments.Find(s.Segment))) { return; }
            Plugin.Log.LogInfo("Segment end reached: " + button.name + " pressed.");
            FinishRun(s, s.SegmentLabel + " FINISHED");
        }

        private void FinishRun(RaceSession s, string title)
        {
            // Read at the moment of the win.
            s.MyFinishMs = s.OnGameClock ? GameBridge.FinishTimeMs() : Math.Max(0, s.RaceMs);
            s.MyFinishRealMs = Math.Max(0, s.RealMs);
            s.Phase = RacePhase.Finished;
            // SendFinish goes out now, and the Finished branch resends it every RetryInterval
            // until the result arrives.
            _nextRetry = Time.unscaledTime + RetryInterval;
            SendFinish(s);
            _hud.Flash(title, RaceFormat.Time(s.MyFinishMs, 2), Hud.DeltaColor(-1));
            if (s.AfterWin) { ConcludeAfterWin(s); } // last one standing: this closes the run
        }

        public void OnLocalDeath()
        {
            RaceSession s = _session;
            if (s == null || s.Phase != RacePhase.Racing || !RaceRules.InRaceWorld || s.Held) { return; }
            s.Died = true;
            // The cause is empty when none was recorded. DeathText is looked up from it for the
            // flash and the log.
            s.DeathCause = Patches.LastDeathCause ?? "";
            s.DeathText = GameBridge.DeathText(s.DeathCause);
            s.MyFinishMs = Math.Max(0, s.RaceMs); // the death time is recorded
            s.Phase = RacePhase.Finished;
            _nextRetry = Time.unscaledTime + RetryInterval;
            SendDied(s);
            _hud.Flash(string.IsNullOrEmpty(s.DeathText) ? "YOU DIED" : s.DeathText,
                RaceFormat.Time(s.MyFinishMs, 2), Hud.DeltaColor(1));
            if (s.AfterWin) { ConcludeAfterWin(s); } // a last one standing who dies: the decided match is all there was
            Plugin.Log.LogInfo("Died at " + RaceFormat.Time(s.MyFinishMs, 2) + " (" + s.DeathCause + ": " + s.DeathText + ")");
        }

        // Decides whether the game's own restart goes ahead: spectators and matches refuse it, and
        // a practice run asks the server for a fresh one instead. Called from the UI patch.
        public bool AllowGameRestart()
        {
            RaceSession s = _session;
            // Returns true, letting the game's restart run, with no session, outside a match
            // world, and after a match is Done.
            if (s == null || !RaceRules.InRaceWorld) { return true; }
            if (s.Spectating || _spectator != null)
            {
                _hud.Toast("Spectating: there is no run of your own to restart.", 4f);
                return false;
            }
            if (s.Practice) { RequestPracticeRestart(s); return false; }
            if (s.Phase == RacePhase.Done) { return true; }
            _hud.Toast("Restarts are off in matches: one run, finish it or die trying. "
                + RaceConfig.ForfeitKey.Value + " twice forfeits.", Hud.DeltaColor(1), 5);
            return false;
        }

        // Asks the server for a fresh practice run; the run starts from the MatchFound that follows.
        private void RequestPracticeRestart(RaceSession s)
        {
            if (!_link.Connected)
            {
                _hud.Toast("WKSR is not connected, so the run cannot restart.", Hud.DeltaColor(1), 4f);
                return;
            }
            if (s.Phase == RacePhase.Banning)
            {
                _hud.Toast("Artifact bans first.", Hud.DeltaColor(1), 3f);
                return;
            }
            // The flag makes the next practice MatchFound start the run without a key press.
            _practiceRestartPending = true;
            _link.Send(new PracticeRestart { MatchId = s.MatchId });
            Plugin.Log.LogInfo("Restart requested for " + (s.RankedSolo ? "the ranked solo run" : "the unranked run")
                + " on seed " + s.Seed + ".");
            _hud.Toast("Restarting the run...", 3f);
        }

        private void EndSession()
        {
            // Leaves the player wherever they are; only the spectator, the ghosts and the world
            // freeze are undone.
            if (_spectator != null) { _spectator.Exit(); }
            _spectator = null;
            DestroyGhosts(_session);
            _session = null;
            GameBridge.ThawWorld();
        }

        private static void SetStatic(Type type, string field, object value)
        {
            // AccessTools.Field finds the field whatever its access modifier, and a static field
            // takes null as its target.
            FieldInfo info = AccessTools.Field(type, field);
            if (info != null) { info.SetValue(null, value); }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Chat closes on any scene load. Everything after this applies only to the main menu.
            _chat.Close();
            if (scene.name != "Main-Menu") { return; }

            RaceRules.InRaceWorld = false;
            GameBridge.ClearFreezeFlags();
            ClearGhosts(_session);

            RaceSession s = _session;
            if (s != null && s.Spectating)
            {
                // Watching another player's match: that is over with the world.
                if (_spectator != null) { _spectator.Exit(); }
                _spectator = null;
                // The server is told to stop only when the spectate has not already ended.
                if (s.Phase != RacePhase.Done) { _link.Send(new SpectateStop()); }
                _session = null;
                RaceRules.End();
                return;
            }
            if (_spectator != null) { _spectator.Exit(); _spectator = null; }
            if (s == null || s.Phase == RacePhase.Done)
            {
                _session = null;
                RaceRules.End();
                return;
            }
            // A match left part way through goes back to Starting so the join key can load it
            // again. Banning, Starting and Finished keep their phase, and Finished does so to keep
            // resending its result.
            if (s.Phase != RacePhase.Banning && s.Phase != RacePhase.Starting && s.Phase != RacePhase.Finished)
            {
                s.Phase = RacePhase.Starting;
                s.AutoStartPending = false;
                if (s.Practice)
                {
                    _hud.Toast("Back on the menu. Press " + RaceConfig.JoinKey.Value + " for a fresh practice run.", 8f);
                }
                else if (s.AttemptBegun)
                {
                    _hud.Toast("You left the match world, and restarts are off in matches. Press "
                        + RaceConfig.ForfeitKey.Value + " twice to forfeit.", Hud.DeltaColor(1), 10f);
                }
                else
                {
                    _hud.Toast("Back on the menu. Press " + RaceConfig.JoinKey.Value + " to rejoin the match.", 8f);
                }
            }
        }

        private void SendReady(RaceSession s)
        {
            // ReadySent makes OnWorldReady treat any later world for this session as a rejoin
            // rather than a first arrival.
            s.ReadySent = true;
            _link.Send(new MatchReady { MatchId = s.MatchId, WorldHash = s.WorldHash, LevelCount = s.LevelCount });
        }

        private void PressReady(RaceSession s)
        {
            if (!_link.Connected)
            {
                _hud.Toast("WKSR is not connected.", Hud.DeltaColor(1), 3f);
                return;
            }
            // Pushing _nextRetry out keeps the Waiting branch from sending a second PlayerReady
            // right after this one.
            s.ReadyPressed = true;
            _nextRetry = Time.unscaledTime + RetryInterval;
            _link.Send(new PlayerReady { MatchId = s.MatchId });
            _hud.Toast("Ready! The countdown starts when everyone is ready.", Hud.DeltaColor(-1), 3f);
        }

        private void SendDied(RaceSession s)
        {
            // Null cause or text becomes an empty string on the wire.
            _link.Send(new PlayerDied
            {
                Attempt = s.Attempt, RaceTimeMs = s.MyFinishMs,
                Cause = s.DeathCause ?? "", Text = s.DeathText ?? ""
            });
        }

        private void SendFinish(RaceSession s)
        {
            // Carries both clocks and the cheat flag set in UpdateSession.
            _link.Send(new PlayerFinished { Attempt = s.Attempt, RaceTimeMs = s.MyFinishMs, RealTimeMs = s.MyFinishRealMs, Cheated = s.Cheated });
        }

        private void SendState(RaceSession s)
        {
            if (Time.unscaledTime < _nextState || !_link.Connected) { return; }
            // A watched player sends state twice as often.
            _nextState = Time.unscaledTime + (SpectatorsWatching > 0 ? WatchedStateInterval : StateInterval);
            // Reused and sent synchronously, so the shared instance is safe.
            if (!GameBridge.TryReadPlayer(_stateMessage)) { return; }
            // The attempt and the clamped race time are stamped after the player has been read.
            _stateMessage.Attempt = s.Attempt;
            _stateMessage.RaceTimeMs = Math.Max(0, s.RaceMs);
            _link.Send(_stateMessage);
        }

        // Artifact bans: the server runs the draft and sends the whole state; picks go up from the keys.
        private void OnBanState(BanState state)
        {
            RaceSession s = _session;
            if (s == null || s.MatchId != state.MatchId) { return; }
            // Your turn is detected only on the change from not-your-turn, so the cursor resets
            // and the toast shows once per turn rather than on every state update.
            bool wasYourTurn = s.Bans != null && s.Bans.YourTurn;
            s.Bans = state;
            s.BansReceivedAt = Time.unscaledTime;
            // A pick that has been sent blocks further picks only until the next state arrives.
            s.BanPickSent = false;
            if (state.YourTurn && !wasYourTurn)
            {
                s.BanCursor = FirstBannable(state, 0, 1);
                _hud.Toast("Your turn to ban an artifact.", Hud.DeltaColor(-1), 4f);
            }
            if (!state.Done) { return; }
            // Finished bans are applied even outside Banning, for example after a rejoin. Only a
            // session in Banning moves to Starting and announces them.
            ArtifactBans.Set(state.Banned);
            if (s.Phase != RacePhase.Banning) { return; }
            s.Phase = RacePhase.Starting;
            if (s.Practice && _practiceRestartPending) { StartRestartedRun(); }
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            for (int i = 0; i < state.Banned.Count; i++)
            {
                // Banned and BannedBy are read as parallel lists, entry by entry.
                parts.Add(ArtifactBans.Label(state.Banned[i]) + " (" + state.BannedBy[i] + ")");
            }
            string banned = parts.Count == 0 ? "No artifacts banned." : "Banned: " + string.Join(", ", parts);
            _hud.Toast(banned, 8f);
            Plugin.Log.LogInfo("Artifact bans done. " + banned);
        }

        private void UpdateBans(RaceSession s)
        {
            // Re-announce the pool every few seconds until the server's state has one.
            if ((s.Bans == null || (!s.Bans.Done && s.Bans.Pool.Count == 0))
                && Time.unscaledTime >= s.NextBanReady && _link.Connected)
            {
                // A null pool sends nothing, and the next try is still 3 s away.
                System.Collections.Generic.List<string> pool = ArtifactBans.Pool();
                s.NextBanReady = Time.unscaledTime + 3f;
                if (pool != null)
                {
                    _link.Send(new BanReady
                    {
                        MatchId = s.MatchId,
                        Pool = new List<string>(pool)
                    });
                }
            }
            BanState bans = s.Bans;
            if (bans == null || bans.Done || !bans.YourTurn || s.BanPickSent || bans.Pool.Count == 0
                || ChatInputBlock.Active) { return; }
            int count = bans.Pool.Count;
            // Keys 1 to 9 map to pool indices 0 to 8, limited to the pool size. Larger pools are
            // reached with the arrow keys and Enter.
            for (int i = 0; i < NumberKeys.Length && i < count; i++)
            {
                if (Input.GetKeyDown(NumberKeys[i]) || Input.GetKeyDown(KeypadKeys[i]))
                {
                    PickBan(s, i);
                    return;
                }
            }
            if (Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Keypad0)
                || Input.GetKeyDown(KeyCode.Backspace))
            {
                SendBan(s, ""); // No ban
                return;
            }
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                s.BanCursor = FirstBannable(bans, s.BanCursor - 1, -1);
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                s.BanCursor = FirstBannable(bans, s.BanCursor + 1, 1);
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                PickBan(s, s.BanCursor);
            }
        }

        private void PickBan(RaceSession s, int index)
        {
            BanState bans = s.Bans;
            // A choice that is out of range or already banned is ignored without sending, so the
            // turn stays open.
            if (index < 0 || index >= bans.Pool.Count || bans.Banned.Contains(bans.Pool[index])) { return; }
            SendBan(s, bans.Pool[index]);
        }

        private void SendBan(RaceSession s, string item)
        {
            s.BanPickSent = true;
            _link.Send(new BanPick { MatchId = s.MatchId, Item = item });
        }

        private static int FirstBannable(BanState state, int from, int step)
        {
            // Steps from `from` in the direction of step and wraps both ways. The double modulo
            // keeps negatives in range: from -1 with 5 items gives ((-1 % 5) + 5) % 5 = 4. When
            // every item is banned it returns 0.
            int count = state.Pool.Count;
            for (int i = 0; i < count; i++)
            {
                int index = (((from + i * step) % count) + count) % count;
                if (!state.Banned.Contains(state.Pool[index])) { return index; }
            }
            return 0;
        }

        /// <summary>
        /// Paired index for index with KeypadKeys, so the main-row digit and the keypad digit pick
        /// the same item.
        /// </summary>
        private static readonly KeyCode[] NumberKeys =
        {
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
            KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9
        };
        private static readonly KeyCode[] KeypadKeys =
        {
            KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4, KeyCode.Keypad5,
            KeyCode.Keypad6, KeyCode.Keypad7, KeyCode.Keypad8, KeyCode.Keypad9
        };

        private void HandleHotkeys()
        {
            // While typing the keys are the writer's, not the mod's.
            if (_chat.Typing || ChatInputBlock.Active) { return; }
            // The chat key is ignored while the game's console is showing. Opening chat ends
            // hotkey handling for this frame.
            if (Input.GetKeyDown(RaceConfig.ChatKey.Value) && !CommandConsole.IsConsoleVisible())
            {
                _chat.OpenPanel();
                Shot("chat-typing", ReloadAfterSeconds);
                return;
            }
            if (MenuUi.Typing) { return; }
            // A text field has focus (typing e.g. an IP address): its own keys win.
            EventSystem es = EventSystem.current;
            GameObject sel = es != null ? es.currentSelectedGameObject : null;
            if (sel != null && sel.GetComponent<TMP_InputField>() != null) { return; }
            if (Input.GetKeyDown(RaceConfig.SplitsKey.Value))
            {
                RaceConfig.ShowSplits.Value = !RaceConfig.ShowSplits.Value;
            }
            if (Input.GetKeyDown(RaceConfig.GhostKey.Value))
            {
                RaceConfig.ShowGhost.Value = !RaceConfig.ShowGhost.Value;
                _hud.Toast("Ghost " + (RaceConfig.ShowGhost.Value ? "on" : "off"), 2f);
            }
            if (Input.GetKeyDown(RaceConfig.JoinKey.Value)) { OnJoinKey(); }
            if (Input.GetKeyDown(RaceConfig.ForfeitKey.Value)) { OnForfeitKey(); }
            RaceSession decision = _session;
            if (decision != null && (decision.AfterWin || decision.LastStanding)
                && decision.Phase == RacePhase.Racing)
            {
                // When the end and keep keys are set to Minus and Equals, keypad minus and keypad
                // plus also count.
                if (Input.GetKeyDown(RaceConfig.EndRunKey.Value)
                    || (RaceConfig.EndRunKey.Value == KeyCode.Minus && Input.GetKeyDown(KeyCode.KeypadMinus)))
                {
                    EndRunAfterWin(decision);
                }
                else if (Input.GetKeyDown(RaceConfig.KeepRunningKey.Value)
                         || (RaceConfig.KeepRunningKey.Value == KeyCode.Equals && Input.GetKeyDown(KeyCode.KeypadPlus)))
                {
                    // Only dismisses the prompt. The run goes on, and the end key still works
                    // while the match stays decided and the run is racing.
                    decision.PromptUntil = 0;
                }
            }
        }

        // The join key: readies up, starts the match run, or explains why it cannot. Cheats do not
        // block the race; they disqualify.
        private void OnJoinKey()
        {
            RaceSession sNow = _session;
            // Practice runs follow their own join-key rules in OnPracticeJoinKey.
            if (sNow != null && sNow.Practice) { OnPracticeJoinKey(sNow); return; }
            RaceSession s = _session;
            if (s == null || s.Phase == RacePhase.Done)
            {
                _hud.Toast("No active match. Open WKSR in the main menu to find one.", 4f);
                return;
            }
            if (s.Phase == RacePhase.Finished) { return; } // reporting your result
            if (s.Phase == RacePhase.Banning)
            {
                _hud.Toast("Artifact bans first. The match world loads when they are done.", Hud.DeltaColor(1), 3f);
                return;
            }
            // With a ready check, the first press reports ready and later presses only remind you
            // that you are waiting.
            if (s.Phase == RacePhase.Waiting && s.ReadySeconds > 0 && !s.ReadyPressed)
            {
                PressReady(s);
                return;
            }
            if (s.Phase == RacePhase.Waiting && s.ReadySeconds > 0)
            {
                _hud.Toast("You are ready. Waiting for the others.", 2f);
                return;
            }
            if (s.Phase == RacePhase.Countdown) { return; }
            if (s.Held)
            {
                _hud.Toast("The match is paused. You can restart once it resumes.", Hud.DeltaColor(1), 3f);
                return;
            }
            if (s.AttemptBegun)
            {
                // One attempt per player: mid-race or done alike, no restart screens.
                _hud.Toast("Restarts are off in matches: one run, finish it or die trying. "
                    + RaceConfig.ForfeitKey.Value + " twice forfeits.", Hud.DeltaColor(1), 4f);
                Plugin.Log.LogInfo("Restart key pressed during a match: restarts are off.");
                return;
            }
            // Before the run starts: from the menu one press starts it; elsewhere a second press
            // confirms leaving the current run.
            if (GameBridge.InMenu || Time.unscaledTime < _joinConfirmUntil)
            {
                _joinConfirmUntil = 0f;
                if (!StartRun()) { _hud.Toast("Could not find the Campaign gamemode.", Hud.DeltaColor(1), 5); }
            }
            else
            {
                // The first press away from the menu opens a window of ConfirmWindow seconds. For
                // example, pressing at t=50 and again before t=53 starts the run.
                _joinConfirmUntil = Time.unscaledTime + ConfirmWindow;
                _hud.Toast("Press " + RaceConfig.JoinKey.Value + " again to leave this run and join the match.", Hud.DeltaColor(1), 3f);
            }
        }

        // The practice run's join key: before the run it starts it, once begun it asks for a fresh
        // run. Outside the menu (and before the run ends) a second press confirms.
        private void OnPracticeJoinKey(RaceSession s)
        {
            if (s.Phase == RacePhase.Banning)
            {
                _hud.Toast("Artifact bans first. The world loads when they are done.", Hud.DeltaColor(1), 3f);
                return;
            }
            // A run that has not begun starts straight from the menu or on a confirmed second
            // press. A begun run restarts from the menu, after it has ended, or on a confirmed
            // second press.
            if (!s.AttemptBegun && (GameBridge.InMenu || Time.unscaledTime < _joinConfirmUntil))
            {
                _joinConfirmUntil = 0f;
                if (!StartRun()) { _hud.Toast("Could not find the Campaign gamemode.", Hud.DeltaColor(1), 5); }
                return;
            }
            if (s.AttemptBegun && (GameBridge.InMenu || s.Phase == RacePhase.Done || s.Phase == RacePhase.Finished
                || Time.unscaledTime < _joinConfirmUntil))
            {
                _joinConfirmUntil = 0f;
                RequestPracticeRestart(s);
                return;
            }
            _joinConfirmUntil = Time.unscaledTime + ConfirmWindow;
            _hud.Toast("Press " + RaceConfig.JoinKey.Value + " again for a fresh run.", 3f);
        }

        // A second press within the confirm window forfeits.
        private void OnForfeitKey()
        {
            RaceSession s = _session;
            if (s == null || s.Phase == RacePhase.Done) { return; }
            // A press inside the window acts and closes the window; any other press opens a new
            // window of ConfirmWindow seconds.
            if (Time.unscaledTime < _forfeitConfirmUntil)
            {
                _forfeitConfirmUntil = 0f;
                if ((s.AfterWin || s.LastStanding) && s.Phase == RacePhase.Racing)
                {
                    // The match is decided: the run just ends.
                    EndRunAfterWin(s);
                    return;
                }
                // PlayerForfeit carries no match id, and the session ends when the server's result
                // arrives.
                _link.Send(new PlayerForfeit());
                _hud.Toast(s.Practice ? "Ending the practice run..." : "Forfeiting...", Hud.DeltaColor(1), 4f);
            }
            else
            {
                _forfeitConfirmUntil = Time.unscaledTime + ConfirmWindow;
                _hud.Toast("Press " + RaceConfig.ForfeitKey.Value + (s.Practice
                    ? " again to end the practice run." : " again to forfeit the match."), Hud.DeltaColor(1), 3f);
            }
        }

        // A notice when the client and this mod cannot understand each other, so the mismatch is not
        // mistaken for WKSR still loading.
        private string VersionMismatch()
        {
            if (_link == null || !_link.Connected) { return null; }
            // The client's own notice wins over the local one.
            ClientStatus status = _clientStatus;
            if (status != null && status.Info != null && status.Info.StartsWith("VERSION MISMATCH", StringComparison.Ordinal))
            {
                return status.Info;
            }
            // SawUnreadable is the link's own flag that it received something it could not read.
            return _link.SawUnreadable
                ? "VERSION MISMATCH: this WK Race mod (0.9.6) cannot read what WKSR sends. Install the same version of both."
                : null;
        }

        private static M_Level CurrentLevel()
        {
            // Null when there is no loader or no current level. Callers test the result with a
            // type pattern, which skips null.
            WorldLoader loader = WorldLoader.instance;
            if (loader == null) { return null; }
            WorldLoader.LevelInfo info = loader.GetCurrentLevel();
            return info != null ? info.GetLevel() : null;
        }
    }
}
