/*
 * Runs one race's life in the client view model: server messages (match found, start, result,
 * errors, pongs) and messages from the game mod, with each race report going either to a local
 * SoloHost for unranked solo runs or to the server link. OnMatchFound resets per-match state only
 * when the match id changes. OnMatchStart and SendCountdown turn the server's Go instant into a
 * countdown using the clock offset that OnPong keeps. OnMatchResult keeps the run's clip through
 * KeepRun, records the outcome and may reopen the match after a win. The shared flags
 * _matchActive, _practice, _rankedSolo, _recorder and _afterWin pick those routes, so the order in
 * which they are read and cleared matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WKRace.Protocol;

namespace WKRace.Client
{
    internal sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// A repeated MatchFound for the current match id refreshes only the labels and the game.
        /// Splits, the recorder, _started and _goServerMs survive, so a resend after the start can
        /// send the countdown again below.
        /// </summary>
        private void OnMatchFound(MatchFound found)
        {
            // Must be computed before _match is overwritten on the next line, or every message
            // would count as the same match.
            bool sameMatch = _match != null && _match.MatchId == found.MatchId;
            _match = found;
            _matchActive = true;
            _phase = ClientPhase.InMatch;
            QueueText = "";
            // Ranked solo needs both a Solo mode and no local SoloHost. A Solo-mode match run by a
            // SoloHost stays unranked.
            _rankedSolo = _practice == null && found.Mode == MatchMode.Solo;
            _lastWasRankedSolo = false;
            if (!sameMatch)
            {
                Splits.Clear();
                _myLevels.Clear();
                _oppLevels.Clear();
                _oppSplits.Clear();
                _oppFinished.Clear();
                _mySplits.Clear();
                _myDied = false;
                _roster = null;
                StandingsRows.Clear();
                _paused = null;
                _serverLost = false;
                _resumeServerMs = 0;
                _lastResult = null;
                _started = false;
                _goServerMs = 0;
                _gameMs = -1;
                // Attempts are numbered from 1, so a zero or negative attempt from the server
                // becomes 1.
                _attempt = Math.Max(1, found.Attempt);
                _banState = null;
                // Each new match gets a fresh clip recorder. KeepRun finishes it when the result
                // comes, and OnModThread and OnModMessage feed it meanwhile.
                _recorder = new RunRecorder(90);
                OfferReplay(null);
                BoardNoteText = "";
                // Remembered so that OnPracticeRestart accepts a restart from the game only for
                // matches that started with Solo set.
                _lastWasPractice = Solo;
                Raise("OppColumnText");
                Raise("ForfeitText");
                BansText = found.ArtifactBans ? "Artifact bans: waiting for both games" : "";
                HasResult = false;
                MatchState = found.ArtifactBans
                    ? "Artifact bans (in the game)"
                    : "Start your run in the game (F9 on the menu)";
                Raise("IsPartyMatch");
                Raise("ShowSplitTable");
            }
            HasMatch = true;
            LobbyText = "";

            // Versus line: who you race, or that the run is unranked.
            if (_practice != null)
            {
                // banked is true when a saved best exists but the opponent name differs from
                // SoloHost.BestName, meaning another player's run is the ghost. Racing your own
                // best gives "UNRANKED VS YOUR BEST", and no best at all gives "UNRANKED RUN".
                ISoloBest best = _practice.Best;
                bool banked = best != null && found.OpponentName != SoloHost.BestName;
                OpponentText = SegmentTag(found)
                    + (best == null
                        ? "UNRANKED RUN"
                        : banked ? "UNRANKED VS " + found.OpponentName.ToUpperInvariant() : "UNRANKED VS YOUR BEST");
                SeedText = "Seed " + found.Seed
                    + "  -  unranked" + (best != null
                        ? (banked ? "  -  their run " : "  -  best ") + best.Describe()
                        : _soloSeedTyped ? "  -  no best yet" : "  -  new seed on restart");
                // Logged only once per new match, and never when racing another player's saved
                // run.
                if (!sameMatch && !banked)
                {
                    Log("Unranked run on seed " + found.Seed
                        + (best != null ? ", against your best (" + best.Describe() + ")" : "") + ".");
                }
            }
            else if (_rankedSolo)
            {
                // Segment 0 marks a full run, which reads "RANKED SOLO". Any other segment gets
                // its tag and "RANKED".
                OpponentText = found.Segment != 0
                    ? SegmentTag(found) + "RANKED"
                    : "RANKED SOLO";
                SeedText = "Seed " + found.Seed + "  -  "
                    + RulesText.Describe(found.Rules).ToLowerInvariant() + "  -  ranked solo";
                if (!sameMatch)
                {
                    Log((found.Segment != 0
                        ? "Ranked " + Segments.Find(found.Segment).Title + " segment run"
                        : "Ranked solo run") + " on seed " + found.Seed
                        + ". A restart in the game gives a new seed.");
                }
            }
            else if (found.Party)
            {
                OpponentText = "PARTY MATCH  " + found.PlayerCount + " PLAYERS";
                SeedText = "Seed " + found.Seed + "  -  "
                    + RulesText.Describe(found.Rules).ToLowerInvariant() + "  -  unranked";
                if (!sameMatch)
                {
                    Log("Party match with " + found.PlayerCount + " players started. One life each, no restarts.");
                }
            }
            else
            {
                // The opponent's rating is left out in SteamMode.
                OpponentText = "VS " + found.OpponentName + (SteamMode ? "" : "  (" + found.OpponentRating + ")");
                SeedText = "Seed " + found.Seed + "  -  "
                    + RulesText.Describe(found.Rules).ToLowerInvariant()
                    + (found.Ranked ? "  -  ranked" : "  -  friendly (unranked)");
                Log("Match found against " + found.OpponentName + ".");
            }

            UpdateFindTitle();
            PushStatus();
            // With the mod connected, the practice mark goes out before the MatchFound. _started
            // can only be true here for the same match, after a start, so the countdown is sent
            // again. Without a mod, SendMatchToMod sends all of this once ModHello arrives.
            if (_mod.Connected)
            {
                MarkPractice();
                ToMod(found);
                if (_started)
                {
                    SendCountdown();
                }
            }
            else if (!GameLauncher.IsRunning())
            {
                Log("Start White Knuckle to play: LAUNCH GAME, or Start modded in your mod manager.");
            }
        }

        /// <summary>
        /// Ignores a start for no match or for another match id, so a late start from an older
        /// match cannot set the Go time.
        /// </summary>
        private void OnMatchStart(MatchStart start)
        {
            if (_match == null || _match.MatchId != start.MatchId)
            {
                return;
            }
            _goServerMs = start.GoServerTimeMs;
            _started = true;
            MatchState = "Countdown";
            SendCountdown();
        }

        // The mod counts down to the race's Go instant (clock offset applied).
        private void SendCountdown()
        {
            if (_match == null)
            {
                return;
            }
            long remaining = _goServerMs - ServerNow();
            ToMod(new StartCountdown
            {
                MatchId = _match.MatchId,
                MsUntilGo = (int)Math.Max(-1073741824L, Math.Min(1073741823L, remaining))
            });
        }

        /// <summary>
        /// Applies a match result. The order is: keep the clip, clear the solo and recorder state,
        /// update the rating and counters, build the headline, and possibly reopen the match for an
        /// after-win run.
        /// </summary>
        private void OnMatchResult(MatchResult result)
        {
            // The server may let the run go on after the result (never in a
            // solo run).
            bool keepRunning = result.KeepRunning && _matchActive && _practice == null && !_rankedSolo;

            // An unranked solo win with a time is noted as a cleared run.
            if (_practice != null && result.Outcome == MatchOutcome.Win && result.YourTimeMs >= 0)
            {
                // A match of null counts as segment 0.
                NoteRun(RunNote.Finished, _match != null ? _match.Segment : (byte)0);
            }
            _voice.ClearPositions();
            // These are copied before the clearing below, because the headline, the rating line
            // and Record still need to know whether this was a solo run. practice covers both
            // unranked and ranked solo.
            bool rankedSolo = _rankedSolo;
            bool practice = _practice != null || rankedSolo;
            // KeepRun reads _rankedSolo and _recorder, so it must run before the lines below clear them
            // and drop the recorder.
            bool keptNew = KeepRun(result, practice);
            _practice = null;
            _rankedSolo = false;
            _lastWasRankedSolo = rankedSolo;
            _recorder = null;
            Raise("ForfeitText");
            ToMod(result);
            _lastResult = result;
            _paused = null;
            _serverLost = false;
            _matchActive = false;
            TimerText = result.YourTimeMs >= 0 ? RaceFormat.Time(result.YourTimeMs, 2) : "";
            // Returns to Idle if the server link is up, otherwise Offline.
            _phase = _link == LinkState.Connected ? ClientPhase.Idle : ClientPhase.Offline;
            _started = false;

            // Only non-solo matches flagged Ranked count toward wins and losses. A match of null
            // counts as rated.
            bool countsRated = !practice && (_match == null || _match.Ranked);
            _rating = result.NewRating;
            if (countsRated && result.Outcome == MatchOutcome.Win) { _wins++; }
            else if (countsRated && result.Outcome == MatchOutcome.Loss) { _losses++; }

            string headline;
            // died means a loss by death with no finish time. A death that somehow carries a time
            // does not count.
            bool died = result.End == MatchEnd.Death && result.YourTimeMs < 0
                && result.Outcome == MatchOutcome.Loss;
            // Place above 0 marks a party result. Place 1 shows "1ST PLACE". Place 3 of 4 racers
            // shows Standings.Ordinal(3) in capitals plus " OF 4", with the Warn brush. Places 2
            // and 3 use Warn and later places use Muted.
            if (result.Place > 0)
            {
                headline = result.Place == 1
                    ? "1ST PLACE"
                    : Standings.Ordinal(result.Place).ToUpperInvariant() + " OF " + result.Standings.Count;
                ResultBrush = result.Place == 1 ? Theme.Good
                    : result.Place <= 3 ? Theme.Warn : Theme.Muted;
                ShowFinalStandings(result);
            }
            else switch (result.Outcome)
            {
                case MatchOutcome.Win:
                    // Ranked solo never shows NEW BEST. An unranked solo win shows it only when
                    // KeepRun saved the run as the seed's best.
                    headline = rankedSolo ? "FINISHED"
                        : practice ? (keptNew ? "NEW BEST" : "FINISHED") : "VICTORY";
                    ResultBrush = Theme.Good;
                    break;
                case MatchOutcome.Loss:
                    headline = practice
                        ? (died ? (keptNew && !rankedSolo ? "DIED - FURTHEST YET" : "DIED") : "NOT COUNTED")
                        : "DEFEAT";
                    ResultBrush = Theme.Bad;
                    break;
                default:
                    headline = practice ? "RUN ENDED" : "MATCH ABORTED";
                    ResultBrush = Theme.Warn;
                    break;
            }
            int delta = result.NewRating - result.OldRating;
            // Aborted matches and solo runs have no rating line, and party and friendly matches
            // say so. For example, old 1500 and new 1512 give "Rating 1500 > 1512 (+12)". A drop
            // to 1488 gives "(-12)", since the plus sign is only added for a delta of zero or
            // more.
            string ratingLine = result.Outcome == MatchOutcome.Aborted || practice ? ""
                : result.Place > 0 ? "   Party match: no rating change"
                : !countsRated ? "   Friendly match: no rating change"
                : "   Rating " + result.OldRating + " > " + result.NewRating
                    + " (" + (delta >= 0 ? "+" : "") + delta + ")";
            ResultText = headline + " - " + result.Reason + ratingLine;
            HasResult = true;
            RaiseSaveReplay();
            MatchState = "Finished";
            Log(headline + ": " + result.Reason);
            _lastStanding = false;
            // The state reset above is undone. _afterWin makes OnModMessage send later finish,
            // death, end and forfeit reports for this match id to the server, and EndAfterWin
            // closes the run there.
            if (keepRunning)
            {
                // The run goes on after the result: later finish and death
                // reports still go to the server.
                _afterWin = result.MatchId;
                Raise("ForfeitText");
                _matchActive = true;
                _started = true;
                _phase = ClientPhase.InMatch;
                MatchState = "Won - still running";
                ResultText = headline + " - " + result.Reason + ratingLine
                    + "   Your run goes on: in the game, " + KeyNames.Name(_keys.KeepRunning)
                    + " keeps running and " + KeyNames.Name(_keys.EndRun) + " ends it.";
                Log("Your run goes on; a finish still counts"
                    + (countsRated ? " for the 1v1 leaderboard." : "."));
            }
            // Recorded after the counters change, with countsRated standing in for the Ranked
            // flag.
            Record(result, countsRated, practice, keptNew, died, rankedSolo);
            Raise("RatingText");
            Raise("RecordText");
            UpdateFindTitle();
            PushStatus();
        }

        // Finishes the run's clip (a finished run or a death) and saves it if
        // it is the best for the seed. Returns whether it was kept.
        private bool KeepRun(MatchResult result, bool practice)
        {
            RunRecorder recorder = _recorder;
            if (recorder == null || _match == null || recorder.Cheated)
            {
                return false;
            }
            bool finished;
            int timeMs;
            if (result.YourTimeMs >= 0 && result.Outcome != MatchOutcome.Aborted)
            {
                finished = true;
                timeMs = result.YourTimeMs;
            }
            else if (result.End == MatchEnd.Death)
            {
                finished = false;
                timeMs = recorder.DiedMs >= 0 ? recorder.DiedMs : Math.Max(0, _gameMs);
            }
            else
            {
                return false;
            }
            try
            {
                RunRecording run = recorder.Finish(_match.Seed, timeMs, finished, !practice);
                run.Rules = _match.Rules;
                // An empty list is stored when the run had no completed artifact bans.
                run.Bans = LastBans() ?? new List<string>();
                run.Player = _welcomeName ?? _playerName ?? "";
                run.Version = BuildTag.ShortVersion(_version);
                // _rankedSolo is checked first because practice is also true for ranked solo runs.
                // Only a non-solo match falls back to Ranked1v1 or Friendly.
                run.Kind = _rankedSolo ? RunKind.RankedSolo
                    : practice ? RunKind.UnrankedSolo
                    : _match.Ranked ? RunKind.Ranked1v1 : RunKind.Friendly;
                run.Segment = _match.Segment;
                // The replay is offered even when the store does not keep the run.
                OfferReplay(run);
                bool kept = _practiceStore.SaveIfBest(run);
                // Only match runs are logged here. A solo run shows that it was kept through its
                // NEW BEST headline.
                if (kept && !practice)
                {
                    Log("Your run on seed " + _match.Seed + " is kept: RUN THIS SEED plays against it.");
                }
                return kept;
            }
            catch (Exception ex) when (ex is System.IO.IOException
                || ex is UnauthorizedAccessException)
            {
                Log("Could not keep the run for practice: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a RaceRecord for the session from the stored match and the result. It is appended
        /// to _records and put at the front of Recent, which keeps at most the 6 newest. It does
        /// nothing if no match is stored.
        /// </summary>
        private void Record(MatchResult result, bool ranked, bool practice, bool newBest,
            bool died, bool rankedSolo = false)
        {
            if (_match == null)
            {
                return;
            }
            var record = new RaceRecord
            {
                When = DateTime.Now,
                Opponent = _match.OpponentName,
                OpponentRating = _match.OpponentRating,
                Seed = _match.Seed,
                Ranked = ranked,
                Competitive = _match.Competitive,
                Outcome = result.Outcome,
                Reason = result.Reason,
                YourTimeMs = result.YourTimeMs,
                OpponentTimeMs = result.OpponentTimeMs,
                OldRating = result.OldRating,
                NewRating = result.NewRating,
                Splits = Splits.ToList(),
                Bans = _match.ArtifactBans ? BansSummary(_banState, "none") : null,
                Practice = practice,
                RankedSolo = rankedSolo,
                NewBest = newBest,
                Died = died,
                Place = result.Place,
                Racers = result.Standings.Count,
                Rules = RulesText.Describe(_match.Rules)
            };
            _records.Add(record);
            Recent.Insert(0, record);
            // For example, a seventh record inserted at index 0 pushes out the oldest, which is at
            // the end.
            while (Recent.Count > 6)
            {
                Recent.RemoveAt(Recent.Count - 1);
            }
            Raise("SessionText");
            Raise("HasRecent");
        }

        /// <summary>
        /// It does nothing while a match is still active. It clears only what is displayed; _match
        /// and _lastResult stay, so the game can still be sent the last result.
        /// </summary>
        private void DismissMatch()
        {
            if (_matchActive)
            {
                return;
            }
            HasMatch = false;
            HasResult = false;
            Splits.Clear();
            _myLevels.Clear();
            _oppLevels.Clear();
            MatchState = "";
            TimerText = "";
        }

        /// <summary>
        /// The checks are separate ifs, not a chain, so one error can touch several of them. For
        /// example, ModsNotApproved with "lobby" in its text sets both QueueText and LobbyText.
        /// </summary>
        private void OnServerError(ErrorMessage error)
        {
            Log("Server: " + error.Text);
            // A rate-limit error counts as a lobby error only when its text mentions a lobby.
            if (error.Code == ErrorCode.LobbyNotFound || error.Code == ErrorCode.LobbyUnavailable
                || error.Code == ErrorCode.LobbyBuildMismatch
                || error.Code == ErrorCode.LobbySettingsMismatch
                || (error.Code == ErrorCode.RateLimited && error.Text.Contains("lobby")))
            {
                LobbyText = error.Text;
            }
            if (error.Code == ErrorCode.SteamLinkRequired)
            {
                _phase = _link == LinkState.Connected ? ClientPhase.Idle : ClientPhase.Offline;
                QueueText = "Ranked needs your Steam account linked: start the game through Steam and it links by itself.";
                UpdateFindTitle();
                PushStatus();
            }
            if (error.Code == ErrorCode.ModsNotApproved)
            {
                // Only a running search is stopped. Being in a match or already idle is left as it
                // is.
                if (_phase == ClientPhase.Searching)
                {
                    _phase = _link == LinkState.Connected ? ClientPhase.Idle : ClientPhase.Offline;
                }
                QueueText = error.Text;
                if (error.Text.Contains("lobby"))
                {
                    LobbyText = error.Text;
                }
                UpdateFindTitle();
                PushStatus();
            }
            // A refused token may be retried from a fresh Steam link.
            if (error.Code == ErrorCode.BadToken && StartOverForSteam())
            {
                return;
            }
            if (error.Code == ErrorCode.VersionMismatch || error.Code == ErrorCode.BadToken
                || error.Code == ErrorCode.InvalidName || error.Code == ErrorCode.RegistrationLimited)
            {
                // The saved token is kept.
                if (_server != null)
                {
                    // The link is stopped and dropped. The status shown is kept in _refusedStatus.
                    _server.Stop();
                }
                _server = null;
                Status = error.Code == ErrorCode.InvalidName ? "Name refused"
                    : error.Code == ErrorCode.VersionMismatch ? "Update needed"
                    : error.Code == ErrorCode.RegistrationLimited ? "Sign-up limit" : "Refused by the server";
                _refusedStatus = Status;
                StatusBrush = Theme.Bad;
                Raise("IsOffline");
                // This reconnects only when the server welcomed a name that is not empty and
                // differs from the saved one. That name is saved and shown before ConnectToServer.
                if (error.Code == ErrorCode.InvalidName && !string.IsNullOrEmpty(_welcomeName)
                    && _welcomeName != _settings.Name)
                {
                    // The server welcomed a different name: keep that one and
                    // connect again.
                    _settings.Name = _welcomeName;
                    _settings.Save();
                    PlayerName = _welcomeName;
                    Log("Keeping the name " + _welcomeName + ".");
                    ConnectToServer();
                }
            }
        }

        // The clock offset comes from the lowest-latency of the last eight
        // samples.
        private void OnPong(Pong pong)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long rtt = now - pong.ClientTimeMs;
            if (rtt < 0 || rtt > 5000)
            {
                return;
            }
            _clockSamples.Add(new KeyValuePair<long, long>(rtt, pong.ServerTimeMs + rtt / 2 - now));
            if (_clockSamples.Count > 8)
            {
                _clockSamples.RemoveAt(0);
            }
            var best = _clockSamples[0];
            foreach (var sample in _clockSamples)
            {
                if (sample.Key < best.Key)
                {
                    best = sample;
                }
            }
            _offsetMs = best.Value;
        }

        /// <summary>
        /// Local UTC milliseconds moved onto the server clock. Until the first pong the offset is
        /// whatever _offsetMs holds.
        /// </summary>
        private long ServerNow()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _offsetMs;
        }

        // Messages from the mod arrive on the mod client's listen thread.
        private void OnModThread(Message message)
        {
            var state = message as PlayerState;
            if (state != null)
            {
                // High-rate packet: handled on this thread instead of the UI's.
                if (!_matchActive)
                {
                    return;
                }
                _gameMs = state.RaceTimeMs;
                SoloHost practice = _practice;
                if (practice != null)
                {
                    // A solo host gets the game time; the voice listener only follows the player
                    // outside solo runs.
                    practice.NoteGameTime(state.RaceTimeMs);
                }

                // The voice listener follows the player outside solo runs.
                if (practice == null)
                {
                    _voice.SetListener(state);
                }

                // The run's clip.
                RunRecorder recorder = _recorder;
                if (recorder != null)
                {
                    recorder.Add(message);
                }

                // Solo runs stay local; otherwise the state goes to the server.
                IServerLink server = _server;
                // A solo run's state never reaches the server.
                if (practice == null && server != null)
                {
                    server.Send(message);
                }
                return;
            }
            _ui.BeginInvoke(new Action(() => OnModMessage(message)));
        }

        /// <summary>
        /// On a disconnect the mod and game versions are cleared before the link-lost handling. The
        /// server is told the new game status either way.
        /// </summary>
        private void OnModConnection(bool connected)
        {
            if (!connected)
            {
                _modVersion = null;
                _gameVersion = null;
                if (_matchActive)
                {
                    Log("The game disconnected. The match is paused until it is back.");
                }
                OnGameLinkLost();
                OnGameModsGone();
            }
            IServerLink server = _server;
            if (server != null)
            {
                server.Send(new GameStatus { Connected = connected });
            }
            UpdateGameText();
        }

        // Race messages go to the brain you are racing: your own offline
        // opponent when alone, otherwise the server.
        private void ToHost(Message message)
        {
            if (_practice != null)
            {
                _practice.OnMessage(message);
            }
            else
            {
                IServerLink server = _server;
                if (server != null)
                {
                    server.Send(message);
                }
            }
        }

        /// <summary>
        /// The checks run in order, and each handled type returns. The after-win check comes first
        /// so that finish, death, end and forfeit reports from a continued run never reach the
        /// normal handlers below.
        /// </summary>
        private void OnModMessage(Message message)
        {
            // After a win the run goes on: finish, death and end reports go to
            // the server (a forfeit ends the run there), then the run ends here.
            if (_afterWin != Guid.Empty
                && (message is PlayerFinished || message is PlayerDied || message is EndRun
                    || message is PlayerForfeit))
            {
                IServerLink server = _server;
                if (server != null)
                {
                    // A forfeit after a win becomes an EndRun for the kept match id, so the server
                    // ends the run instead of taking a forfeit.
                    server.Send(message is PlayerForfeit
                        ? new EndRun { MatchId = _afterWin } : message);
                }
                EndAfterWin(message);
                return;
            }
            // Outside an after-win run, EndRun goes to the server with no match checks.
            if (message is EndRun)
            {
                // Forwarded straight to the server.
                _server?.Send(message);
                Log("Ending your run...");
                return;
            }
            // The mods the game has loaded.
            var loaded = message as LoadedMods;
            if (loaded != null)
            {
                OnGameMods(loaded);
                return;
            }
            var hello = message as ModHello;
            if (hello != null)
            {
                _modVersion = hello.ModVersion;
                _gameVersion = hello.GameVersion;
                // The mod's wire protocol version must match this client's.
                _modIncompatible = hello.ProtocolVersion != ProtocolConstants.ProtocolVersion;
                // Remember the last mod version seen.
                if (_settings.LastModVersion != hello.ModVersion)
                {
                    _settings.LastModVersion = hello.ModVersion;
                    _settings.Save();
                }
                // Only the short forms of the two versions are compared.
                if (BuildTag.ShortVersion(hello.ModVersion) != BuildTag.ShortVersion(_version))
                {
                    Log("The WK Race mod in your game is version " + hello.ModVersion + " but WKSR is " + _version
                        + ". Install the matching mod (Mod folder of the client package).");
                }
                UpdateGameText();
                Log("Game connected (mod " + hello.ModVersion + ").");
                PushStatus();

                // The player's mod settings, once per connection.
                ToMod(new ModSettings { GhostOpacityPercent = _settings.GhostOpacity });

                // A live match, or else the last result, goes to the game.
                if (_match != null && _matchActive)
                {
                    SendMatchToMod();
                }
                else if (_lastResult != null)
                {
                    ToMod(_lastResult);
                }
                return;
            }
            var keys = message as ModKeys;
            if (keys != null)
            {
                // The game's key bindings.
                OnModKeys(keys.Keys);
                return;
            }
            var ready = message as MatchReady;
            if (ready != null)
            {
                // Ready, split, attempt, finish and death reports outside an active match are
                // dropped.
                if (!_matchActive)
                {
                    return;
                }
                MatchState = Solo ? "Starting" : "Waiting for opponent";
                ToHost(ready);
                return;
            }
            var split = message as SplitReached;
            if (split != null)
            {
                if (!_matchActive)
                {
                    return;
                }
                // Splits are stored by index, so a repeated index replaces the earlier one.
                _mySplits[split.Index] = split;
                SetMySplit(split);
                RunRecorder recorder = _recorder;
                if (recorder != null)
                {
                    recorder.Add(split);
                }
                ToHost(split);
                return;
            }
            var playerReady = message as PlayerReady;
            if (playerReady != null)
            {
                // PlayerReady goes only to the server. A solo run ignores it.
                if (!_matchActive || _practice != null)
                {
                    return;
                }
                IServerLink server = _server;
                if (server != null)
                {
                    server.Send(playerReady);
                }
                return;
            }
            var chat = message as ChatSend;
            if (chat != null)
            {
                SendChat(chat.Text);
                return;
            }
            var attempt = message as AttemptStarted;
            if (attempt != null)
            {
                if (!_matchActive)
                {
                    return;
                }
                // A new attempt clears this player's times before the recorder and the host hear
                // of it.
                _attempt = attempt.Attempt;
                ClearMyTimes();
                RunRecorder recorder = _recorder;
                if (recorder != null)
                {
                    recorder.Add(attempt);
                }
                ToHost(attempt);
                return;
            }
            var finished = message as PlayerFinished;
            if (finished != null)
            {
                if (!_matchActive)
                {
                    return;
                }
                MatchState = "Finished - waiting for the result";
                _gameMs = finished.RaceTimeMs;
                RunRecorder recorder = _recorder;
                if (recorder != null)
                {
                    recorder.Add(finished);
                }
                ToHost(finished);
                return;
            }
            var died = message as PlayerDied;
            if (died != null)
            {
                if (!_matchActive)
                {
                    return;
                }
                _myDied = true;
                MatchState = Solo ? "You died" : "You died - waiting for the result";
                _gameMs = died.RaceTimeMs;
                RunRecorder recorder = _recorder;
                if (recorder != null)
                {
                    recorder.Add(died);
                }
                ToHost(died);
                return;
            }
            var restart = message as PracticeRestart;
            if (restart != null)
            {
                OnPracticeRestart(restart);
                return;
            }
            if (message is SpectateRequest || message is SpectateStop)
            {
                OnModSpectate(message);
                return;
            }
            var runEvent = message as RunEvent;
            if (runEvent != null)
            {
                // Run events go to a connected server that knows them, during a
                // live match or a ranked solo run, never from an unranked run.
                bool engaged = _spectateKnown && _server != null && _link == LinkState.Connected
                    && _practice == null && (_matchActive || _rankedSolo);
                if (engaged)
                {
                    _server.Send(runEvent);
                }
                return;
            }
            // Forfeits and artifact bans go to the host during a live match.
            var forfeit = message as PlayerForfeit;
            if (forfeit != null)
            {
                if (_matchActive)
                {
                    ToHost(forfeit);
                }
                return;
            }
            if (message is BanReady || message is BanPick)
            {
                if (_matchActive)
                {
                    ToHost(message);
                }
            }
        }

        // Everything the mod needs to know about the current match, sent when
        // the game connects during one.
        private void SendMatchToMod()
        {
            var found = new MatchFound
            {
                MatchId = _match.MatchId,
                Seed = _match.Seed,
                OpponentName = _match.OpponentName,
                OpponentRating = _match.OpponentRating,
                Competitive = _match.Competitive,
                TimeLimitSeconds = _match.TimeLimitSeconds,
                GraceSeconds = _match.GraceSeconds,
                Ranked = _match.Ranked,
                Attempt = _attempt,
                // How far the race has run when it has already started.
                ResumeElapsedMs = _started && ServerNow() >= _goServerMs
                    ? (int)(ServerNow() - _goServerMs) : -1,
                Rules = _match.Rules,
                Mode = _match.Mode,
                YourRacer = _match.YourRacer,
                PlayerCount = _match.PlayerCount,
                ReadySeconds = _match.ReadySeconds,
                Segment = _match.Segment
            };
            // The practice mark goes before the MatchFound, as in OnMatchFound.
            MarkPractice();
            ToMod(found);
            if (_banState != null)
            {
                ToMod(_banState);
            }
            if (_roster != null)
            {
                ToMod(_roster);
            }
            if (_started)
            {
                SendCountdown();
            }
            foreach (OpponentSplit opponent in _oppSplits.Values)
            {
                ToMod(opponent);
            }
            foreach (OpponentFinished opponent in _oppFinished.Values)
            {
                ToMod(opponent);
            }
            // The pause state too.
            SendPauseState();
        }

        // Tells the mod when the match is an unranked or a ranked solo run.
        private void MarkPractice()
        {
            if (_practice != null)
            {
                ToMod(_practice.Mark());
            }
            else if (_rankedSolo && _match != null)
            {
                ToMod(new PracticeMark { MatchId = _match.MatchId, Ranked = true });
            }
        }

        // A restart from the game: a ranked solo run asks the server for a new
        // run; an unranked run starts again, on the same seed if one was typed.
        private void OnPracticeRestart(PracticeRestart restart)
        {
            if (_match == null || restart.MatchId != _match.MatchId || !_lastWasPractice)
            {
                return;
            }

            // No new solo run while searching or in a lobby.
            if (!_matchActive && (_phase == ClientPhase.Searching || _hasLobby))
            {
                Log("Restart ignored: you are " + (_hasLobby ? "in a lobby" : "searching for a 1v1")
                    + ". Leave it first to start another solo run.");
                return;
            }

            // A ranked solo run restarts through the server, which deals the
            // new seed.
            if (_rankedSolo || _lastWasRankedSolo)
            {
                // A ranked solo run that is still marked but no longer active ignores restarts.
                // After one has ended, _lastWasRankedSolo allows a new run, which needs the mod
                // check that a first start does.
                if (_rankedSolo && !_matchActive)
                {
                    return;
                }
                if (_server == null || _link != LinkState.Connected)
                {
                    Log("Not connected to the match server: press START under RANKED, SOLO once it is back.");
                    return;
                }
                // A new ranked solo run after the last one ended needs the
                // mods allowed, same as the first start.
                if (!_rankedSolo && !RankedModsAllowed("Ranked solo runs"))
                {
                    return;
                }
                Log(_rankedSolo
                    ? "Ranked solo run restarted: a new seed is on its way."
                    : "Ranked solo: a new run on a new seed is on its way.");
                // The server sends a new MatchFound, which makes a new recorder, so the old clip
                // is dropped here.
                _recorder = null;
                _server.Send(restart);
                return;
            }

            // A typed seed is kept; otherwise the new run gets a new seed.
            int? seed = _soloSeedTyped ? _match.Seed : (int?)null;
            List<string> presetBans = LastBans();
            // The new run plays on the rules this one played on.
            MatchRules rules = _match.Rules;
            if (_practice != null)
            {
                Log(seed.HasValue
                    ? "Unranked run restarted on the same seed."
                    : "Unranked run restarted on a new seed.");
            }
            byte runSegment = _match.Segment;
            // _matchActive and _phase must be reset before StartPractice, whose guard refuses to
            // start during a match.
            NoteRun(RunNote.Restarted, runSegment);
            _practice = null;
            _recorder = null;
            _matchActive = false;
            _started = false;
            _phase = _link == LinkState.Connected ? ClientPhase.Idle : ClientPhase.Offline;
            StartPractice(seed, presetBans, rules, false, runSegment);
        }

        // The artifact bans of the current run (null when it had none done).
        private List<string> LastBans()
        {
            if (_match == null || !_match.ArtifactBans
                || _banState == null || !_banState.Done)
            {
                return null;
            }
            return new List<string>(_banState.Banned);
        }

        /// <summary>
        /// Starts a local unranked run with a SoloHost. It refuses during a match or with
        /// unapproved mods, leaves any search or lobby, and picks the ghost: a saved opponent's run
        /// on the same seed and segment, or else your own stored best.
        /// </summary>
        private void StartPractice(int? seed, List<string> presetBans = null,
            MatchRules? rules = null, bool fromBox = false, byte segment = 0)
        {
            // Nothing starts a practice run during a match.
            if (_phase == ClientPhase.InMatch || _matchActive)
            {
                return;
            }
            if (!SoloModsAllowed())
            {
                Log("Your game has mods that are not approved (" + UnapprovedNames()
                    + "). Tick ALLOW UNAPPROVED MODS under UNRANKED, SOLO UNRANKED to run with them.");
                return;
            }
            // A start from the box drops a saved opponent's run.
            if (fromBox)
            {
                _soloAgainst = null;
            }

            // From the box a player types a whole seed; leaving it blank rolls
            // a new one.
            if (!seed.HasValue && fromBox)
            {
                // The box is trimmed and parsed as an invariant integer. For example, " 42 " gives
                // 42, "4.2" is refused with a log line, and a blank box falls through to a random
                // seed.
                string typed = (_practiceSeed ?? "").Trim();
                if (typed.Length > 0)
                {
                    int entered;
                    if (!int.TryParse(typed, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out entered))
                    {
                        Log("A seed is a whole number (or leave the box blank for a random one).");
                        return;
                    }
                    seed = entered;
                }
            }

            _soloSeedTyped = seed.HasValue;
            // When no seed is given, Random.Next picks one from 1 to 99,999,999, because its upper
            // bound is exclusive.
            int matchSeed = seed ?? new Random().Next(1, 100000000);
            if (_phase == ClientPhase.Searching)
            {
                _server?.Send(new QueueLeave());
                QueueText = "";
                Log("Stopped searching for a match.");
            }
            // A solo run leaves the lobby.
            if (_hasLobby)
            {
                CancelLobby();
                Log("Left the lobby for a solo run.");
            }
            // A solo run answers no invites.
            _pendingJoin = 0;

            // A saved opponent's run on this seed plays back against you;
            // otherwise you race your own saved best for the seed.
            RunRecording saved = _soloAgainst != null && _soloAgainst.Seed == matchSeed
                && _soloAgainst.Segment == segment ? _soloAgainst : null;
            if (saved == null)
            {
                _soloAgainst = null;
            }
            string name = _welcomeName ?? _playerName ?? "";
            // The run is labelled with its player only when that name is set and differs from
            // yours, ignoring case.
            string against = saved != null && !string.IsNullOrEmpty(saved.Player)
                && !string.Equals(saved.Player, name, StringComparison.OrdinalIgnoreCase)
                    ? saved.Player : null;
            RunRecording best = saved ?? _practiceStore.Load(matchSeed, segment);
            // The host reads the clock through ServerNow and sends its messages through Dispatch.
            _practice = new SoloHost(matchSeed, rules ?? PracticeRules.Rules, name, _rating, best,
                ServerNow, Dispatch, presetBans, false, against, segment);
            Raise("ForfeitText");
            _practice.Start();
        }

        // Opens the bug report with the session log and a few facts about this
        // setup.
        private void ReportBug()
        {
            // The saved token is decoded from Base64. If it does not decode, or its length is not
            // TokenLength, it is left out.
            byte[] token = null;
            try
            {
                if (!string.IsNullOrEmpty(_settings.Token))
                {
                    token = Convert.FromBase64String(_settings.Token);
                }
            }
            catch (FormatException)
            {
                // A bad saved token just means the report goes unsigned.
            }
            if (token != null && token.Length != ProtocolConstants.TokenLength)
            {
                token = null;
            }
            // Nothing opens if no handler is attached.
            var openReport = OpenBugReport;
            if (openReport == null)
            {
                return;
            }
            openReport(new BugReportContext
            {
                Url = _endpoint.ReportUrl,
                PlayerId = _settings.PlayerId,
                Token = token,
                Info = string.Join("\n", new[]
                {
                    "WKSR " + _version,
                    "Build " + MyBuildTag(),
                    "Mod " + (_modVersion ?? "not connected"),
                    "Game " + (GameLauncher.IsRunning() ? "running" : "not running"),
                    "Windows " + Environment.OSVersion.Version
                }),
                SessionLog = BuildExport
            });
        }

        // The hosted privacy notice, in the browser. (A custom endpoint has no
        // notice of its own.)
        private void OpenPrivacy()
        {
            // Returns at once for a custom endpoint. Failures to open the browser are only logged.
            if (_endpoint.Custom)
            {
                return;
            }
            try
            {
                UnityEngine.Application.OpenURL("https://" + _endpoint.Host + "/privacy");
            }
            catch (Exception ex)
            {
                Log("Could not open your browser for the privacy notice: " + ex.Message);
            }
        }

        // Ask the server for the sign-in page, only while connected.
        private void StartSteamLink()
        {
            // Does nothing unless the server link exists and is connected.
            if (_server == null || _link != LinkState.Connected)
            {
                return;
            }
            _server.Send(new SteamLinkStart());
            SteamStatus = "Opening Steam...";
        }

        // The server's sign-in page: opened in the browser once it is checked
        // to be Steam's.
        private void OnSteamLinkUrl(SteamLinkUrl link)
        {
            // Opens the link only if SteamLinks accepts it as a Steam OpenID page. UseShellExecute
            // lets the system's default handler open the address.
            if (!SteamLinks.IsSteamOpenIdPage(link.Url))
            {
                Log("Ignored a link that is not Steam's.");
                return;
            }
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.Url)
                {
                    UseShellExecute = true
                });
                SteamStatus = "Continue in your browser...";
                Log("Steam opened in your browser to link your account.");
            }
            catch (Exception ex)
            {
                SteamStatus = "Could not open the browser";
                Log("Could not open your browser to link Steam: " + ex.Message);
            }
        }
    }
}
