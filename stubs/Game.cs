// Stand-in for the game's own assembly (global namespace): the local player and its controls,
// damage, equipment, the game camera, the game's input layer, the menus and the message HUD.
// Methods that the plugin patches are kept from inlining so a patch fires whoever calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDoodadController { }

public class Character : MonoBehaviour
{
    public Action<float, Character> m_onDamaged;
    public float m_health = 100f;
    protected bool m_onGround = true;
    protected Vector3 m_moveDir;
    protected float m_verticalSpeed;

    public bool IsDead() => m_health <= 0f;
    public bool IsOnGround() => m_onGround;
    // This world has no water, cutscenes, teleports, chairs or ships.
    public bool IsSwimming() => false;
    public bool InCutscene() => false;
    public bool IsTeleporting() => false;
    public bool IsAttached() => false;
    public IDoodadController GetDoodadController() => null;

    public void StopMovement() => m_moveDir = Vector3.zero;

    // A hit lowers health, tells the listeners, shakes the game camera and rumbles the gamepad.
    public void Damage(HitData hit)
    {
        // The raw damage is applied at once. Resistances, blocking and the game's networked damage
        // call are all absent, and the attacker only reaches the listeners.
        float damage = hit.m_damage.m_damage;
        m_health -= damage;
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        if (GameCamera.instance) GameCamera.instance.m_shakeIntensity = Mathf.Min(damage, 5f);
        ZInput.SetGamepadRumble(1f);
    }
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem, m_helmetItem, m_shoulderItem;
    protected Inventory m_inventory = new Inventory(8, 4);
    private readonly Dictionary<ItemDrop.ItemData, GameObject> m_visuals = new Dictionary<ItemDrop.ItemData, GameObject>();

    public ItemDrop.ItemData RightItem => m_rightItem;
    public Inventory GetInventory() => m_inventory;

    private ref ItemDrop.ItemData Slot(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet) return ref m_helmetItem;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder) return ref m_shoulderItem;
        return ref m_rightItem;
    }

    // The item's visual is attached under the body, as the game attaches it to a bone.
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (Slot(item) != null) UnequipItem(Slot(item));
        Slot(item) = item;
        if (!item.m_shared.m_attach) return;
        GameObject visual = Instantiate(item.m_shared.m_attach, transform.position + Vector3.up * 1.5f, transform.rotation);
        visual.transform.SetParent(transform);
        m_visuals[item] = visual;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || Slot(item) != item) return;
        Slot(item) = null;
        if (m_visuals.Remove(item, out GameObject visual)) Destroy(visual);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Transform m_eye;
    public float m_maxPlaceDistance = 8f, m_maxCarryWeight = 300f;
    public bool m_autoRun;
    // Traces of what the controls reached, for the host to read.
    public int m_attacks, m_guardianPowers;
    private float m_lookYaw, m_lookPitch;

    private void Awake() => m_localPlayer = this;
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public float GetMaxCarryWeight() => m_maxCarryWeight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        // The player reads the buttons here and feeds itself through SetControls. In the game, a
        // separate player controller component makes that call.
        bool input = TakeInput();
        Vector3 move = Vector3.zero;
        if (input)
        {
            move = new Vector3(Axis("Right", "Left"), 0f, Axis("Forward", "Backward"));
            SetMouseLook(ZInput.GetMouseDelta() * PlayerController.m_mouseSens);
            bool chord = ZInput.GetButton("JoyLStick") && ZInput.GetButton("JoyRStick") &&
                (ZInput.GetButtonDown("JoyLStick") || ZInput.GetButtonDown("JoyRStick"));
            if (ZInput.GetButtonDown("GP") || chord) StartGuardianPower();
        }
        // Only attack, jump, crouch and run get real values. The secondary attack, block, auto-run
        // and dodge are always passed as false.
        SetControls(move, input && ZInput.GetButtonDown("Attack"), input && ZInput.GetButton("Attack"), false, false, false, false,
            input && ZInput.GetButtonDown("Jump"), input && ZInput.GetButton("Crouch"), input && ZInput.GetButton("Run"), false, false);
        UpdatePlacement(input, Time.deltaTime);
        UpdateMotion(Time.deltaTime);
    }

    private static float Axis(string positive, string negative) => (ZInput.GetButton(positive) ? 1f : 0f) - (ZInput.GetButton(negative) ? 1f : 0f);

    // Walks along the facing at 4 m/s (7 running), jumps at 8 m/s and falls back to the ground.
    private void UpdateMotion(float dt)
    {
        Vector3 position = transform.position + transform.rotation * m_moveDir * dt;
        if (!m_onGround) m_verticalSpeed -= 20f * dt;
        position.y += m_verticalSpeed * dt;
        if (position.y <= 0f) { position.y = 0f; m_verticalSpeed = 0f; m_onGround = true; }
        transform.position = position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir * (run ? 7f : 4f);
        if (attack) m_attacks++;
        if (jump && m_onGround) { m_onGround = false; m_verticalSpeed = 8f; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw = Mathf.Repeat(m_lookYaw + mouseLook.x, 360f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
        m_eye.rotation = Quaternion.Euler(m_lookPitch, m_lookYaw, 0f);
    }

    /// <summary>
    /// Only death, the inventory and the main menu block input here. The game's check also declines
    /// input while chat, the console, text input, the minimap and other menus are open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !IsDead() && !InventoryGui.IsVisible() && !Menu.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        m_guardianPowers++;
        return true;
    }

    // Building placement is not part of this world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt) { }
}

public static class PlayerController
{
    public static float m_mouseSens = 1f, m_switchMouseSens = 1f, m_gamepadSens = 1f;
    public static bool m_invertMouse, m_invertCameraX, m_invertCameraY;
}

// Keeps the camera behind and above the local player's eye, shaken while m_shakeIntensity lasts.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_skyCamera;
    public bool m_freeFly;
    public float m_shakeIntensity;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool InFreeFly() => instance && instance.m_freeFly;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        Quaternion view = player.m_eye.rotation;
        Vector3 shake = Vector3.up * (m_shakeIntensity * 0.05f * (Time.frameCount % 2 == 0 ? 1f : -1f));
        transform.SetPositionAndRotation(player.m_eye.position + view * new Vector3(0f, 0.5f, -4f) + shake, view);
        m_shakeIntensity = Math.Max(0f, m_shakeIntensity - dt * 10f);
    }
}

// The game's input layer: named buttons bound to keys and gamepad buttons, the mouse, the sticks,
// the device used last and the gamepad rumble.
public class ZInput
{
    public static ZInput instance;
    public static float m_rumble;
    private static bool s_gamepadLast;
    private static readonly Dictionary<string, string> Buttons = new Dictionary<string, string>
    {
        ["Forward"] = "W", ["Backward"] = "S", ["Left"] = "A", ["Right"] = "D", ["Jump"] = "Space", ["Crouch"] = "LeftControl",
        ["Run"] = "LeftShift", ["Attack"] = "Mouse0", ["Inventory"] = "Tab", ["GP"] = "F",
        ["JoyLStick"] = "PadLeftStick", ["JoyRStick"] = "PadRightStick", ["JoyStart"] = "PadStart", ["JoyAttack"] = "PadRightTrigger",
    };

    public static bool GetButton(string name) => Buttons.TryGetValue(name, out string key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out string key) && Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static Vector2 GetMouseDelta() => Input.mouseDelta;
    public static float GetJoyLeftStickX() => Input.leftStick.x;
    public static float GetJoyLeftStickY() => Input.leftStick.y;
    public static float GetJoyRightStickX() => Input.rightStick.x;
    public static float GetJoyRightStickY() => Input.rightStick.y;

    public static bool IsGamepadActive()
    {
        bool pad = Buttons.Values.Any(key => key.StartsWith("Pad") && Input.GetKey(key)) ||
            Input.leftStick != Vector2.zero || Input.rightStick != Vector2.zero;
        if (pad) s_gamepadLast = true;
        else if (Input.anyKey || Input.mouseDelta != Vector2.zero) s_gamepadLast = false;
        return s_gamepadLast;
    }
    public static bool IsMouseActive() => !IsGamepadActive();
    public static bool IsGamepadMouseActive() => false;

    public static void SetGamepadRumble(float intensity) => InternalSetGamepadRumble(intensity);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void InternalSetGamepadRumble(float intensity) => m_rumble = intensity;
    public static void StopGamepadRumble() => m_rumble = 0f;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
    public static MessageHud instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// The message goes to standard output, and the type is ignored. The game draws it on the HUD
    /// at the corner or centre that the type names.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine("message: " + text);
}

// Opens on the Inventory button through Show, as the game's does; the button or Escape closes it.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;

    private void Update()
    {
        if (m_visible && (ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape))) m_visible = false;
        else if (ZInput.GetButtonDown("Inventory")) Show(null, 1);
    }

    /// <summary>
    /// The container and the active group are ignored, and only the open flag is set. The game
    /// fills the container view from the container it is given.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1) => m_visible = true;
}

// The other menus answer from their own open state; none opens in this world unless set.
public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_open;
    public bool HasFocus() => m_open;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_open;
    public bool IsVisible() => m_open;
}

public static class Console { public static bool m_open; public static bool IsVisible() => m_open; }
public static class TextInput { public static bool m_open; public static bool IsVisible() => m_open; }
public static class Menu { public static bool m_open; public static bool IsVisible() => m_open; }
public static class StoreGui { public static bool m_open; public static bool IsVisible() => m_open; }
public static class UnifiedPopup { public static bool m_open; public static bool IsVisible() => m_open; }
public static class Minimap { public static bool m_open; public static bool IsOpen() => m_open; }
public static class PlayerCustomizaton { public static bool m_open; public static bool IsBarberGuiVisible() => m_open; }
public static class Game { public static bool m_paused; public static bool IsPaused() => m_paused; }

public static class Hud
{
    public static bool m_pieceSelection, m_radial;
    public static bool IsPieceSelectionVisible() => m_pieceSelection;
    public static bool InRadial() => m_radial;
}

// Shown while the player flies through the Mistlands: emits around the camera while it plays.
public class ParticleMist : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        ParticleSystem system = GetComponent<ParticleSystem>();
        if (!system.isPlaying || !GameCamera.instance) return;
        transform.position = GameCamera.instance.transform.position;
        system.Emit(10);
    }
}
