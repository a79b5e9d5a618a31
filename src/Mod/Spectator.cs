using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WKRace.Mod;

// Spectating moves the player's own body to where the watched racer is. It is locked so it
// holds still, god mode keeps it from being damaged, noclip keeps it where it is put, and its
// colliders are off. The camera either takes the watched racer's view or orbits them.
internal sealed class Spectator
{
    /// <summary>
    /// MinDistance and MaxDistance bound the orbit distance once the wheel has been used.
    /// </summary>
    private const float MinDistance = 1.5f;
    private const float MaxDistance = 12f;
    private const float OrbitSpeed = 3f;          // degrees per unit of look input

    // How far under the lowest level's floor the watched racer's eye has to be before it
    // counts as below the world.
    private const float BelowWorldMargin = 10f;

    private readonly RaceSession _session;

    // The racer being shown.
    private byte _racer;

    private bool _firstPerson;
    private float _orbitYaw;
    /// <summary>
    /// Kept within -60..80 degrees by the orbit input.
    /// </summary>
    private float _orbitPitch = 15f;
    private float _distance = 4f;
    /// <summary>
    /// Set only after Enter got through every step. If Enter threw, LateTick leaves the body alone.
    /// </summary>
    private bool _bodyReady;
    /// <summary>
    /// The camera's local position at Enter. LateTick measures from it, and Exit restores it.
    /// </summary>
    private Vector3 _camRest;
    /// <summary>
    /// Only renderers this spectator turned off are listed, so only those are turned back on.
    /// </summary>
    private readonly List<Renderer> _hiddenHands = new();

    // Time of the last switch, so a held key cannot cut through racers.
    private float _lastSwitch = -SwitchCooldown;

    // Seconds between one switch and the next being allowed.
    public const float SwitchCooldown = 3f;
    public byte Racer => _racer;

    public bool FirstPerson => _firstPerson;

    public Spectator(RaceSession session, byte racer, bool firstPerson)
    {
        _session = session;
        _racer = racer;
        _firstPerson = firstPerson;
    }

    /// <summary>
    /// Null when the slot has no rival entry.
    /// </summary>
    public Rival? Watched => _session.Rivals.TryGetValue(_racer, out var rival) ? rival : null;
    public string WatchedName => Watched?.Name ?? "";

    // Every racer that is still racing and not the player, in slot order so "next" is the
    // same whichever way you have switched.
    private List<Rival> Followable()
    {
        var result = new List<Rival>();
        foreach (var rival in _session.Rivals.Values)
            if (!rival.IsOut && !rival.Finished && rival.Racer != _session.YourRacer)
                result.Add(rival);
        result.Sort((a, b) => a.Racer.CompareTo(b.Racer));
        return result;
    }

    // Every racer: its slot, name and whether it is out or finished.
    public string Describe()
    {
        var parts = new List<string>();
        foreach (var rival in _session.Rivals.Values)
            parts.Add(rival.Racer + ":" + rival.Name
                + (rival.IsOut ? " out" : "") + (rival.Finished ? " finished" : ""));
        return $"following {_racer} of [" + string.Join(", ", parts) + "]";
    }

    /// <summary>
    /// Unscaled time, so pausing the game does not stall the cooldown. The value is 0 once a switch
    /// is allowed.
    /// </summary>
    public float SwitchWait => Mathf.Max(0f, _lastSwitch + SwitchCooldown - Time.unscaledTime);

    public bool Next(int step)
    {
        if (SwitchWait > 0f) return false;
        // The cooldown starts even when there is nobody to switch to.
        _lastSwitch = Time.unscaledTime;

        var rivals = Followable();
        if (rivals.Count == 0) return true;
        int current = rivals.FindIndex(r => r.Racer == _racer);
        // The double modulo keeps a negative step in range: current 0, step -1, 3 rivals gives 2.
        // A watched racer who is no longer followable restarts at the first.
        int next = current < 0 ? 0 : ((current + step) % rivals.Count + rivals.Count) % rivals.Count;
        Follow(rivals[next].Racer);
        return true;
    }

    public void Follow(byte racer)
    {
        if (racer == _racer) return;
        Plugin.Log.LogInfo($"Spectating: following racer {racer} instead of {_racer} ({Describe()})");
        _racer = racer;
        var rival = Watched;
        // The orbit starts behind the new racer's facing.
        if (rival != null) _orbitYaw = rival.Ghost.Yaw;
    }

    public void ToggleView() => _firstPerson = !_firstPerson;

    // A racer who is out or finished has nothing left to watch, so switch to whoever still
    // racing has the most splits.
    public void FollowLeaderIfOut()
    {
        var rival = Watched;
        if (rival != null && !rival.IsOut && !rival.Finished) return;
        Rival? leader = null;
        foreach (var candidate in Followable())
            if (leader == null || candidate.Splits.Count > leader.Splits.Count) leader = candidate;
        if (leader != null) Follow(leader.Racer);
    }

    // True when the watched racer's eye is more than the margin below the lowest floor of
    // any loaded level.
    public bool BelowTheWorld()
    {
        var rival = Watched;
        var loader = WorldLoader.instance;
        if (rival == null || !rival.Ghost.HasTarget || loader == null
            || loader.currentBranch == null) return false;

        float low = float.MaxValue;
        foreach (var info in loader.currentBranch.levelTracker)
        {
            var level = info != null ? info.GetLevel() : null;
            if (level == null) continue;
            float surface = level.transform.position.y + level.GetLocalBounds().min.y;
            if (surface < low) low = surface;
        }
        // With no level loaded, the racer never counts as below the world.
        if (low == float.MaxValue) return false;
        return rival.Ghost.EyeWorld.y < low - BelowWorldMargin;
    }

    public void Enter()
    {
        var player = ENT_Player.playerObject;
        if (player == null) return;
        try
        {
            // A dead body is revived and its death tag removed, so it can be moved and
            // locked like a living one.
            if (player.dead) player.Revive();
            var tagger = player.GetTagger();
            if (tagger != null) tagger.RemoveTag("Dead");

            player.Lock();
            player.SetGodMode(true);
            player.noclip = true;

            _camRest = player.camTransform.localPosition;
            HideHands(player);

            _bodyReady = true;
            var rival = Watched;
            if (rival != null) _orbitYaw = rival.Ghost.Yaw;
        }
        catch (Exception ex) { Plugin.Log.LogError($"Could not make the player a spectator: {ex}"); }
    }

    public void Exit()
    {
        // Hands are shown even when the player object is gone, so the list is still emptied.
        ShowHands();
        var player = ENT_Player.playerObject;
        _bodyReady = false;
        if (player == null) return;
        try
        {
            // Put the camera back, then give the body back its normal state and the colliders
            // LateTick turned off.
            player.camTransform.localPosition = _camRest;
            if (player.cCon != null) player.cCon.enabled = true;
            if (player.capsuleCollider != null) player.capsuleCollider.enabled = true;
            player.noclip = false;
            player.SetGodMode(false);
            player.UnLock();
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"Leaving spectator mode: {ex.Message}"); }
    }

    public void LateTick()
    {
        if (!_bodyReady) return;
        var player = ENT_Player.playerObject;
        var rival = Watched;
        if (player == null || rival == null || !rival.Ghost.HasTarget) return;

        // The colliders stay off so the held body neither collides nor moves.
        if (player.cCon != null && player.cCon.enabled) player.cCon.enabled = false;
        if (player.capsuleCollider != null && player.capsuleCollider.enabled) player.capsuleCollider.enabled = false;

        // Taken again here in case the game has turned it off.
        if (!player.noclip) player.noclip = true;

        // The camera is parented to the body, so the body is moved until the camera's rest
        // position is at the watched racer's eye.
        var look = player.camTransform;
        // Reset to rest first, so the offset is measured from rest rather than from last frame's
        // camera placement.
        look.localPosition = _camRest;
        var rigOffset = look.position - player.transform.position;
        player.transform.position = rival.Ghost.EyeWorld - rigOffset;

        if (_firstPerson)
        {
            // The body turns about Y, the camera only pitches.
            player.transform.rotation = Quaternion.Euler(0f, rival.Ghost.Yaw, 0f);
            look.localRotation = Quaternion.Euler(rival.Ghost.Pitch, 0f, 0f);
            // Keep the game's own pitch field in step with the camera.
            if (CamY != null) CamY(player) = rival.Ghost.Pitch;
            // Turning the body moved the camera off the eye, so it is placed there again.
            look.position = rival.Ghost.EyeWorld;
        }
        else
        {
            // Orbit the watched racer. Look and zoom input are read only while no menu is
            // open and the game is not paused.
            if (!MenuUi.IsOpen && !GameBridge.GamePaused)
            {
                var lookInput = InputManager.GetLookVector();
                _orbitYaw += lookInput.x * OrbitSpeed;
                _orbitPitch = Mathf.Clamp(_orbitPitch - lookInput.y * OrbitSpeed, -60f, 80f);

                float wheel = Input.mouseScrollDelta.y;
                // One notch of 1 moves the camera 0.6 units, e.g. from 4 to 3.4 when zooming in.
                if (wheel != 0f) _distance = Mathf.Clamp(_distance - wheel * 0.6f, MinDistance, MaxDistance);
            }

            var pivot = rival.Ghost.EyeWorld;
            // Rotating Vector3.back puts the camera behind the eye, and above it at positive
            // pitch.
            var dir = Quaternion.Euler(_orbitPitch, _orbitYaw, 0f) * Vector3.back;

            // Pull in to the nearest wall between the watched racer and the camera, so the
            // view never looks from inside one.
            float room = _distance;
            if (Physics.SphereCast(pivot, 0.2f, dir, out var hit, _distance,
                Physics.AllLayers, QueryTriggerInteraction.Ignore))
                room = Mathf.Max(0.4f, hit.distance - 0.1f);

            look.position = pivot + dir * room;
            look.rotation = Quaternion.LookRotation(pivot - look.position, Vector3.up);
        }
    }

    // A missing field is reported through the hook health line instead of failing the class.
    private static AccessTools.FieldRef<ENT_Player, float>? SafeRef(string name)
    {
        try { return AccessTools.FieldRefAccess<ENT_Player, float>(name); }
        catch (Exception ex) { HookHealth.Fail($"ENT_Player.{name}", ex.Message); return null; }
    }
    /// <summary>
    /// Null when the field is missing. LateTick then leaves the game's pitch field alone.
    /// </summary>
    private static readonly AccessTools.FieldRef<ENT_Player, float>? CamY = SafeRef("camY");

    private void HideHands(ENT_Player p)
    {
        ShowHands();                                    // never hide twice over
        if (p.hands == null) return;
        foreach (var hand in p.hands)
            if (hand != null && hand.handModel != null)
                foreach (var r in hand.handModel.GetComponentsInChildren<Renderer>(true))
                    if (r.enabled) { r.enabled = false; _hiddenHands.Add(r); }
    }

    private void ShowHands()
    {
        foreach (var r in _hiddenHands)
            if (r != null) r.enabled = true;
        _hiddenHands.Clear();
    }
}
