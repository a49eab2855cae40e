/*
 * Turns the local Valheim player's game camera into a free-flying view whenever a pickaxe-skill
 * item is in the right hand, and lets one click mine a targeted stone or ore deposit. The camera
 * stays inside a sphere around the player's body, which is held still. Awake binds the settings,
 * checks and installs the Harmony patches, and then sets _ready. Tick runs at most once per frame,
 * from Update or from a Player.Update prefix, and handles toggling, validity checks, movement and
 * mining; LateUpdate and the GameCamera patches then reapply the stored pose after the game's own
 * camera code. Input patches keep the body still while the camera is active, while the stick chord
 * is held, or during the short _suppressUntil window. StopCamera undoes the session's changes, and
 * Fail, OnDisable, OnDestroy and focus loss all route through it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace PickaxeCam
{
    /// <summary>
    /// The soft dependency lets the Chainloader lookup in InstallBuildCameraCompatibility find the
    /// hammer camera plugin when it is installed. Execution order 1000 makes this component's
    /// Update and LateUpdate run after scripts at the default order.
    /// </summary>
    [BepInPlugin(PluginId, "Free Pickaxe Cam", PluginVersion)]
    [BepInProcess("valheim.exe")]
    [BepInDependency("valheim.buildcamera", BepInDependency.DependencyFlags.SoftDependency)]
    [DefaultExecutionOrder(1000)]
    public sealed class PickaxeCamera : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID, so UnpatchSelf removes only the patches installed
        /// under this ID.
        /// </summary>
        public const string PluginId = "valheim.pickaxecam";
        public const string PluginVersion = "0.1.2";

        /// <summary>
        /// Static entry point for the nested Harmony patch classes and the static hooks. It is set
        /// in Awake and cleared in OnDestroy only while it still points at this component.
        /// </summary>
        internal static PickaxeCamera Instance;

        private ConfigEntry<bool> _enabled, _controllerToggle, _hidePlayer, _showIndicator, _exitOnDamage;
        private ConfigEntry<KeyboardShortcut> _toggleKey, _resetKey, _reportKey;
        private ConfigEntry<float>
            _speed,
            _fastMultiplier,
            _radius,
            _reach,
            _rangeMultiplier,
            _startPitch,
            _startFov;
        private Harmony _harmony;
        /// <summary>
        /// Reflection handles into the hammer camera plugin. Both stay null when that plugin is
        /// absent, and OtherBuildCameraActive then reports false.
        /// </summary>
        private static PropertyInfo _otherActive;
        private static object _otherPlugin;

        /// <summary>
        /// _ready becomes true only after every hook is installed. _failed blocks camera work until
        /// an F12 reload clears it. _chordHeld is true while both stick buttons are held and the
        /// chord is eligible, and the input patches read it to keep the body still.
        /// </summary>
        private bool _ready, _active, _failed, _chordHeld;
        private Player _player;
        private GameCamera _gameCamera;
        private Camera _camera, _skyCamera;
        /// <summary>
        /// _bodyOrigin is the body position captured on entry; the anchor and the camera sphere are
        /// both measured from it. The _saved fields hold the camera and player values that
        /// StopCamera puts back.
        /// </summary>
        private Vector3 _position, _bodyOrigin, _savedCameraPosition;
        private Quaternion _savedCameraRotation, _rotation;
        /// <summary>
        /// _appliedReach is remembered so that StopCamera restores the player's original reach only
        /// if the value is still the one this plugin set.
        /// </summary>
        private float _yaw, _pitch, _fov, _savedFov, _savedSkyFov, _savedNearClip, _savedReach, _appliedReach;
        /// <summary>
        /// _suppressUntil is the unscaled time until which movement, mining and body input stay
        /// blocked after entering, resetting or certain exits, in 0.2 second windows.
        /// </summary>
        private float _suppressUntil, _nextRendererScan;
        private float _activeNearClip;
        private float _nextCircletCheck;
        /// <summary>
        /// Tick can be reached from both Update and the Player.Update prefix, so this frame stamp
        /// keeps it to one run per frame.
        /// </summary>
        private int _tickFrame = -1;
        private string _indicatorText;
        private string _lastExit = "Not activated yet";
        /// <summary>
        /// Debounces the keyboard toggle and the stick chord; its Step return value decides when a
        /// toggle fires.
        /// </summary>
        private readonly CameraToggleInput _toggleInput = new CameraToggleInput();

        /// <summary>
        /// Does nothing unless the hammer camera plugin is loaded. It patches that plugin's
        /// IsBuildTool with a postfix that rejects pickaxes, and its StartCamera with a prefix that
        /// skips the method when the local player holds a pickaxe, so a shared key press starts
        /// only this camera. A missing StartCamera is ignored silently, and a missing Active
        /// property leaves _otherActive null.
        /// </summary>
        private void InstallBuildCameraCompatibility()
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue("valheim.buildcamera", out info))
                return;
            _otherPlugin = info.Instance;
            Type type = info.Instance.GetType();
            _otherActive = AccessTools.Property(type, "Active");
            var gate = AccessTools.Method(type, "IsBuildTool", new[] { typeof(ItemDrop.ItemData) });
            if (gate != null)
                _harmony.Patch(gate,
                    postfix: new HarmonyMethod(typeof(PickaxeCamera),
                        "ExcludePickaxeFromOtherCamera"));
            else
                Logger.LogWarning("Build camera compatibility gate unavailable; use separate keyboard toggles.");
            var start = AccessTools.Method(type, "StartCamera", new[] { typeof(Player) });
            if (start != null)
                _harmony.Patch(start,
                    prefix: new HarmonyMethod(typeof(PickaxeCamera),
                        "ReservePickaxeKeyboardActivation"));
        }

        /// <summary>
        /// Harmony passes the patched method's first argument as __0. The result is forced to false
        /// only while this plugin's hooks are live and the Enabled setting is on.
        /// </summary>
        private static void ExcludePickaxeFromOtherCamera(ItemDrop.ItemData __0, ref bool __result)
        {
            if (Instance && Instance.HooksEnabled && Instance._enabled.Value && IsBuildTool(__0)) __result = false;
        }
        /// <summary>
        /// Returning false skips the other plugin's StartCamera. It returns true, letting the
        /// original run, whenever this plugin does not claim the player: no instance, hooks off,
        /// disabled in settings, null or non-local player, or no pickaxe in hand.
        /// </summary>
        private static bool ReservePickaxeKeyboardActivation(Player __0)
        {
            return !Instance || !Instance.HooksEnabled || !Instance._enabled.Value || !__0 ||
                !Instance.IsLocal(__0) || !HasBuildingTool(__0);
        }

        private static bool OtherBuildCameraActive()
        {
            // Reads the other plugin's Active property through reflection and casts the value to
            // bool.
            return _otherPlugin != null && _otherActive != null && (bool)_otherActive.GetValue(_otherPlugin, null);
        }

        /// <summary>
        /// The patches check this before changing anything. It requires a successful install, no
        /// recorded failure, and this component enabled on an active object.
        /// </summary>
        internal bool HooksEnabled => _ready && !_failed && isActiveAndEnabled;
        internal bool Active => HooksEnabled && _active;
        /// <summary>
        /// Combines the CameraRadius setting with the range multiplier through
        /// CameraMath.PickaxeCameraRange. The 8f passed with it matches that setting's lower bound.
        /// </summary>
        private float EffectiveCameraRadius
        {
            get
            {
                return CameraMath.PickaxeCameraRange(
                    _radius.Value, 8f,
                    _rangeMultiplier.Value);
            }
        }

        /// <summary>
        /// Used both as the mining reach check and as the player's m_maxPlaceDistance while the
        /// camera is active. The 5f passed with it matches the MiningReach lower bound.
        /// </summary>
        private float EffectiveBuildReach
        {
            get
            {
                return CameraMath.PickaxeCameraRange(
                    _reach.Value, 5f,
                    _rangeMultiplier.Value);
            }
        }
        /// <summary>
        /// Unity's bool conversion makes a destroyed Player count as false.
        /// </summary>
        internal bool IsLocal(Player player) { return player && player == Player.m_localPlayer; }
        /// <summary>
        /// Besides the active state, this also covers the held chord and the suppression window, so
        /// the press that toggled the camera off does not reach the body.
        /// </summary>
        internal bool ControlsOwned(Player player)
        {
            return HooksEnabled && IsLocal(player) && (_active || _chordHeld || Time.unscaledTime < _suppressUntil);
        }

        /// <summary>
        /// Confirms that every game method the patches target exists with the expected signature
        /// before PatchAll runs. If any is missing, the thrown exception sends Awake into its
        /// failure path instead of leaving the patches half applied.
        /// </summary>
        private static void ValidateHooks()
        {
            Require(typeof(Player), "Update");
            Require(typeof(ParticleMist), "Update");
            Require(typeof(InventoryGui), "Show", typeof(Container), typeof(int));
            Require(typeof(Player), "SetControls", typeof(Vector3), typeof(bool), typeof(bool), typeof(bool),
                typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool));
            Require(typeof(Player), "SetMouseLook", typeof(Vector2));
            Require(typeof(Player), "TakeInput");
            Require(typeof(Player), "StartGuardianPower");
            Require(typeof(GameCamera), "UpdateCamera", typeof(float));
            Require(typeof(GameCamera), "LateUpdate");
            Require(typeof(Player), "UpdatePlacement", typeof(bool), typeof(float));
        }

        /// <summary>
        /// DeclaredMethod matches only methods declared on the type itself, not inherited ones.
        /// </summary>
        private static void Require(Type type, string name, params Type[] arguments)
        {
            if (AccessTools.DeclaredMethod(type, name, arguments) == null)
                throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// Batch mode returns before Instance is set, so nothing is bound or patched there.
        /// Settings are bound first. Every hook step then runs inside one try, and an exception at
        /// any step unpatches and marks the plugin failed.
        /// </summary>
        private void Awake()
        {
            if (Application.isBatchMode) return;
            Instance = this;
            _enabled = Config.Bind("General", "Enabled", true,
                "Enable the pickaxe camera on this client.");
            _toggleKey = Config.Bind("Controls", "ToggleKey",
                new KeyboardShortcut(KeyCode.F6), "Enter/leave pickaxe camera with a pickaxe equipped.");
            _resetKey = Config.Bind("Controls", "ResetViewKey",
                new KeyboardShortcut(KeyCode.F11), "Reset the active camera to its initial angled view.");
            _reportKey = Config.Bind("Controls", "ReloadAndReportKey",
                new KeyboardShortcut(KeyCode.F12),
                "Write camera diagnostics, exit camera mode, and reload configuration. Separate from Larger HUD's F8.");
            _controllerToggle = Config.Bind("Controls", "ControllerStickToggle", true,
                "Press both stick buttons together to enter/leave. A pickaxe is needed to enter, but not to leave. Release both before toggling again.");
            _hidePlayer = Config.Bind("View", "HideLocalPlayer", true,
                "Hide your character's renderers on your own screen while active. Your body remains in the world.");
            _showIndicator = Config.Bind("View", "ShowIndicator", true,
                "Show the top-left mining controls and status while the pickaxe camera is active.");
            _exitOnDamage = Config.Bind("Safety", "ExitOnDamage", true,
                "Exit immediately when the physical player takes damage. Set false only if you deliberately want environmental damage to be tolerated; death still exits.");
            _speed = FloatSetting("Camera", "MoveSpeed", 6f, 1f, 15f, "Camera movement in metres per second.");
            _fastMultiplier = FloatSetting("Camera", "FastMultiplier", 2f, 1f, 3f,
                "Hold your Run control for faster camera movement.");
            _radius = FloatSetting("Camera", "CameraRadius", 25f, 8f, 25f,
                "Base camera radius in metres, multiplied by FreeCameraRangeMultiplier. Free Pickaxe Cam doubles the result: default 25 x 2 x 2 = 100 metres around the stationary body. Existing base settings are retained.");
            _reach = FloatSetting("Mining", "MiningReach", 25f, 5f, 25f,
                "Mining reach from the stationary player, multiplied by FreeCameraRangeMultiplier and then doubled by Free Pickaxe Cam (100m by default). Targeted deposits must be within this distance.");
            _rangeMultiplier = FloatSetting("Camera", "FreeCameraRangeMultiplier", 2f, 1f, 2f,
                "Multiply both base camera radius and active build reach. The default multiplier is 2. Set 1 for a smaller working area. Does not affect normal player building reach.");
            _startPitch = FloatSetting("View", "StartingPitch", 50f, 20f, 75f,
                "Downward angle when entering/resetting the camera. Mouse/right stick can adjust it afterward.");
            _startFov = FloatSetting("View", "FieldOfView", 45f, 25f, 75f,
                "Starting perspective field of view. Page Up/Down zoom while active; mouse wheel changes brush size.");
            try
            {
                StickInput.Initialize(typeof(ZInput), delegate(string message) { Logger.LogWarning(message); });
                ValidateHooks();
                _harmony = new Harmony(PluginId);
                _harmony.PatchAll(typeof(PickaxeCamera).Assembly);
                InstallBuildCameraCompatibility();
                ConfigureTerrain();
                // _ready is set only after StickInput, validation, patching, compatibility and
                // MiningOperation.Validate have all succeeded.
                _ready = true;
                RefreshIndicatorText();
                Logger.LogInfo("Free Pickaxe Cam " + PluginVersion + " loaded. F6 toggle; F11 reset; F12 report/reload.");
            }
            catch (Exception error)
            {
                _ready = false;
                _failed = true;
                // Removes whatever PatchAll had already applied before the exception.
                if (_harmony != null) _harmony.UnpatchSelf();
                Logger.LogError("Free Pickaxe Cam could not install its game hooks and remains inactive. " + error);
            }
            // Runs on both success and failure, so the diagnostics file always records the startup
            // result.
            WriteDiagnostics("Startup");
        }

        /// <summary>
        /// Binds a float setting with an acceptable range attached to its description.
        /// </summary>
        private ConfigEntry<float> FloatSetting(string section, string key, float value,
            float min, float max, string text)
        {
            return Config.Bind(section, key, value, new ConfigDescription(text, new AcceptableValueRange<float>(min, max)));
        }

        private void Update()
        {
            Tick();
        }

        /// <summary>
        /// Checks run in order: the report/reload key, then failure, then disabled, missing player
        /// or input, and lost focus. An idle fast path follows. The toggle is handled next, then
        /// validity, anchoring, Escape, reset, movement, pose and mining.
        /// </summary>
        internal void Tick()
        {
            if (!_ready || !isActiveAndEnabled || _tickFrame == Time.frameCount) return;
            _tickFrame = Time.frameCount;
            try
            {
                // Handled before the _failed check because this reload is the only place that
                // clears _failed. Tick returns early while _ready is false, so this recovers only
                // from runtime failures recorded by Fail, not from a failed install.
                if (Application.isFocused && _reportKey.Value.IsDown())
                {
                    WriteDiagnostics("F12 before reload");
                    StopCamera("Configuration reload", false);
                    ResetInput();
                    Config.Reload();
                    RefreshIndicatorText();
                    _failed = false;
                    Notify("Pickaxe camera settings reloaded; diagnostic report saved.");
                    return;
                }
                if (_failed) return;
                if (!_enabled.Value)
                {
                    StopCamera("Disabled in configuration", false);
                    ResetInput();
                    return;
                }
                Player player = Player.m_localPlayer;
                if (!player || ZInput.instance == null)
                {
                    StopCamera("Player/input changed", false);
                    ResetInput();
                    return;
                }
                if (!Application.isFocused)
                {
                    ResetInput();
                    return;
                }
                // A key press counts as a toggle only when it can leave the camera (already
                // active) or enter it (pickaxe in hand). Either the configured shortcut or F6
                // itself triggers it.
                bool toggle = (_toggleKey.Value.IsDown() || ZInput.GetKeyDown(KeyCode.F6)) &&
                    (_active || HasBuildingTool(player));
                bool left = false, right = false;
                if (_controllerToggle.Value) ReadControllerSticks(out left, out right);
                // Idle fast path: there is no session, key press, pending keyboard toggle or stick
                // button. _toggleInput is still stepped with all-false input so its timing state
                // keeps advancing.
                if (!_active && !toggle && !_toggleInput.HasPendingKeyboard && !left && !right)
                {
                    _toggleInput.Step(Time.frameCount, false, false, false, false, false, Time.unscaledDeltaTime);
                    _chordHeld = false;
                    return;
                }
                bool blockingMenu = MenuBlocksCamera();
                bool chordEligible = CameraMath.ControllerToggleEligible(
                _controllerToggle.Value, true, blockingMenu, _active, _active || HasBuildingTool(player));
                _chordHeld = chordEligible && left && right;
                if (_toggleInput.Step(Time.frameCount, toggle, _active || !blockingMenu,
                    left, right, chordEligible, Time.unscaledDeltaTime))
                {
                    // Leaving works even with a menu open, but entering is skipped while a
                    // blocking menu is shown.
                    if (_active)
                        StopCamera("Toggled off", true);
                    else if (!blockingMenu)
                        StartCamera(player);
                    return;
                }
                if (!_active) return;
                string invalid = InvalidActiveReason();
                if (invalid != null)
                {
                    StopCamera(invalid, true);
                    return;
                }
                // The body is pinned before the Escape check so it stays in place even on the
                // frame the camera exits.
                KeepBodyAtAnchor();
                // A visible menu or any Escape/menu button ends the session rather than opening a
                // menu over the detached camera.
                if (Menu.IsVisible() || ZInput.GetKeyDown(KeyCode.Escape) ||
                    ZInput.GetButtonDown("JoyMenu") || ZInput.GetButtonDown("JoyStart"))
                {
                    StopCamera("Escape", true);
                    return;
                }
                if (_resetKey.Value.IsDown() && !blockingMenu)
                {
                    ResetView();
                    // The brief suppression keeps movement and mining from acting on the frame of
                    // the reset.
                    _suppressUntil = Time.unscaledTime + 0.2f;
                }
                // Movement and mining are skipped while a menu blocks, the chord is held or
                // suppression runs. ApplyPose still runs between them, so the camera stays
                // detached, and the deposit outline is hidden instead.
                if (!blockingMenu && !_chordHeld && Time.unscaledTime >= _suppressUntil)
                    MoveCamera();
                ApplyPose();
                if (!blockingMenu && !_chordHeld && Time.unscaledTime >= _suppressUntil)
                    TickTerrain();
                else HideBrush();
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Reapplies the pose after other scripts' Update, so game code that moved the camera or
        /// body this frame is overridden. The circlet light and the renderer hiding are both
        /// limited to every 0.25 seconds. Turning HideLocalPlayer off mid-session restores the
        /// renderers on the next frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!_active) return;
            try
            {
                PickaxeCameraRumble.Stop();
                string invalid = InvalidActiveReason();
                if (invalid != null) { StopCamera(invalid, true); return; }
                KeepBodyAtAnchor();
                ApplyPose();
                if (Time.unscaledTime >= _nextCircletCheck)
                {
                    CircletCameraLight.Update(_player, _camera);
                    _nextCircletCheck = Time.unscaledTime + 0.25f;
                }
                if (!_hidePlayer.Value)
                    RestoreRenderers();
                else if (Time.unscaledTime >= _nextRendererScan)
                {
                    HideRenderers();
                    _nextRendererScan = Time.unscaledTime + 0.25f;
                }
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Only the right-hand item is checked. Any item whose skill type is Pickaxes counts as a
        /// building tool.
        /// </summary>
        private static bool HasBuildingTool(Player player) { return IsBuildTool(player.RightItem); }
        private static bool IsBuildTool(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Pickaxes;
        }
        /// <summary>
        /// Combines the game's ZInput stick buttons with the Input System gamepad. An Input System
        /// exception is swallowed and leaves the ZInput values.
        /// </summary>
        private static void ReadControllerSticks(out bool left, out bool right)
        {
            left = ZInput.GetButton("JoyLStick");
            right = ZInput.GetButton("JoyRStick");
            try
            {
                Gamepad gamepad = Gamepad.current;
                if (gamepad == null) return;
                left |= gamepad.leftStickButton.isPressed;
                right |= gamepad.rightStickButton.isPressed;
            }
            catch (Exception) { }
        }
        /// <summary>
        /// A NullReferenceException from any UI check counts as blocking, so the camera will not
        /// start or move while UI state is unavailable.
        /// </summary>
        internal static bool MenuBlocksCamera()
        {
            try
            {
                return (Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() ||
                    InventoryGui.IsVisible() || Menu.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen() ||
                    (TextViewer.instance && TextViewer.instance.IsVisible()) || UnifiedPopup.IsVisible() ||
                    Hud.IsPieceSelectionVisible() || Hud.InRadial() || PlayerCustomizaton.IsBarberGuiVisible() ||
                    IsGamePausedSafe();
            }
            catch (NullReferenceException) { return true; }
        }
        /// <summary>
        /// Reports not paused until a network session and a local player exist, and also when
        /// Game.IsPaused throws a NullReferenceException.
        /// </summary>
        private static bool IsGamePausedSafe()
        {
            if (ZNet.instance == null || Player.m_localPlayer == null) return false;
            try { return Game.IsPaused(); }
            catch (NullReferenceException) { return false; }
        }
        /// <summary>
        /// Checks each precondition in turn with a message and enters only if all pass. It then
        /// captures every value StopCamera restores before changing the player, sets _active,
        /// zeroes the controls, applies reach, subscribes to damage, positions the view and
        /// suppresses input briefly.
        /// </summary>
        private void StartCamera(Player local)
        {
            if (!local || !HasBuildingTool(local))
            {
                Notify("Equip your pickaxe first.");
                return;
            }
            if (local.IsDead() || local.InCutscene() || local.IsTeleporting() || local.IsAttached() ||
                local.GetDoodadController() != null || !local.IsOnGround() || local.IsSwimming())
            {
                Notify("Stand on solid ground to enter the pickaxe camera.");
                return;
            }
            if (!GameCamera.instance || GameCamera.InFreeFly())
            {
                Notify("Return to the normal game camera first.");
                return;
            }
            if (OtherBuildCameraActive())
            {
                Notify("Exit the hammer build camera first.");
                return;
            }
            _gameCamera = GameCamera.instance;
            _camera = _gameCamera.GetComponent<Camera>();
            if (!_camera)
            {
                Notify("The game camera is not ready yet.");
                _gameCamera = null;
                return;
            }
            _skyCamera = _gameCamera.m_skyCamera;
            _player = local;
            _bodyOrigin = local.transform.position;
            _savedCameraPosition = _gameCamera.transform.position;
            _savedCameraRotation = _gameCamera.transform.rotation;
            _savedFov = _camera.fieldOfView;
            _savedNearClip = _camera.nearClipPlane;
            // The near clip plane is at most 0.1 while active, so close terrain is not cut away
            // when flying near it.
            _activeNearClip = Mathf.Min(_savedNearClip, 0.1f);
            // Falls back to the main camera's field of view when there is no sky camera.
            _savedSkyFov = _skyCamera ? _skyCamera.fieldOfView : _savedFov;
            _savedReach = local.m_maxPlaceDistance;
            _appliedReach = EffectiveBuildReach;
            _active = true;
            StartTerrain();
            local.m_autoRun = false;
            local.StopMovement();
            // Runs after _active is set, so the KeepBodyStill prefix also applies to this call.
            local.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            local.m_maxPlaceDistance = _appliedReach;
            // StopCamera removes this handler again.
            local.m_onDamaged += OnPlayerDamaged;
            ResetView();
            if (_hidePlayer.Value) HideRenderers();
            // The suppression window stops the entering key or chord from also moving the camera
            // or mining.
            _suppressUntil = Time.unscaledTime + 0.2f;
            _nextRendererScan = Time.unscaledTime + 0.25f;
            ApplyPose();
            Notify("Pickaxe camera ON. Jump: up; Crouch: down. F6 or press both stick clicks: exit.");
            WriteDiagnostics("Activated");
        }

        /// <summary>
        /// Pins the body to _bodyOrigin. The 0.0001 squared threshold equals 1 cm, so smaller drift
        /// is left alone. SyncTransforms makes physics see the reset position at once.
        /// </summary>
        private void KeepBodyAtAnchor()
        {
            if (!_player) return;
            if ((_player.transform.position - _bodyOrigin).sqrMagnitude > 0.0001f)
            {
                _player.transform.position = _bodyOrigin;
                Physics.SyncTransforms();
            }
            _player.StopMovement();
        }

        /// <summary>
        /// Returns the first reason the session can no longer continue, or null if it is still
        /// valid. Both Tick and LateUpdate call it before touching the camera.
        /// </summary>
        private string InvalidActiveReason()
        {
            if (!_player || _player != Player.m_localPlayer) return "Player changed";
            if (!_gameCamera || GameCamera.instance != _gameCamera || !_camera) return "Camera changed";
            if (!HasBuildingTool(_player)) return "Pickaxe unequipped";
            if (_player.IsDead()) return "Player died";
            if (_player.InCutscene() || _player.IsTeleporting() || _player.IsAttached() || _player.GetDoodadController() != null)
                return "Player changed activity";
            return null;
        }

        /// <summary>
        /// Damage of zero does not end the session, and ExitOnDamage false keeps it running. Death
        /// is still caught by InvalidActiveReason.
        /// </summary>
        private void OnPlayerDamaged(float damage, Character attacker)
        {
            if (_active && _exitOnDamage.Value && damage > 0f)
                StopCamera("You took damage", true);
        }

        /// <summary>
        /// The subject point is 5 m ahead of the body along the eye's yaw and 1 m up, and the
        /// camera backs off 12 m along the view direction. At the default 50 degree pitch it ends
        /// about 9.19 m above the subject and 7.71 m back, roughly 2.71 m behind the body. The
        /// result is then clamped into the sphere.
        /// </summary>
        private void ResetView()
        {
            _yaw = _player.m_eye.rotation.eulerAngles.y;
            _pitch = CameraMath.Clamp(_startPitch.Value, 50f, 20f, 75f);
            _fov = CameraMath.Clamp(_startFov.Value, 45f, 25f, 75f);
            _rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            Vector3 subject = _player.transform.position + Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward * 5f + Vector3.up;
            _position = subject - _rotation * Vector3.forward * 12f;
            ClampCameraPosition();
        }

        private void MoveCamera()
        {
            // The frame time is capped at 0.05 s, so a hitch can move the camera at most speed
            // times 0.05. At the maximum 15 m/s with a x3 multiplier, that is 2.25 m.
            float deltaTime = CameraMath.Clamp(Time.unscaledDeltaTime, 0f, 0f, 0.05f);
            Vector2 look = Vector2.zero;
            if (ZInput.IsMouseActive())
            {
                // Mouse look uses the game's mouse sensitivity, or its Switch sensitivity when the
                // gamepad drives the mouse. Stick look turns at 110 degrees per second times the
                // gamepad sensitivity.
                look = ZInput.GetMouseDelta() * (ZInput.IsGamepadMouseActive()
                    ? PlayerController.m_switchMouseSens : PlayerController.m_mouseSens);
                if (PlayerController.m_invertMouse) look.y *= -1f;
            }
            else if (ZInput.IsGamepadActive())
            {
                look = new Vector2(StickInput.RightStickX(), -StickInput.RightStickY()) *
                    110f * deltaTime * PlayerController.m_gamepadSens;
                if (PlayerController.m_invertCameraX) look.x *= -1f;
                if (PlayerController.m_invertCameraY) look.y *= -1f;
            }
            // Yaw wraps into 0 to 360 degrees. Pitch is limited to 80 degrees up and 85 degrees
            // down.
            _yaw = Mathf.Repeat(_yaw + look.x, 360f);
            _pitch = Mathf.Clamp(_pitch - look.y, -80f, 85f);
            // Page Up narrows and Page Down widens the field of view at 25 degrees per second,
            // kept within 25 to 75.
            if (ZInput.GetKey(KeyCode.PageUp)) _fov -= 25f * deltaTime;
            if (ZInput.GetKey(KeyCode.PageDown)) _fov += 25f * deltaTime;
            _fov = Mathf.Clamp(_fov, 25f, 75f);
            _rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            // Keyboard buttons and left stick values are added on each axis before normalization,
            // so using both at once does not move faster.
            float strafe = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f) + StickInput.LeftStickX();
            float vertical = (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump") ? 1f : 0f) -
                (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch") ? 1f : 0f);
            float depth = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f) - StickInput.LeftStickY();
            CameraMath.NormalizeInput(ref strafe, ref vertical, ref depth);
            float speed = CameraMath.Clamp(_speed.Value, 6f, 1f, 15f);
            if (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"))
                speed *= CameraMath.Clamp(_fastMultiplier.Value, 2f, 1f, 3f);
            // With no input the position is left untouched and no clamp is needed.
            if (strafe == 0f && vertical == 0f && depth == 0f) return;
            MovementVector move = CameraMath.ViewRelativeMovement(_yaw, _pitch, strafe, vertical, depth);
            float moveX = move.X, moveY = move.Y, moveZ = move.Z;
            // The view-relative vector is normalized again, so its length does not depend on the
            // pitch. At 6 m/s with Run x2 and a 0.016 s frame, the camera moves about 0.19 m.
            CameraMath.NormalizeInput(ref moveX, ref moveY, ref moveZ);
            _position += new Vector3(moveX, moveY, moveZ) * speed * deltaTime;
            ClampCameraPosition();
        }

        /// <summary>
        /// The sphere is centred 1 m above the anchored body, and its radius follows the current
        /// settings at each call.
        /// </summary>
        private void ClampCameraPosition()
        {
            Vector3 subject = _bodyOrigin + Vector3.up;
            Vector3 relative = _position - subject;
            float x = relative.x, y = relative.y, z = relative.z;
            CameraMath.ClampToSphere(ref x, ref y, ref z, EffectiveCameraRadius);
            _position = subject + new Vector3(x, y, z);
        }

        /// <summary>
        /// Called from Tick, LateUpdate and both GameCamera patches. It writes only the values that
        /// differ, stops camera rumble each time, and keeps the sky camera's field of view matched
        /// to the main camera.
        /// </summary>
        internal void ApplyPose()
        {
            if (!_active || !_camera || !_gameCamera) return;
            PickaxeCameraRumble.Stop();
            Transform camera = _gameCamera.transform;
            if (!camera.position.Equals(_position) || !camera.rotation.Equals(_rotation))
                camera.SetPositionAndRotation(_position, _rotation);
            if (_camera.fieldOfView != _fov) _camera.fieldOfView = _fov;
            if (_camera.nearClipPlane != _activeNearClip)
                _camera.nearClipPlane = _activeNearClip;
            if (_skyCamera && _skyCamera.fieldOfView != _fov) _skyCamera.fieldOfView = _fov;
        }

        /// <summary>
        /// Skipping InventoryGui.Show while active keeps container inventories from opening over
        /// the detached camera.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Show", new[] { typeof(Container), typeof(int) })]
        private static class KeepInventoryClosedInPickaxeCamera
        {
            private static bool Prefix()
            {
                PickaxeCamera owner = Instance;
                return !owner || !owner.Active;
            }
        }

        /// <summary>
        /// Runs Tick before the local player's own Update, so controls are settled before the
        /// player reads them. The frame stamp keeps the later Update call from repeating it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class BeforePlayerUpdate
        {
            private static void Prefix(Player __instance)
            {
                PickaxeCamera owner = Instance;
                if (owner && owner.IsLocal(__instance)) owner.Tick();
            }
        }

        /// <summary>
        /// Reapplies the pose after GameCamera's own LateUpdate, so whatever it set is overwritten
        /// for this camera.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class DetachedCameraLateUpdate
        {
            private static void Postfix(GameCamera __instance)
            {
                PickaxeCamera owner = Instance;
                if (!owner || !owner.Active || __instance != owner._gameCamera) return;
                try { owner.ApplyPose(); }
                catch (Exception error) { owner.Fail(error); }
            }
        }

        /// <summary>
        /// While active, the game's UpdateCamera is skipped and the stored pose is applied instead.
        /// If applying throws, the plugin fails and the original runs, so the normal camera takes
        /// over.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class DetachedCamera
        {
            private static bool Prefix(GameCamera __instance)
            {
                PickaxeCamera owner = Instance;
                if (!owner || !owner.Active || __instance != owner._gameCamera) return true;
                try { owner.ApplyPose(); return false; }
                catch (Exception error) { owner.Fail(error); return true; }
            }
        }

        /// <summary>
        /// Clears every movement and action argument before the original runs, whenever the
        /// controls are owned. StopMovement is added only during a live session, not during the
        /// chord or the suppression window.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class KeepBodyStill
        {
            private static void Prefix(Player __instance, ref Vector3 movedir,
                ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run,
                ref bool autoRun, ref bool dodge)
            {
                PickaxeCamera owner = Instance;
                if (!owner || !owner.ControlsOwned(__instance)) return;
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
                jump = crouch = run = autoRun = dodge = false;
                __instance.m_autoRun = false;
                if (owner._active) __instance.StopMovement();
            }
        }

        /// <summary>
        /// Skips the body's mouse look so camera input does not also turn the character.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetMouseLook")]
        private static class KeepBodyLook
        {
            private static bool Prefix(Player __instance)
            {
                PickaxeCamera owner = Instance;
                return !owner || !owner.ControlsOwned(__instance);
            }
        }

        /// <summary>
        /// Forces TakeInput to false in the same cases as ControlsOwned, so the game ignores the
        /// player's inputs.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class ProtectToggleAndDialogs
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                PickaxeCamera owner = Instance;
                if (!owner || !owner.HooksEnabled || !owner.IsLocal(__instance)) return;
                if (owner._active || owner._chordHeld || Time.unscaledTime < owner._suppressUntil) __result = false;
            }
        }

        /// <summary>
        /// Blocks guardian power activation while the camera is active or the stick chord is held.
        /// </summary>
        [HarmonyPatch(typeof(Player), "StartGuardianPower")]
        private static class ProtectGuardianPowerChord
        {
            private static bool Prefix(Player __instance)
            {
                PickaxeCamera owner = Instance;
                if (!owner || !owner.HooksEnabled || !owner.IsLocal(__instance)) return true;
                return !owner._active && !owner._chordHeld;
            }
        }

        private void HideRenderers() { LocalPlayerVisuals.Hide(_player, _camera); }
        /// <summary>
        /// Mining, light, mist and pending-toggle cleanup always run, so repeated calls from Tick's
        /// inactive paths are harmless. The rest runs only for a live session. Each restore step is
        /// guarded separately, so one failure does not skip the others. All session references are
        /// cleared afterwards.
        /// </summary>
        private void StopCamera(string reason, bool message)
        {
            _nextCircletCheck = 0f;
            StopTerrain();
            if (_active) PickaxeCameraRumble.Stop();
            CircletCameraLight.Stop();
            FeatherCapeMist.Clear();
            _toggleInput.CancelPending();
            if (!_active) return;
            _active = false;
            _lastExit = reason;
            try
            {
                if (_player)
                {
                    _player.m_onDamaged -= OnPlayerDamaged;
                    // Restores the original reach only if it still equals the value this plugin
                    // applied, so a reach changed by other code is kept.
                    if (Mathf.Approximately(_player.m_maxPlaceDistance, _appliedReach))
                        _player.m_maxPlaceDistance = _savedReach;
                }
            }
            catch (Exception error) { Logger.LogWarning("Build reach cleanup: " + error.Message); }
            RestoreRenderers();
            try
            {
                if (_camera)
                {
                    _camera.fieldOfView = _savedFov;
                    _camera.nearClipPlane = _savedNearClip;
                }
                if (_skyCamera) _skyCamera.fieldOfView = _savedSkyFov;
                // The saved camera transform is restored only when the same local player is still
                // idle and within 1 m of the anchor (squared distance under 1), and the same
                // camera is current and not in free fly. Otherwise the transform is left as it is.
                if (_player && _player == Player.m_localPlayer && !_player.IsTeleporting() && !_player.InCutscene() &&
                    !_player.IsAttached() && _player.GetDoodadController() == null &&
                    (_player.transform.position - _bodyOrigin).sqrMagnitude < 1f &&
                    _gameCamera && _gameCamera == GameCamera.instance && !GameCamera.InFreeFly())
                    _gameCamera.transform.SetPositionAndRotation(_savedCameraPosition, _savedCameraRotation);
            }
            catch (Exception error) { Logger.LogWarning("Camera cleanup: " + error.Message); }
            _player = null;
            _gameCamera = null;
            _camera = null;
            _skyCamera = null;
            // Exits from a toggle, Escape or reload keep body input blocked for 0.2 s so the
            // triggering press does not act on the character. Other exits clear the window at
            // once.
            _suppressUntil = reason == "Toggled off" || reason == "Escape" || reason == "Configuration reload" ?
                Time.unscaledTime + 0.2f : 0f;
            if (message) Notify("Pickaxe camera OFF: " + reason + ".");
            Logger.LogInfo("Free Pickaxe Cam stopped: " + reason);
        }

        private void RestoreRenderers() { LocalPlayerVisuals.Restore(); }

        private string _miningStatus = "Aim at a stone or ore deposit";

        /// <summary>
        /// Stops the session, then marks the plugin failed so Tick does nothing further until an
        /// F12 reload.
        /// </summary>
        internal void Fail(Exception error)
        {
            StopCamera("Stopped after an error", false);
            _failed = true;
            ResetInput();
            Logger.LogError("Free Pickaxe Cam stopped and restored its local changes. " + error);
            WriteDiagnostics("Error: " + error.GetType().Name + ": " + error.Message);
        }
        private static void Notify(string text) { if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text); }

        /// <summary>
        /// Indices into the eight corners built in DrawMiningOutline. They form one continuous line
        /// through all twelve box edges: the bottom loop 0-1-2-3-0, up to 4, then across the top
        /// and back down the verticals 1, 2 and 3, repeating three verticals, for 16 points.
        /// </summary>
        private static readonly int[] BoxOrder = new[] { 0, 1, 2, 3, 0, 4, 5, 1, 5, 6, 2, 6, 7, 3, 7, 4 };

        private GameObject _miningTarget;
        /// <summary>
        /// _mineArmed becomes true only after the mine button is released, so holding it mines once
        /// per press.
        /// </summary>
        private bool _miningBusy, _mineArmed;
        private float _miningStatusUntil;
        private LineRenderer _miningOutline;
        private Material _miningMaterial;
        private GUIStyle _miningTitle, _miningText;
        /// <summary>
        /// An exception from MiningOperation.Validate lands in Awake's catch and disables the
        /// plugin.
        /// </summary>
        private void ConfigureTerrain() { MiningOperation.Validate(); }

        /// <summary>
        /// Resets the mining state for a new session; the outline objects are left for
        /// DrawMiningOutline to create.
        /// </summary>
        private void StartTerrain()
        {
            _mineArmed = false;
            _miningTarget = null;
            _miningStatus = "Aim at a stone or ore deposit";
        }

        /// <summary>
        /// Destroys the outline object and its material created in DrawMiningOutline, so the next
        /// session creates them again.
        /// </summary>
        private void StopTerrain()
        {
            _miningTarget = null;
            if (_miningOutline) Destroy(_miningOutline.gameObject);
            if (_miningMaterial) Destroy(_miningMaterial);
            _miningOutline = null;
            _miningMaterial = null;
        }

        private void HideBrush()
        {
            if (_miningOutline) _miningOutline.enabled = false;
        }

        /// <summary>
        /// Reads the mine button, casts a ray along the view, and keeps a target only if the hit
        /// belongs to a valid networked deposit. It then draws the outline and updates the status.
        /// On a fresh press with a target in reach and no job running, it starts one mining
        /// coroutine.
        /// </summary>
        private void TickTerrain()
        {
            Gamepad pad = Gamepad.current;
            // The right trigger is used when a gamepad is active and present, and the left mouse
            // button otherwise.
            bool mineInput = ZInput.IsGamepadActive() && pad != null ?
                pad.rightTrigger.isPressed : ZInput.GetMouseButton(0);
            if (!mineInput) _mineArmed = true;
            _miningTarget = null;
            RaycastHit hit;
            // The ray reaches twice the camera radius plus 20 m, for example 220 m at a 100 m
            // radius. Whether the target can be mined is decided separately by the reach check.
            if (Physics.Raycast(_camera.transform.position, _camera.transform.forward, out hit,
                EffectiveCameraRadius * 2f + 20f,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle"),
                QueryTriggerInteraction.Ignore))
            {
                ZNetView view = hit.collider.GetComponentInParent<ZNetView>();
                if (view && view.IsValid() && MiningOperation.IsDeposit(view.gameObject))
                    _miningTarget = view.gameObject;
            }
            bool allowed = _miningTarget && MiningOperation.Allowed(_miningTarget, _player, EffectiveBuildReach);
            if (_miningTarget) DrawMiningOutline(MiningOperation.Bounds(_miningTarget), allowed);
            else HideBrush();
            // The status text is left alone while a job runs or while a result message is held for
            // its 4 seconds.
            if (!_miningBusy && Time.unscaledTime >= _miningStatusUntil)
                _miningStatus = !_miningTarget ? "Aim at a stone or ore deposit" :
                    !allowed ? "Out of reach or protected by a ward" :
                    "Ready — one click mines this whole deposit";
            if (!mineInput || !_mineArmed) return;
            _mineArmed = false;
            if (_miningBusy || !allowed) return;
            _miningBusy = true;
            _miningStatus = "Mining deposit…";
            // The callbacks store the result message with a 4 second hold and clear _miningBusy
            // when the job ends.
            StartCoroutine(MiningOperation.Mine(_player, _miningTarget, EffectiveBuildReach,
                delegate(string message)
                {
                    _miningStatus = message;
                    _miningStatusUntil = Time.unscaledTime + 4f;
                },
                delegate { _miningBusy = false; }));
        }

        /// <summary>
        /// Creates the line renderer and its material on first use. If the Sprites/Default shader
        /// cannot be found, it draws nothing and returns.
        /// </summary>
        private void DrawMiningOutline(Bounds bounds, bool allowed)
        {
            if (!_miningOutline)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (!shader) return;
                _miningMaterial = new Material(shader);
                _miningOutline = new GameObject("PickaxeCam_DepositOutline").AddComponent<LineRenderer>();
                _miningOutline.sharedMaterial = _miningMaterial;
                _miningOutline.useWorldSpace = true;
                _miningOutline.positionCount = BoxOrder.Length;
                _miningOutline.startWidth = _miningOutline.endWidth = 0.045f;
                _miningOutline.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _miningOutline.receiveShadows = false;
            }
            Vector3 min = bounds.min, max = bounds.max;
            Vector3[] corners =
            {
                new Vector3(min.x,min.y,min.z), new Vector3(max.x,min.y,min.z), new Vector3(max.x,min.y,max.z), new Vector3(min.x,min.y,max.z),
                new Vector3(min.x,max.y,min.z), new Vector3(max.x,max.y,min.z), new Vector3(max.x,max.y,max.z), new Vector3(min.x,max.y,max.z)
            };
            // Green marks a deposit that can be mined, red one that is out of reach or not
            // allowed.
            _miningOutline.startColor = _miningOutline.endColor = allowed ? new Color(.35f,1f,.65f,.9f) : new Color(1f,.30f,.20f,.9f);
            for (int i = 0; i < BoxOrder.Length; i++)
                _miningOutline.SetPosition(i, corners[BoxOrder[i]]);
            _miningOutline.enabled = true;
        }

        /// <summary>
        /// Draws a text panel and a centre crosshair scaled against a 1080-pixel-tall screen,
        /// limited to 0.7 to 2.5; at 1440 pixels the scale is about 1.33. The panel height follows
        /// the wrapped text height plus 70. The crosshair uses unscaled screen size divided by the
        /// scale to find the centre.
        /// </summary>
        private void DrawTerrainHud()
        {
            if (!_showIndicator.Value) return;
            if (_miningTitle == null)
            {
                _miningTitle = new GUIStyle(GUI.skin.label){fontSize=26, fontStyle=FontStyle.Bold};
                _miningTitle.normal.textColor = new Color(1,.8f,.4f);
                _miningText = new GUIStyle(GUI.skin.label){fontSize=22, wordWrap=true};
                _miningText.normal.textColor = Color.white;
            }
            bool controller = ZInput.IsGamepadActive();
            string text = MiningOperation.Name(_miningTarget) + "\n\n" + _miningStatus + "\n\n" +
                (controller ? "Press RT once: mine whole deposit\nLeft stick: fly · Right stick: look\nJump / Crouch: up / down\nBoth stick clicks: exit · Start: menu" :
                 "Click left mouse: mine whole deposit\nWASD: fly · Mouse: look\nJump / Crouch: up / down\nF6: exit · F11: reset view · Esc: menu") +
                "\n\nLoot fills available weight and slots.\nOverflow drops beside your character.";
            float scale = Mathf.Clamp(Screen.height/1080f, .7f, 2.5f);
            // The previous GUI matrix and colour are saved and restored at the end, so other OnGUI
            // drawing is unaffected.
            Matrix4x4 oldMatrix = GUI.matrix; Color oldColor = GUI.color;
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            float height = _miningText.CalcHeight(new GUIContent(text), 510f);
            GUI.color = new Color(.06f,.075f,.09f,.95f);
            GUI.DrawTexture(new Rect(20,155,540,height+70), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(34,166,512,38), "FREE PICKAXE CAM", _miningTitle);
            GUI.Label(new Rect(34,208,510,height), text, _miningText);
            float cx = Screen.width/scale*.5f, cy = Screen.height/scale*.5f;
            GUI.DrawTexture(new Rect(cx-7,cy-1,14,2), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(cx-1,cy-7,2,14), Texture2D.whiteTexture);
            GUI.color = oldColor; GUI.matrix = oldMatrix;
        }

        private void OnGUI()
        {
            // Draws only on Repaint events, and only during a live session with no blocking menu.
            if (Event.current.type != EventType.Repaint || !Active || MenuBlocksCamera()) return;
            DrawTerrainHud();
        }
        private void RefreshIndicatorText()
        {
            _indicatorText = "PICKAXE CAM  |  " + _toggleKey.Value.ToString() +
                (_controllerToggle.Value ? " / press both stick clicks to exit" : " to exit");
        }
        /// <summary>
        /// Clears any pending toggle, the chord flag and the suppression window.
        /// </summary>
        private void ResetInput()
        {
            _toggleInput.Reset(true);
            _chordHeld = false;
            _suppressUntil = 0f;
        }
        /// <summary>
        /// Losing focus ends the session and clears input, since held keys or sticks can't be
        /// tracked while unfocused.
        /// </summary>
        private void OnApplicationFocus(bool focused) { if (!focused) { StopCamera("Focus lost", false); ResetInput(); } }

        private void OnDisable() { StopCamera("Plugin disabled", false); ResetInput(); }

        /// <summary>
        /// Ends the session, removes this plugin's patches, and clears the static instance only if
        /// it still points here.
        /// </summary>
        private void OnDestroy()
        {
            StopCamera("Plugin unloaded", false);
            ResetInput();
            if (_harmony != null) _harmony.UnpatchSelf();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Overwrites a single diagnostics file in the BepInEx config folder each time. A write
        /// failure is only logged as a warning.
        /// </summary>
        private void WriteDiagnostics(string reason)
        {
            try
            {
                StringBuilder text = new StringBuilder();
                text.AppendLine("Free Pickaxe Cam " + PluginVersion + " - client diagnostics");
                text.AppendLine("Reason: " + reason);
                text.AppendLine("No player names, server addresses, chat, item descriptions or world coordinates included.");
                text.AppendLine("Unity=" + Application.unityVersion + "; screen=" + Screen.width + "x" + Screen.height);
                text.AppendLine("Ready=" + _ready + "; failed=" + _failed + "; active=" + _active + "; last exit=" + _lastExit);
                text.AppendLine("Effective camera radius=" + EffectiveCameraRadius + "; configured free-camera reach=" + EffectiveBuildReach + "; range multiplier=" + _rangeMultiplier.Value);
                text.AppendLine("Game assembly=" + typeof(Player).Assembly.GetName().Version + "; Harmony=" + typeof(Harmony).Assembly.GetName().Version);
                // Session details are added only while a player is captured, that is, during an
                // active session.
                if (_player)
                {
                    text.AppendLine("Building tool=" + HasBuildingTool(_player) + "; grounded=" + _player.IsOnGround() + "; menu paused=" + MenuBlocksCamera());
                    text.AppendLine("Camera distance from body=" + Vector3.Distance(_position, _bodyOrigin).ToString("F2",
                        System.Globalization.CultureInfo.InvariantCulture));
                    text.AppendLine("Pitch=" + _pitch + "; FOV=" + _fov + "; temporary reach=" + _player.m_maxPlaceDistance + "; original reach=" + _savedReach);
                    text.AppendLine("Tracked local renderers=" + LocalPlayerVisuals.RendererCount);
                }
                text.AppendLine("Mining uses native deposit damage and native drops; inventory transfer respects weight and slot capacity.");
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "valheim.pickaxecam.diagnostics.txt"), text.ToString());
            }
            catch (Exception error) { Logger.LogWarning("Could not write pickaxe camera diagnostics: " + error.Message); }
        }
    }
}
