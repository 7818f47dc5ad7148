// Stand-in for the game: InputManager, which maps the game's actions to keys and lets menus disable them for a while.
using System.Collections.Generic;
using UnityEngine;

public partial class InputManager : MonoBehaviour
{
    public static InputManager instance;

    /// <summary>A host reset of the engine forgets the live one.</summary>
    static InputManager() => UnityEngine.EngineHost.Resetting += () => instance = null;

    /// <summary>The key bound to each action; the host may rebind.</summary>
    public Dictionary<InputKey, KeyCode> keyBindings = DefaultBindings();

    float controlsDisabledUntil = -1f;
    float aimingDisabledUntil = -1f;
    float movementDisabledUntil = -1f;
    readonly HashSet<InputKey> controlsExcept = new HashSet<InputKey>();

    public static Dictionary<InputKey, KeyCode> DefaultBindings() => new Dictionary<InputKey, KeyCode>
    {
        [InputKey.Jump] = KeyCode.Space,
        [InputKey.Forward] = KeyCode.W,
        [InputKey.Back] = KeyCode.S,
        [InputKey.Left] = KeyCode.A,
        [InputKey.Right] = KeyCode.D,
        [InputKey.Sprint] = KeyCode.LeftShift,
        [InputKey.Crouch] = KeyCode.LeftControl,
        [InputKey.Tumble] = KeyCode.Q,
        [InputKey.Interact] = KeyCode.E,
        [InputKey.Grab] = KeyCode.Mouse0,
        [InputKey.Rotate] = KeyCode.Mouse1,
        [InputKey.Push] = KeyCode.R,
        [InputKey.Pull] = KeyCode.F,
        [InputKey.Map] = KeyCode.Tab,
        [InputKey.Inventory1] = KeyCode.Alpha1,
        [InputKey.Inventory2] = KeyCode.Alpha2,
        [InputKey.Inventory3] = KeyCode.Alpha3,
        [InputKey.Chat] = KeyCode.T,
        [InputKey.Menu] = KeyCode.Escape,
        [InputKey.Confirm] = KeyCode.Return,
        [InputKey.BackEscape] = KeyCode.Escape,
    };

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>For <paramref name="time"/> seconds every action except the listed ones reads as not pressed.</summary>
    public void DisableControlsExcept(float time, List<InputKey> except)
    {
        controlsDisabledUntil = Mathf.Max(controlsDisabledUntil, Time.time + time);
        controlsExcept.Clear();
        if (except != null) controlsExcept.UnionWith(except);
    }

    /// <summary>For <paramref name="time"/> seconds the mouse look reads as still.</summary>
    public void DisableAiming(float time) => aimingDisabledUntil = Mathf.Max(aimingDisabledUntil, Time.time + time);

    /// <summary>For <paramref name="time"/> seconds the movement actions read as not pressed.</summary>
    public void DisableMovement(float time) => movementDisabledUntil = Mathf.Max(movementDisabledUntil, Time.time + time);

    public bool ControlsDisabled => Time.time < controlsDisabledUntil;
    public bool MovementDisabled => Time.time < movementDisabledUntil;

    static bool IsMovement(InputKey key) =>
        key == InputKey.Forward || key == InputKey.Back || key == InputKey.Left || key == InputKey.Right ||
        key == InputKey.Jump || key == InputKey.Sprint || key == InputKey.Crouch;

    /// <summary>Whether the action may be read now, given the timed disables.</summary>
    public bool Allowed(InputKey key)
    {
        if (ControlsDisabled && !controlsExcept.Contains(key)) return false;
        if (MovementDisabled && IsMovement(key)) return false;
        return true;
    }

    public KeyCode KeyFor(InputKey key) => keyBindings.TryGetValue(key, out KeyCode code) ? code : KeyCode.None;

    public bool KeyDown(InputKey key) => Allowed(key) && Input.GetKeyDown(KeyFor(key));

    public bool KeyHold(InputKey key) => Allowed(key) && Input.GetKey(KeyFor(key));

    /// <summary>Reads an action through the live manager, or through the default key when there is none.</summary>
    public static bool Down(InputKey key) => instance ? instance.KeyDown(key) : Input.GetKeyDown(DefaultBindings()[key]);

    public static bool Hold(InputKey key) => instance ? instance.KeyHold(key) : Input.GetKey(DefaultBindings()[key]);
}
