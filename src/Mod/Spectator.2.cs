using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WKRace.Protocol;
using static WKRace.Mod.GameBridge;

namespace WKRace.Mod {
    // Spectating a race.
    //
    // The actual player object is moved: it is locked, made invulnerable, put in
    // noclip and its hands are hidden, and every frame its body is placed so that
    // the camera sits at the watched racer's eye. The view is either the racer's
    // own (first person) or an orbit around them that is pulled in when scenery
    // is in the way.
    internal sealed class Spectator {
        private const float MinDistance = 1.5f;
        private const float MaxDistance = 12f;
        private const float OrbitSpeed = 3f;
        /// <summary>
        /// Seconds of unscaled time, so pausing or slowing the game does not stop the cooldown.
        /// </summary>
        public const float SwitchCooldown = 3f;

        private readonly RaceSession _session;
        private byte _racer;
        private bool _firstPerson;
        private float _orbitYaw;
        private float _orbitPitch = 15f;
        private float _distance = 4f;
        private bool _bodyReady;
        private Vector3 _camRest;
        private readonly List<Renderer> _hiddenHands = new List<Renderer>();
        /// <summary>
        /// Starts one cooldown in the past, so the first switch is allowed straight away.
        /// </summary>
        private float _lastSwitch = -SwitchCooldown;
        private const float BelowWorldMargin = 10f;

        // The player's camera pitch field, found by name; null when it is missing.
        private static readonly AccessTools.FieldRef<ENT_Player, float> CamY = SafeRef("camY");

        private static AccessTools.FieldRef<ENT_Player, float> SafeRef(string name) {
            try { return AccessTools.FieldRefAccess<ENT_Player, float>(name); } catch (Exception) { return null; }
        }

        public Spectator(RaceSession session, byte racer, bool firstPerson) {
            _session = session;
            _racer = racer;
            _firstPerson = firstPerson;
        }

        public byte Racer { get { return _racer; } }
        public bool FirstPerson { get { return _firstPerson; } }
        public Rival Watched { get { Rival r; return _session.Rivals.TryGetValue(_racer, out r) ? r : null; } }
        public string WatchedName { get { Rival r = Watched; return r == null ? "" : r.Name; } }

        /// <summary>
        /// Leaves out racers who are out, finished, or the local racer. Sorting by racer number
        /// gives a stable order to cycle through.
        /// </summary>
        private List<Rival> Followable() {
            List<Rival> all = new List<Rival>();
            foreach (Rival r in _session.Rivals.Values) {
                if (!r.IsOut && !r.Finished && r.Racer != _session.YourRacer) all.Add(r);
            }
            all.Sort((a, b) => a.Racer.CompareTo(b.Racer));
            return all;
        }

        public string Describe() {
            List<string> parts = new List<string>();
            foreach (Rival r in _session.Rivals.Values) parts.Add(r.Racer.ToString() + ":" + r.Name + (r.IsOut ? " out" : "") + (r.Finished ? " finished" : ""));
            return "following " + _racer + " of [" + string.Join(", ", parts) + "]";
        }

        // How long until the spectated racer may change again (0 when it may).
        public float SwitchWait { get { return Mathf.Max(0f, _lastSwitch + SwitchCooldown - Time.unscaledTime); } }

        public bool Next(int step) {
            // A switch blocked by the cooldown returns false and does not restart the timer.
            if (SwitchWait > 0f) return false;
            _lastSwitch = Time.unscaledTime;
            List<Rival> all = Followable();
            // With no one to follow, this still counts as a switch and starts the cooldown.
            if (all.Count == 0) return true;
            int at = all.FindIndex(r => r.Racer == _racer);
            // The double modulo keeps the index positive when stepping backwards. For example,
            // from 0 with step -1 over 3 racers: (-1 % 3 + 3) % 3 = 2. An unknown current racer
            // starts at the first one in the list.
            int next = at < 0 ? 0 : ((at + step) % all.Count + all.Count) % all.Count;
            Follow(all[next].Racer);
            return true;
        }

        public void Follow(byte racer) {
            if (racer == _racer) return;
            Plugin.Log.LogInfo("Spectating: following racer " + racer + " instead of " + _racer + " (" + Describe() + ")");
            _racer = racer;
            Rival r = Watched;
            // The orbit starts behind the new racer's facing direction.
            if (r != null) _orbitYaw = r.Ghost.Yaw;
        }

        public void ToggleView() {
            _firstPerson = !_firstPerson;
        }

        // When the racer being watched is gone, out or finished, follow the racer
        // with the most splits, if anyone is still racing.
        public void FollowLeaderIfOut() {
            Rival watched = Watched;
            if (watched != null && !watched.IsOut && !watched.Finished) return;
            Rival leader = null;
            // Only a strictly greater split count replaces the leader, so on a tie the racer with
            // the lowest number wins.
            foreach (Rival r in Followable()) if (leader == null || r.Splits.Count > leader.Splits.Count) leader = r;
            if (leader != null) Follow(leader.Racer);
        }

        // Whether the watched racer's eye is more than BelowWorldMargin below the
        // lowest floor of the levels the current branch tracks.
        public bool BelowTheWorld() {
            Rival watched = Watched;
            WorldLoader loader = WorldLoader.instance;
            if (watched == null || !watched.Ghost.HasTarget || loader == null || loader.currentBranch == null) return false;
            float floor = float.MaxValue;
            foreach (WorldLoader.LevelInfo info in loader.currentBranch.levelTracker) {
                M_Level level = info == null ? null : info.GetLevel();
                if (level == null) continue;
                float y = level.transform.position.y + level.GetLocalBounds().min.y;
                if (y < floor) floor = y;
            }
            // If no tracked level is loaded, the racer is never reported as below the world.
            if (floor == float.MaxValue) return false;
            return watched.Ghost.EyeWorld.y < floor - BelowWorldMargin;
        }

        public void Enter() {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null) return;
            try {
                // A dead player is revived and loses the "Dead" tag first.
                if (player.dead) player.Revive();
                ObjectTagger tagger = player.GetTagger();
                if (tagger != null) tagger.RemoveTag("Dead");
                player.Lock();
                player.SetGodMode(true);
                player.noclip = true;
                // The camera's rest offset is saved here, so Exit and each LateTick can put it
                // back.
                _camRest = player.camTransform.localPosition;
                HideHands(player);
                _bodyReady = true;
                Rival r = Watched;
                if (r != null) _orbitYaw = r.Ghost.Yaw;
            } catch (Exception error) {
                Plugin.Log.LogError("Could not make the player a spectator: " + error);
            }
        }

        public void Exit() {
            ShowHands();
            ENT_Player player = ENT_Player.playerObject;
            // The flag is cleared before the player check, so LateTick stops even when the player
            // is gone.
            _bodyReady = false;
            if (player == null) return;
            try {
                player.camTransform.localPosition = _camRest;
                player.noclip = false;
                player.SetGodMode(false);
                player.UnLock();
            } catch (Exception error) {
                Plugin.Log.LogWarning("Leaving spectator mode: " + error.Message);
            }
        }

        // Places the body and camera on the watched racer's eye for this frame.
        public void LateTick() {
            if (!_bodyReady) return;
            ENT_Player player = ENT_Player.playerObject;
            Rival watched = Watched;
            if (player == null || watched == null || !watched.Ghost.HasTarget) return;

            // Don't collide or get caught by anything while watching.
            if (player.cCon != null && player.cCon.enabled) player.cCon.enabled = false;
            if (player.capsuleCollider != null && player.capsuleCollider.enabled) player.capsuleCollider.enabled = false;
            if (!player.noclip) player.noclip = true;

            // Where the camera should be (the racer's eye), and the body wherever puts
            // it there.
            Vector3 target = watched.Ghost.EyeWorld;
            Transform cam = player.camTransform;
            // The camera is reset to its rest offset first, so the body offset is measured without
            // last frame's orbit.
            cam.localPosition = _camRest;
            Vector3 offset = cam.position - player.transform.position;
            player.transform.position = target - offset;

            if (_firstPerson) {
                // The racer's own view: the body takes their yaw, the camera their pitch.
                player.transform.rotation = Quaternion.Euler(0f, watched.Ghost.Yaw, 0f);
                cam.localRotation = Quaternion.Euler(watched.Ghost.Pitch, 0f, 0f);
                if (CamY != null) CamY(player) = watched.Ghost.Pitch;
                cam.position = target;
            } else {
                if (!MenuUi.IsOpen && !GameBridge.GamePaused) {
                    Vector2 look = InputManager.GetLookVector();
                    _orbitYaw += look.x * OrbitSpeed;
                    // Pitch is limited to between -60 and 80 degrees, so the orbit never flips
                    // over the top.
                    _orbitPitch = Mathf.Clamp(_orbitPitch - look.y * OrbitSpeed, -60f, 80f);
                    float scroll = Input.mouseScrollDelta.y;
                    if (scroll != 0f) _distance = Mathf.Clamp(_distance - scroll * 0.6f, MinDistance, MaxDistance);
                }
                Vector3 back = Quaternion.Euler(_orbitPitch, _orbitYaw, 0f) * Vector3.back;
                float want = _distance;
                RaycastHit hit;
                if (Physics.SphereCast(target, 0.2f, back, out hit, _distance, ~0, QueryTriggerInteraction.Ignore)) {
                    // The camera is pulled in to just short of the hit, but never closer than 0.4.
                    want = Mathf.Max(0.4f, hit.distance - 0.1f);
                }
                cam.position = target + back * want;
                cam.rotation = Quaternion.LookRotation((target - cam.position), Vector3.up);
            }
        }

        private void HideHands(ENT_Player p) {
            // Restores any hands hidden earlier, so entering twice does not lose track of them.
            ShowHands();
            if (p.hands == null) return;
            foreach (ENT_Player.Hand hand in p.hands) {
                if (hand == null || hand.handModel == null) continue;
                foreach (Renderer r in hand.handModel.GetComponentsInChildren<Renderer>(true)) {
                    // Renderers that were already off are not recorded, so ShowHands leaves them
                    // off.
                    if (!r.enabled) continue;
                    r.enabled = false;
                    _hiddenHands.Add(r);
                }
            }
        }

        private void ShowHands() {
            foreach (Renderer r in _hiddenHands) if (r != null) r.enabled = true;
            _hiddenHands.Clear();
        }
    }
}
