using System;
using System.Collections.Generic;
using System.Linq;

namespace WKRace.Protocol
{
    // Drives a solo run: ban phase, then a race against the stored best's replay. Pure: the clock and the sending are handed in.
    //
    // Clocks: the race starts at the host's clock when MatchStart is sent; the replay is paced by the game
    // clock the Mod reports. A reported race time is capped at three times the host's elapsed time plus a second.
    public sealed class SoloHost
    {
        // The countdown is zero: GoServerTimeMs = the moment MatchStart is sent.
        public const int CountdownMs = 0;

        /// <summary>
        /// Each ban turn lasts twenty seconds and the player gets at most two; an unanswered turn
        /// counts as a skip.
        /// </summary>
        public const int BanTurnSeconds = 20, BanTurns = 2;

        // What the rival is called when racing your own best: your own race replayed, not an opponent.
        public const string BestName = "Your best";

        readonly Func<long> _now;
        readonly Action<Message> _send;
        readonly string _playerName;
        readonly int _rating;
        readonly List<string> _presetBans;
        readonly bool _ranked;

        enum Step { Banning, Preparing, Running, Done }
        Step _step;

        readonly SortedDictionary<int, SplitReached> _splits = new SortedDictionary<int, SplitReached>();
        readonly List<string> _banned = new List<string>();

        int _attempt = 1;
        long _goMs;                 // host-clock ms at which the race began
        /// <summary>
        /// Volatile because NoteGameTime may be called from a different thread than Tick; -1 means
        /// no clock has been reported, which holds the replay back.
        /// </summary>
        volatile int _gameMs = -1;  // the live game clock, if known; never guessed from packet arrival
        List<string> _pool;         // null until the client reports its pool
        int _banTurnsTaken;
        long _banDeadlineMs;
        /// <summary>
        /// Replay events are sent in order and never again, so this only moves forward within one
        /// run.
        /// </summary>
        int _replayIndex;           // first replay event not yet sent

        public SoloHost(int seed, MatchRules rules, string playerName, int rating, ISoloBest best,
            Func<long> now, Action<Message> send, IList<string> presetBans = null, bool ranked = false,
            string bestName = null, byte segment = 0)
        {
            _ranked = ranked;
            var segmentInfo = Segments.Find(segment);
            // A segment that has no artifacts drops both the resumed bans and the ban rule, which
            // leaves nothing to ban.
            if (segmentInfo != null && !segmentInfo.Artifacts)
            {
                presetBans = null;
                // The mask clears only the ban bit.
                rules &= ~MatchRules.ArtifactBans;
            }
            if (presetBans != null)
            {
                // Adopt the bans the client resumed with the way a duel does and skip the phase.
                rules |= MatchRules.ArtifactBans;
                // Empty names and duplicates are dropped and at most 16 are kept, the same limits
                // that apply to a pool reported by the client.
                _presetBans = presetBans.Where(b => !string.IsNullOrEmpty(b)).Distinct().Take(ProtocolConstants.MaxBanPool).ToList();
            }
            _playerName = playerName ?? "";
            _rating = rating;
            _now = now;
            _send = send;
            Best = best;
            Match = new MatchFound
            {
                MatchId = Guid.NewGuid(), Seed = seed,
                OpponentName = best != null ? (string.IsNullOrEmpty(bestName) ? BestName : bestName)
                                            : ranked ? "Ranked solo" : "Practice",
                OpponentRating = 0,
                Competitive = true, Attempt = 1,
                GraceSeconds = 60,
                Ranked = ranked,
                Rules = (rules & MatchRules.Ranked),
                Mode = MatchMode.Solo,
                YourRacer = 1, PlayerCount = 2, ReadySeconds = 0,
                Segment = segmentInfo != null ? segment : (byte)0
            };
        }

        public MatchFound Match { get; private set; }
        public ISoloBest Best { get; private set; }
        public bool Ranked => _ranked;
        public IList<string> Banned => _banned;
        public bool IsOver => _step == Step.Done;
        public bool BansDone => _step != Step.Banning;
        public bool Running => _step == Step.Running;
        public long GoMs => _goMs;

        public PracticeMark Mark() => new PracticeMark
        {
            MatchId = Match.MatchId,
            BestTimeMs = Best != null ? Best.EndMs : -1,
            BestFinished = Best != null && Best.Finished,
            BestLevels = Best != null ? Best.Levels : 0
        };

        public void Start()
        {
            // A run with no bans to show goes straight on.
            _step = Match.ArtifactBans ? Step.Banning : Step.Preparing;
            _send(Match);
            if (_presetBans != null)
            {
                // The resumed bans serve as the pool as well, so every pool entry ends up banned
                // and the phase closes at once.
                _pool = new List<string>(_presetBans);
                _banned.AddRange(_presetBans);
                FinishBans();
            }
        }

        public void OnMessage(Message message)
        {
            if (_step == Step.Done) return;

            if (message is BanReady ready) { OnBanReady(ready); return; }
            if (message is BanPick pick) { OnBanPick(pick); return; }
            if (message is MatchReady m) { OnReady(m); return; }
            if (message is SplitReached split)
            {
                // The replay handles the rival; this just records your own splits.
                if (_step == Step.Running && split.Attempt == _attempt) _splits[split.Index] = split;
                return;
            }
            if (message is AttemptStarted started)
            {
                // Only a higher attempt number counts, so a repeated or stale AttemptStarted
                // leaves the splits alone.
                if (_step == Step.Running && started.Attempt > _attempt) { _attempt = started.Attempt; _splits.Clear(); }
                return;
            }
            if (message is PlayerFinished fin) { OnFinished(fin); return; }
            if (message is PlayerDied died) { OnDied(died); return; }
            if (message is PlayerForfeit) { End(MatchOutcome.Aborted, -1, _ranked ? "Ranked solo run ended." : "Unranked run ended.", MatchEnd.Other); return; }
        }

        public void Tick()
        {
            var now = _now();
            // Once _pool is set the timer is live; before the client reports its pool, no turn can
            // run out.
            if (_step == Step.Banning && _pool != null && now >= _banDeadlineMs)
                NextBanTurn();   // no pick inside the timer is a skip, like the duel
            // The replay is paced only by a game clock the Mod has reported, never by the host
            // clock.
            if (_step == Step.Running && Best != null && _gameMs >= 0) Replay(_gameMs);
        }

        // The Mod reports its own game clock; replay pacing uses it directly (stamping with our clock would
        // add network and scheduling noise on both ends).
        public void NoteGameTime(int gameMs) { _gameMs = gameMs; }

        void OnBanReady(BanReady ready)
        {
            if (_step != Step.Banning) return;
            if (ready.MatchId != Match.MatchId) return;
            // A second BanReady is ignored, so the pool cannot change partway through the ban
            // phase.
            if (_pool != null) return;
            _pool = ready.Pool.Where(p => !string.IsNullOrEmpty(p)).Distinct().Take(ProtocolConstants.MaxBanPool).ToList();
            // If the pool is empty there is nothing to pick, and the ban phase finishes straight
            // away.
            if (_pool.Count == 0) { FinishBans(); return; }
            _banDeadlineMs = _now() + BanTurnSeconds * 1000L;
            SendBanState();
        }

        void OnBanPick(BanPick pick)
        {
            if (_step != Step.Banning) return;
            if (_pool == null) return;
            if (pick.MatchId != Match.MatchId) return;
            // An empty item is a deliberate skip: it uses up a turn without banning anything.
            if (pick.Item.Length > 0)
            {
                if (!_pool.Contains(pick.Item) || _banned.Contains(pick.Item)) return;
                _banned.Add(pick.Item);
            }
            NextBanTurn();
        }

        void NextBanTurn()
        {
            _banTurnsTaken++;
            // The phase ends after BanTurns turns, or earlier once every item in the pool is
            // banned.
            if (_banTurnsTaken >= BanTurns || _banned.Count >= _pool.Count)
            {
                FinishBans();
                return;
            }
            _banDeadlineMs = _now() + BanTurnSeconds * 1000L;
            SendBanState();
        }

        void FinishBans()
        {
            _step = Step.Preparing;
            SendBanState();
        }

        void SendBanState()
        {
            var done = _step != Step.Banning;
            _send(new BanState
            {
                MatchId = Match.MatchId,
                Pool = new List<string>(_pool ?? new List<string>()),
                Banned = new List<string>(_banned),
                BannedBy = _banned.Select(b => _playerName).ToList(),
                TurnName = done ? "" : _playerName,
                YourTurn = !done,
                SecondsLeft = done ? 0 : (int)Math.Max(0, (_banDeadlineMs - _now() + 999) / 1000),
                Done = done
            });
        }

        void OnReady(MatchReady ready)
        {
            if (_step != Step.Preparing) return;
            if (ready.MatchId != Match.MatchId) return;
            // GoMs is taken here, when MatchStart is sent, because the countdown is zero; Clamp
            // measures elapsed time from it.
            _goMs = _now();
            _step = Step.Running;
            _send(new MatchStart { MatchId = Match.MatchId, GoServerTimeMs = _goMs });
        }

        void OnFinished(PlayerFinished finished)
        {
            if (_step != Step.Running) return;
            if (finished.Attempt != _attempt) return;
            if (finished.Cheated) { End(MatchOutcome.Loss, -1, "Cheats were used, so this run does not count.", MatchEnd.Other); return; }
            // The time is clamped before it is compared with the best, so an inflated report
            // cannot become a new best.
            var time = Clamp(finished.RaceTimeMs);
            string detail;
            if (Best == null) detail = "Finished in " + RaceFormat.Time(time, 2) + (_ranked ? "." : ". Your first finish on this seed.");
            else if (!Best.Finished) detail = "Finished in " + RaceFormat.Time(time, 2) + ". Your first finish on this seed (your best so far was " + Best.Describe() + ").";
            else if (time < Best.EndMs) detail = "New best: " + RaceFormat.Time(time, 2) + ", " + RaceFormat.Delta(time - Best.EndMs, 2) + " on your old best.";
            else detail = "Finished in " + RaceFormat.Time(time, 2) + ", " + RaceFormat.Delta(time - Best.EndMs, 2) + " behind your best.";
            End(MatchOutcome.Win, time, detail, MatchEnd.Finish);
        }

        void OnDied(PlayerDied died)
        {
            if (_step != Step.Running) return;
            if (died.Attempt != _attempt) return;
            var time = Clamp(died.RaceTimeMs);
            // Only splits from the current attempt are in _splits, so levels counts the levels
            // reached in this attempt.
            var levels = _splits.Count;
            var where = levels == 0 ? "" : " in " + RaceFormat.LevelLabel(_splits.Values.Last().Level);
            var detail = (string.IsNullOrEmpty(died.Text) ? "You died" : died.Text.Trim()) + where
                + " after " + RaceFormat.Time(time, 2) + " (" + levels + (levels == 1 ? " level" : " levels") + ").";
            // The "furthest run" line only appears while the best is itself unfinished; a finished
            // best is just described.
            if (Best != null && !Best.Finished && levels > Best.Levels) detail += " Your furthest run on this seed yet.";
            else if (Best != null) detail += " Your best: " + Best.Describe() + ".";
            End(MatchOutcome.Loss, -1, detail, MatchEnd.Death);
        }

        // A reported time is capped at three times the host's elapsed time plus a second.
        int Clamp(int raceMs)
        {
            // Example: 10,000 ms after go the cap is 31,000 ms, and a report of 40,000 becomes
            // 31,000. The Max keeps a clock that went backwards from producing a negative.
            var elapsed = Math.Max(0L, _now() - _goMs);
            return (int)Math.Max(0L, Math.Min(raceMs, elapsed * 3L + 1000L));
        }

        public void GameClosed()
        {
            End(MatchOutcome.Aborted, -1, "White Knuckle closed.", MatchEnd.Other);
        }

        void End(MatchOutcome outcome, int timeMs, string reason, MatchEnd end)
        {
            // Only one MatchResult is ever sent, whether the run ends by a finish, a death, a
            // forfeit or the game closing.
            if (_step == Step.Done) return;
            // Rating is reported but not changed: a solo run sends the old rating as the new
            // rating.
            _step = Step.Done;
            _send(new MatchResult
            {
                MatchId = Match.MatchId, Outcome = outcome, YourTimeMs = timeMs,
                OpponentTimeMs = Best != null && Best.Finished ? Best.EndMs : -1,
                OldRating = _rating, NewRating = _rating,
                Reason = reason, End = end
            });
        }

        void Replay(long raceMs)
        {
            OpponentState last = null;
            var log = Best.Replay;
            // Log keys are race-time ms and are assumed to be in ascending order; the scan stops
            // at the first event still in the future.
            while (_replayIndex < log.Count && log[_replayIndex].Key <= raceMs)
            {
                var msg = log[_replayIndex++].Value;
                // Only the latest OpponentState from this pass is sent; any earlier positions it
                // replaces are dropped, while every other event is sent in order.
                if (msg is OpponentState state) last = state;
                else _send(msg);
            }
            if (last != null) _send(last);
        }
    }
}
