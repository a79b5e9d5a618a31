/*
 * Draws a remote player's head, body and hands as colored primitives that follow the states
 * received through SetTarget. SetTarget stores each state as a target pose in local world
 * coordinates, and Tick, run once per frame, eases the shown pose toward that target. Tick also
 * decides visibility and builds the objects on the first frame that needs them. Destroy releases
 * the objects and the material.
 */
using UnityEngine;
using WKRace.Protocol;

namespace WKRace.Mod;

/// <summary>
/// The opponent's head and hands, drawn with simple primitives so no game assets or shaders are used. They are
/// ordinary objects with no collider, so they can neither be seen through walls nor physically interfere.
/// </summary>
internal sealed class Ghost
{
    /// <summary>
    /// Measured in unscaled time, so a state older than 4 seconds hides the ghost even while the
    /// time scale is zero.
    /// </summary>
    private const float StaleSeconds = 4f;
    /// <summary>
    /// A viewer closer than 0.8 units to the eye hides the ghost. Between 0.8 and 2.2 units the
    /// alpha rises linearly; at 1.5 units it is (1.5 - 0.8) / 1.4 = 0.5 of the opacity.
    /// </summary>
    private const float HideBelowDistance = 0.8f;
    private const float FadeBelowDistance = 2.2f;

    /// <summary>
    /// Stays null until Build succeeds; the Transform and Material fields below are only assigned
    /// there, so they are valid only while _root is set.
    /// </summary>
    private GameObject? _root;
    private Transform _head = null!;
    private Transform _body = null!;
    private Transform _nose = null!;
    private Transform _leftHand = null!;
    private Transform _rightHand = null!;
    private Material _material = null!;

    private bool _hasTarget;
    private float _lastUpdate;

    private Vector3 _targetEye;
    private Vector3 _targetLeft;
    private Vector3 _targetRight;
    private bool _holdLeft;
    private bool _holdRight;
    private float _targetYaw;
    private float _targetPitch;

    private Vector3 _eye;
    private Vector3 _left;
    private Vector3 _right;
    private float _yaw;
    private float _pitch;

    private bool _dead;

    public bool Visible { get; private set; }
    public bool HandsOnly;

    public Vector3 EyeWorld => _eye;
    public bool HasTarget => _hasTarget;
    public float Yaw => _yaw;
    public float Pitch => _pitch;

    public void SetTarget(OpponentState s)
    {
        // Adding the offset maps shared protocol coordinates into this machine's floating-origin
        // world space.
        Vector3 offset = GameBridge.OriginOffset();
        _targetEye = new Vector3(s.X, s.Y, s.Z) + offset;
        _targetYaw = s.Yaw;
        _targetPitch = s.Pitch;

        bool wasLeft = _holdLeft, wasRight = _holdRight;
        _holdLeft = (s.Flags & StateFlags.LeftHold) != 0;
        _holdRight = (s.Flags & StateFlags.RightHold) != 0;
        // A hand that isn't holding keeps its last target, which Tick doesn't use in that case. A
        // hand that starts holding snaps to its grip instead of sliding from an old position.
        if (_holdLeft)
        {
            _targetLeft = new Vector3(s.LeftX, s.LeftY, s.LeftZ) + offset;
            if (!wasLeft) _left = _targetLeft;
        }

        if (_holdRight)
        {
            _targetRight = new Vector3(s.RightX, s.RightY, s.RightZ) + offset;
            if (!wasRight) _right = _targetRight;
        }

        _dead = (s.Flags & StateFlags.Dead) != 0;
        _lastUpdate = Time.unscaledTime;

        // The first target after construction or Clear is applied directly, so the ghost appears
        // in place instead of sliding in from its old pose.
        if (!_hasTarget)
        {
            _eye = _targetEye;
            _left = _targetLeft;
            _right = _targetRight;
            _yaw = _targetYaw;
            _pitch = _targetPitch;
        }

        _hasTarget = true;
    }

    public void Clear()
    {
        _hasTarget = false;
        SetVisible(false);
    }

    public void Tick(bool enabled, Color color, float opacity, Camera? viewer)
    {
        // Being dead, a disabled feature, or a stale or missing state all hide the ghost without
        // discarding the stored target.
        if (!enabled || !_hasTarget || Time.unscaledTime - _lastUpdate >= StaleSeconds || _dead)
        {
            SetVisible(false);
            return;
        }

        // If no shader is found, _root stays null, so Build is tried again on the next visible
        // frame.
        if (_root == null && !Build())
        {
            return;
        }

        // The per-frame fraction depends on the frame time. At 60 fps it is 1 - e^(-18 × 0.0167),
        // about 0.26, which closes roughly a quarter of the remaining gap each frame.
        float smoothing = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
        _eye = Vector3.Lerp(_eye, _targetEye, smoothing);
        // LerpAngle takes the short way round, so yaw moves from 350 to 10 through 0 instead of
        // back through 180.
        _yaw = Mathf.LerpAngle(_yaw, _targetYaw, smoothing);
        _pitch = Mathf.LerpAngle(_pitch, _targetPitch, smoothing);

        if (_holdLeft)
        {
            _left = Vector3.Lerp(_left, _targetLeft, smoothing);
        }

        if (_holdRight)
        {
            _right = Vector3.Lerp(_right, _targetRight, smoothing);
        }

        float alpha = opacity;
        // In HandsOnly mode the distance check is skipped, so the hands stay fully visible however
        // close the viewer is.
        if (viewer != null && !HandsOnly)
        {
            float distance = Vector3.Distance(viewer.transform.position, _eye);
            if (distance < HideBelowDistance)
            {
                SetVisible(false);
                return;
            }

            alpha *= Mathf.Clamp01((distance - HideBelowDistance) / (FadeBelowDistance - HideBelowDistance));
        }

        // Only yaw turns the model; pitch is smoothed and exposed but not applied to any part.
        Quaternion rotation = Quaternion.Euler(0f, _yaw, 0f);
        _root!.transform.SetPositionAndRotation(_eye, rotation);

        _head.localPosition = Vector3.zero;
        _body.localPosition = new Vector3(0f, -0.62f, 0f);
        _nose.localPosition = new Vector3(0f, -0.02f, 0.2f);

        // Held hands stay where the game says they are (and slide there); empty hands follow the body.
        Vector3 bodyOffset = new Vector3(0f, -0.62f, 0f);
        // An empty hand sits 0.38 units to the side, 0.10 forward and 0.62 below the eye, rotated
        // with the yaw.
        _leftHand.position = _holdLeft ? _left : _eye + rotation * (new Vector3(-0.38f, 0f, 0.10f) + bodyOffset);
        _rightHand.position = _holdRight ? _right : _eye + rotation * (new Vector3(0.38f, 0f, 0.10f) + bodyOffset);

        Color tint = color;
        tint.a = alpha;
        _material.color = tint;

        SetVisible(true);

        bool showBody = !HandsOnly;
        // The head's active state stands for all three body parts, so they are switched only when
        // HandsOnly changes.
        if (_head.gameObject.activeSelf != showBody)
        {
            _head.gameObject.SetActive(showBody);
            _body.gameObject.SetActive(showBody);
            _nose.gameObject.SetActive(showBody);
        }
    }

    public void Destroy()
    {
        if (_root != null)
        {
            // The parts are children of the root and go with it; the material does not.
            Object.Destroy(_root);
            // The parts share one material, and destroying the root does not remove it, so it is
            // destroyed on its own.
            Object.Destroy(_material);
        }

        _root = null;
    }

    private void SetVisible(bool visible)
    {
        Visible = visible;
        if (_root != null && _root.activeSelf != visible)
        {
            _root.SetActive(visible);
        }
    }

    private bool Build()
    {
        // The first shader that Shader.Find returns is used.
        Shader? shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Hidden/Internal-Colored");
        if (shader == null)
        {
            Plugin.Log.LogWarning("No usable shader for the ghost; it will not be drawn.");
            return false;
        }

        _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        _root = new GameObject("WKRace Ghost") { hideFlags = HideFlags.HideAndDontSave };
        // Kept across scene loads; only Destroy removes it.
        Object.DontDestroyOnLoad(_root);

        _head = Part(PrimitiveType.Sphere, new Vector3(0.34f, 0.34f, 0.34f));
        _body = Part(PrimitiveType.Capsule, new Vector3(0.46f, 0.42f, 0.46f));
        _nose = Part(PrimitiveType.Cube, new Vector3(0.09f, 0.09f, 0.18f));
        _leftHand = Part(PrimitiveType.Sphere, new Vector3(0.18f, 0.18f, 0.18f));
        _rightHand = Part(PrimitiveType.Sphere, new Vector3(0.18f, 0.18f, 0.18f));

        return true;
    }

    private Transform Part(PrimitiveType type, Vector3 scale)
    {
        GameObject part = GameObject.CreatePrimitive(type);
        part.hideFlags = HideFlags.HideAndDontSave;

        // Removing the collider keeps the primitive out of physics, so it cannot block or be hit
        // by anything.
        Collider? collider = part.GetComponent<Collider>();
        if (collider != null)
        {
            Object.Destroy(collider);
        }

        var renderer = part.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = _material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        // The part is placed relative to the root. Part must run after _root and _material are
        // set, which Build ensures.
        part.transform.SetParent(_root!.transform, false);
        part.transform.localScale = scale;
        return part.transform;
    }
}
