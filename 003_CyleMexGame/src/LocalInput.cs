using CyleMex.Model;
using CyleMex.Presentation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace CyleMex.Game;

/// <summary>
/// Reads the keyboard, mouse and gamepad and produces the sim's <see cref="InputFrame"/>.
///
/// Attacks combine with mobility, and both attacks together (without mobility) is Unleash.
/// Facing comes from the aim direction, not from left/right input, so a player can run one
/// way and shoot the other.
/// </summary>
public sealed class LocalInput
{
    /// <summary>The most recently used device. Everything on the HUD that names an input
    /// asks this, so it is the one place that knows which glyph the player is looking at.</summary>
    public bool PadActive { get; private set; }

    /// <summary>When set, the mouse and keyboard never take the aim back from the gamepad.</summary>
    public bool PadOnly { get; set; }

    /// <summary>Pixels of mouse travel that hand aiming back to the mouse.</summary>
    private const float MouseWake = 3f;

    public ControlBindings Bindings;

    public ControlSettings Settings => Bindings.Settings;

    /// <summary>The direction the aiming stick last pointed.</summary>
    private Vector2 stickDirection;

    /// <summary>How far past neutral the stick is, so aim goes out to
    /// <see cref="ControlSettings.aimDistance"/> rather than snapping there the moment
    /// it leaves the neutral band.</summary>
    private float stickReach;

    /// <summary>Last frame's pointer. A move larger than <see cref="MouseWake"/> pixels,
    /// or any button, takes the aim back.</summary>
    private Vector2 lastMouse;

    private bool rightStickWasOut;
    private bool leftStickWasOut;

    /// <summary>
    /// Call once per rendered frame before Read, so PadActive and the stick aim reflect this
    /// frame's devices. Mouse movement or a key press always wins over the pad in the same frame.
    /// </summary>
    public void BeginFrame()
    {
        Vector2 mouse = Input.mousePosition;
        bool mouseMoved = !PadOnly && ((mouse - lastMouse).sqrMagnitude > MouseWake * MouseWake
            || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)
            || (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame));
        lastMouse = mouse;

        Gamepad pad = GamepadInput.Pad;
        // With no gamepad connected, aim always falls back to the mouse.
        if (pad == null) { PadActive = false; return; }

        Vector2 right = pad.rightStick.ReadValue();
        bool rightOut = right.magnitude >= Settings.aimDeadzone;
        bool leftOut = pad.leftStick.ReadValue().magnitude >= Settings.moveDeadzone;

        // Only *entering* the circle wakes the pad. A deadzone can be thinner than one twitch
        // of a resting thumb, so "is past the edge right now" would steal the aim from the
        // mouse on every bump.
        bool engaged = (rightOut && !rightStickWasOut)
            || (leftOut && !leftStickWasOut)
            || GamepadInput.AnyButtonPressed(pad);
        rightStickWasOut = rightOut;
        leftStickWasOut = leftOut;

        if (mouseMoved) PadActive = false;
        else if (engaged && !PadActive)
        {
            PadActive = true;
            // Clearing the direction makes Read aim along the fighter's facing until the stick
            // points somewhere, instead of reusing an old stick direction.
            stickDirection = Vector2.zero;
        }

        if (!PadActive) return;

        // Capped at 0.95 so the divide below never reaches zero. With deadzone 0.2, a stick at
        // magnitude 0.6 gives reach (0.6-0.2)/0.8 = 0.5.
        float deadzone = Mathf.Clamp(Settings.aimDeadzone, 0f, 0.95f);
        stickReach = rightOut ? Mathf.Clamp01((right.magnitude - deadzone) / (1f - deadzone)) : 0f;
        // The stick's y is negated because sim y grows downwards, matching "up" lowering MoveY in
        // Read.
        if (rightOut) stickDirection = new Vector2(right.x, -right.y).normalized;
    }

    /// <summary>Called by the pause screen while it owns the gamepad, so the gamepad's
    /// buttons stop counting as <see cref="Held"/> until they are all released, and the
    /// fighter does not shoot through the menu.</summary>
    public void HoldPadForMenu() => padHeldForMenu = true;
    private bool padHeldForMenu;

    /// <summary>Either weapon's input. Dialogue reads this to know a player has stepped in to
    /// skip, without caring whether the <see cref="InputFrame"/> then carries the attack.</summary>
    public bool AttackHeld => Held("primary", true) || Held("secondary", true);

    /// <summary>
    /// Keys and the move stick are summed and then clamped, so holding left on both still gives -1
    /// and opposite inputs cancel to 0.
    /// </summary>
    public InputFrame Read(IWorldPointer pointer, Fighter f, World world)
    {
        InputFrame input = new InputFrame();

        if (Held("left", true)) input.MoveX -= 1;
        if (Held("right", true)) input.MoveX += 1;
        if (Held("up", true)) input.MoveY -= 1;
        if (Held("down", true)) input.MoveY += 1;

        if (GamepadInput.Pad is Gamepad moveStickPad)
        {
            Vector2Int stick = GamepadInput.Move(moveStickPad, Settings.moveDeadzone);
            input.MoveX = Mathf.Clamp(input.MoveX + stick.x, -1f, 1f);
            input.MoveY = Mathf.Clamp(input.MoveY + stick.y, -1f, 1f);
        }

        // Until the stick has pointed anywhere, aim straight ahead along the fighter's facing.
        if (PadActive && stickDirection == Vector2.zero) stickDirection = SimMath.Direction(f.Rotation);

        input.Aim = PadActive ? StickAim(f, world) : pointer.ScreenToSim(Input.mousePosition);
        Vector2 toAim = input.Aim - f.Position;
        // A zero offset has no angle, so facing falls back to 0 when the aim sits exactly on the
        // fighter.
        input.Facing = toAim == Vector2.zero ? 0 : SimMath.Angle(toAim);

        // The menu hold lifts only once every gamepad binding is released, so a button still held
        // from the menu never fires in play.
        if (padHeldForMenu && !Bindings.AnyHeld(true)) padHeldForMenu = false;
        // Mouse buttons count only while the pointer is off UI, so clicking a widget does not also
        // attack.
        bool onTheGroundPlane = EventSystem.current == null || !EventSystem.current.IsPointerOverGameObject();
        input.Action = ReadAction(mouseAllowed: onTheGroundPlane);
        return input;
    }

    /// <summary>
    /// The aim point while a gamepad is steering.
    ///
    /// It is always <em>somewhere</em>, because <see cref="ReadAction"/> fires towards it:
    /// a player who holds primary fire is shooting wherever the thumb last pointed. How far
    /// away it sits is <see cref="StickDistance"/> from the muzzle: the neutral distance
    /// near the rest position, <see cref="ControlSettings.aimDistance"/> with the thumb
    /// fully out.
    /// </summary>
    public Vector2 StickAim(Fighter f, World world, RenderInterpolation drawn = null)
    {
        Entity origin = f.AimOriginId != 0 ? world.Find(f.AimOriginId) : null;
        if (origin == null || origin.IsDead) origin = f;

        Vector2 muzzle = drawn != null ? drawn.Position(origin) : origin.Position;
        Vector2 dir = stickDirection != Vector2.zero ? stickDirection : SimMath.Direction(f.Rotation);
        return muzzle + dir * StickDistance;
    }

    /// <summary>How far ahead of the muzzle the pad's aim sits right now: the neutral
    /// distance at rest, the throw distance fully out, and the two eased together between.</summary>
    public float StickDistance =>
        Mathf.Lerp(Mathf.Min(Settings.aimNeutralDistance, Settings.aimDistance),
                   Settings.aimDistance, stickReach);

    /// <summary>An action held on the keyboard and mouse, or on the gamepad unless the
    /// pause menu currently owns it.</summary>
    private bool Held(string id, bool mouseAllowed) =>
        Bindings.Held(id, false, mouseAllowed)
        || (!padHeldForMenu && Bindings.Held(id, true, true));

    /// <summary>
    /// Order is priority: both attacks without mobility is Unleash (11), an attack with mobility
    /// gives the combined codes, and only with no attack held do e, r, q, mobility alone, ultimate
    /// and mount follow in that order.
    /// </summary>
    private int ReadAction(bool mouseAllowed)
    {
        bool mobility = Held("mobility", mouseAllowed);
        bool secondary = Held("secondary", mouseAllowed);
        bool primary = Held("primary", mouseAllowed);

        if (secondary && primary && !mobility)
            return 11;
        if (secondary)
            return mobility ? 9 : 2;
        if (primary)
            return mobility ? 8 : 1;

        if (Held("e", mouseAllowed)) return 3;
        if (Held("r", mouseAllowed)) return 4;
        if (Held("q", mouseAllowed)) return 5;
        if (mobility) return 6;
        if (Held("ultimate", mouseAllowed)) return 7;
        if (Held("mount", mouseAllowed)) return 10;
        return 0;
    }
}
