/*
 * Mines a whole stone or ore deposit in one coroutine and moves the resulting loot into the local
 * player's inventory. MiningOperation.Mine walks a queue of deposit objects, takes network
 * ownership of each, and invokes the game's hit or damage routine once per hit area through
 * MiningReturns.Run. While Run's scope is set, two Harmony postfixes record each item drop created
 * and each deposit object that wakes up. Collect then moves the recorded drops into the inventory,
 * and the recorded fragments feed back into Mine's queue. The file also mutes camera shake and
 * gamepad rumble while the free camera is active, and binds controller stick axes by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PickaxeCam
{
    internal static class MiningOperation
    {
        /// <summary>
        /// Throws MissingMethodException when any reflected member that Mine or Collect relies on
        /// was not found, so the mismatch shows up once, before any mining starts.
        /// </summary>
        internal static void Validate()
        {
            if (MineRockAreas == null || MineRock5Areas == null || MineRockHit == null || MineRock5Damage == null || AccessTools.Method(typeof(ItemDrop), "Save", Type.EmptyTypes) == null) throw new MissingMethodException("Native mining or loot API unavailable");
        }

        internal static bool IsDeposit(GameObject root)
        {
            // Characters, build pieces, damageable structures, loose items, containers and trees
            // are rejected first, even when they would also match the checks below.
            if (!root || root.GetComponentInParent<Character>() || root.GetComponent<Piece>() || root.GetComponent<WearNTear>() ||
                root.GetComponent<ItemDrop>() || root.GetComponent<Container>() || root.GetComponent<TreeBase>() || root.GetComponent<TreeLog>()) return false;
            // A MineRock or MineRock5 always counts, but a plain Destructible counts only when its
            // object name starts with one of MiningPolicy's mineral prefixes.
            return root.GetComponent<MineRock>() || root.GetComponent<MineRock5>() ||
                (root.GetComponent<Destructible>() && MiningPolicy.MineralName(root.name));
        }

        internal static string Name(GameObject root)
        {
            if (!root) return "Aim at a stone or ore deposit";
            var mineRock = root.GetComponent<MineRock>();
            if (mineRock) return Localization.instance.Localize(mineRock.m_name);
            var mineRock5 = root.GetComponent<MineRock5>();
            if (mineRock5) return Localization.instance.Localize(mineRock5.m_name);
            // For a Destructible deposit, this returns the prefab name with Unity's "(Clone)"
            // suffix removed.
            return root.name.Replace("(Clone)", "");
        }

        internal static Bounds Bounds(GameObject root)
        {
            // Starts as a zero-size box at the root's position. The first enabled, non-trigger
            // collider replaces it, and later colliders enlarge it, so the root position is kept
            // only when no collider qualifies.
            var result = new Bounds(root.transform.position, Vector3.zero);
            bool any = false;
            foreach (var collider in root.GetComponentsInChildren<Collider>())
                if (collider.enabled && !collider.isTrigger) { if (any) result.Encapsulate(collider.bounds); else { result = collider.bounds; any = true; } }
            return result;
        }

        internal static bool Allowed(GameObject root, Player player, float reach)
        {
            // Reach is measured to the nearest point of the combined box rather than to its
            // centre. This lets a player standing beside a wide deposit pass the check.
            if (!IsDeposit(root) || !player || Vector3.Distance(player.transform.position, Bounds(root).ClosestPoint(player.transform.position)) > reach) return false;
            var b = Bounds(root);
            // The ward check covers a sphere around the box centre whose radius is the
            // half-diagonal. For example, extents of (3, 4, 0) give a radius of 5.
            return PrivateArea.CheckAccess(b.center, b.extents.magnitude, false, false);
        }

        private static HitData Damage(Player player, Vector3 point, Collider collider)
        {
            // The tier is the largest 16-bit signed value and the damage is 1e9. The native hit
            // code therefore receives far larger values than a normal pickaxe strike would send.
            var hit = new HitData { m_point = point, m_dir = Vector3.down, m_hitCollider = collider, m_toolTier = 32767 };
            hit.m_damage.m_damage = 1e9f;
            hit.SetAttacker(player);
            return hit;
        }

        /// <summary>
        /// Runs as a coroutine and reports progress and errors through status. The finally block
        /// calls done whether the loop finishes, breaks or yields break.
        /// </summary>
        internal static IEnumerator Mine(Player player, GameObject root, float reach, Action<string> status, Action done)
        {
            var queue = new Queue<GameObject>(); queue.Enqueue(root);
            // The static counters are reset here, so the closing summary counts only this run.
            var visited = new HashSet<int>(); MiningReturns.Collected = MiningReturns.Overflow = 0;
            bool failed = false;
            try
            {
                // The loop ends without a message if the player is gone, is no longer the local
                // player, or has died.
                while (queue.Count > 0 && player && player == Player.m_localPlayer && !player.IsDead())
                {
                    var target = queue.Dequeue();
                    // The instance-id set stops an object from being mined twice when a fragment
                    // is queued more than once.
                    if (!target || !visited.Add(target.GetInstanceID()) || !IsDeposit(target)) continue;
                    yield return null;
                    // The target can be destroyed during the frame that was just yielded, so it is
                    // checked again.
                    if (!target) continue;
                    if (!Allowed(target, player, reach)) { failed = true; status("Deposit is out of reach or protected"); break; }
                    var view = target.GetComponent<ZNetView>();
                    if (!view || !view.IsValid()) { failed = true; status("Deposit is not ready"); break; }
                    // Ownership is claimed, then polled once per frame for up to 2 unscaled
                    // seconds, so a changed time scale does not stretch the wait. If the view
                    // turns invalid while waiting, the deposit is skipped rather than treated as a
                    // failure.
                    var deadline = Time.unscaledTime + 2f;
                    if (!view.IsOwner()) view.ClaimOwnership();
                    while (view && view.IsValid() && !view.IsOwner() && Time.unscaledTime < deadline) { status("Waiting for deposit ownership"); yield return null; }
                    if (!view || !view.IsValid()) continue;
                    if (!view.IsOwner()) { failed = true; status("Could not acquire deposit — click to retry"); break; }
                    var mineRock = target.GetComponent<MineRock>(); var mineRock5 = target.GetComponent<MineRock5>();
                    // A Destructible has no area list, so count becomes 1 and it gets a single
                    // Destroy call.
                    var areas = mineRock ? MineRockAreas.GetValue(mineRock) as IList : mineRock5 ? MineRock5Areas.GetValue(mineRock5) as IList : null;
                    if ((mineRock || mineRock5) && areas == null) { failed = true; status("Deposit is still loading — click to retry"); break; }
                    int count = areas == null ? 1 : areas.Count;
                    for (int i = 0; i < count; i++)
                    {
                        if (!player || player != Player.m_localPlayer || player.IsDead()) yield break;
                        if (!target || !view || !view.IsValid()) break;
                        if (!view.IsOwner()) { failed = true; status("Ownership changed — click remaining deposit to retry"); break; }
                        Collider area = null;
                        if (areas != null)
                        {
                            // MineRock entries are colliders themselves. MineRock5 entries are
                            // objects whose m_collider field holds the collider.
                            area = mineRock ? areas[i] as Collider : AccessTools.Field(areas[i].GetType(), "m_collider").GetValue(areas[i]) as Collider;
                            // Areas that are missing, inactive or disabled are skipped without
                            // counting as a failure.
                            if (!area || !area.gameObject.activeInHierarchy || !area.enabled) continue;
                        }
                        // The loop index is copied so that the lambda captures this iteration's
                        // value.
                        int index = i; var hit = Damage(player, area ? area.bounds.center : target.transform.position, area);
                        string failure = null;
                        try
                        {
                            // Wrapping the native call in Run captures any drops and fragments it
                            // spawns synchronously, and collects them right after the call. The
                            // RPC handlers are called directly with a sender of 0, the hit and the
                            // area index.
                            MiningReturns.Run(player, queue, () =>
                            {
                                if (mineRock) MineRockHit.Invoke(mineRock, new object[] { 0L, hit, index });
                                else if (mineRock5) MineRock5Damage.Invoke(mineRock5, new object[] { 0L, hit, index });
                                else target.GetComponent<Destructible>().Destroy(hit);
                            });
                        }
                        catch (Exception exception)
                        {
                            // Run's finally has already collected whatever dropped before the
                            // exception, so the run only stops here and reports the error.
                            Debug.LogError("[Free Pickaxe Cam] Mining stopped: " + exception);
                            failure = "Mining stopped — native drops kept; see log";
                        }
                        if (failure != null) { failed = true; status(failure); break; }
                        // Yields a frame with a progress message after every 8 areas. With 20
                        // areas, that happens after i = 7 and i = 15.
                        if ((i + 1) % 8 == 0) { status("Mining deposit… " + MiningReturns.Collected + " collected"); yield return null; }
                    }
                    if (failed) break;
                }
                if (!failed) status("Collected " + MiningReturns.Collected + " · " + MiningReturns.Overflow + " dropped beside you");
            }
            finally { done(); }
        }

        /// <summary>
        /// AccessTools returns null for members it cannot find, and Validate checks for that.
        /// </summary>
        private static readonly FieldInfo MineRockAreas = AccessTools.Field(typeof(MineRock), "m_hitAreas");
        private static readonly FieldInfo MineRock5Areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
        private static readonly MethodInfo MineRockHit = AccessTools.Method(typeof(MineRock), "RPC_Hit");
        private static readonly MethodInfo MineRock5Damage = AccessTools.Method(typeof(MineRock5), "RPC_Damage");
    }

    internal static class MiningPolicy
    {
        /// <summary>
        /// Rejects NaN, infinite and negative inputs. The sum is done in double, so 299 + 1 against
        /// a maximum of 300 fits, while 299.5 + 1 does not.
        /// </summary>
        internal static bool FitsWeight(float current, float maximum, float item)
            => !float.IsNaN(current) && !float.IsNaN(maximum) && !float.IsNaN(item) &&
               !float.IsInfinity(current) && !float.IsInfinity(maximum) && !float.IsInfinity(item) &&
               item >= 0f && (double)current + item <= maximum;

        /// <summary>
        /// Matches case-insensitive name prefixes. For example, "MineRock_Copper(Clone)" lowercases
        /// to a string starting with "minerock".
        /// </summary>
        internal static bool MineralName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var value = name.ToLowerInvariant();
            return value.StartsWith("rock") || value.StartsWith("minerock") || value.StartsWith("copperdeposit") ||
                value.StartsWith("silvervein") || value.StartsWith("tindeposit") || value.StartsWith("obsidian") || value.StartsWith("mudpile") ||
                value.StartsWith("flametal") || value.StartsWith("giant_brain") || value.StartsWith("giant_ribs") || value.StartsWith("giant_skull");
        }
    }

    internal static class MiningReturns
    {
        /// <summary>
        /// Holds the state for one Run call: the player, Mine's queue that receives fragments, and
        /// the drops captured while the native call ran.
        /// </summary>
        private sealed class Scope
        {
            internal Player Player;
            internal Queue<GameObject> Fragments;
            internal readonly HashSet<ItemDrop> Drops = new HashSet<ItemDrop>();
        }
        /// <summary>
        /// The Harmony postfixes read this field. It is null outside Run, so drops created at other
        /// times are ignored.
        /// </summary>
        private static Scope current;
        internal static int Collected, Overflow;
        private static readonly MethodInfo Save = AccessTools.Method(typeof(ItemDrop), "Save", Type.EmptyTypes);

        internal static void Run(Player player, Queue<GameObject> fragments, Action native)
        {
            // The outer scope is saved and restored, so a nested Run call keeps it. Collect runs
            // only after the restore, so drops created during collection are not added to the
            // scope being collected.
            var previous = current; var scope = new Scope { Player = player, Fragments = fragments }; current = scope;
            try { native(); }
            finally { current = previous; Collect(scope); }
        }

        private static void Collect(Scope scope)
        {
            // Drops are collected only for the current local player. In any other case they stay
            // where the game spawned them.
            if (!scope.Player || scope.Player != Player.m_localPlayer) return;
            foreach (var drop in scope.Drops)
            {
                if (!drop) continue;
                var dropView = drop.GetComponent<ZNetView>();
                // Only drops whose network object this client owns are changed.
                if (!dropView || !dropView.IsValid() || !dropView.IsOwner()) continue;
                try
                {
                    var inventory = scope.Player.GetInventory();
                    // Items are added one unit at a time, so weight and capacity are checked per
                    // unit. A stack of 30 with room for 12 moves 12, and 18 are counted as
                    // overflow.
                    while (drop.m_itemData.m_stack > 0)
                    {
                        var candidate = drop.m_itemData.Clone(); candidate.m_stack = 1;
                        if (!MiningPolicy.FitsWeight(inventory.GetTotalWeight(), scope.Player.GetMaxCarryWeight(), candidate.GetWeight(-1)) || !inventory.CanAddItem(candidate, 1) || !inventory.AddItem(candidate)) break;
                        drop.m_itemData.m_stack--; Collected++;
                    }
                    if (drop.m_itemData.m_stack == 0) dropView.Destroy();
                    else
                    {
                        // The remainder is placed 0.8 units above the player with its motion
                        // cleared. The ZDO position is updated and Save is called, so the reduced
                        // stack is stored.
                        Overflow += drop.m_itemData.m_stack; var dropPosition = scope.Player.transform.position + Vector3.up * .8f;
                        drop.transform.position = dropPosition;
                        var dropBody = drop.GetComponent<Rigidbody>();
                        if (dropBody) { dropBody.position = dropPosition; dropBody.linearVelocity = Vector3.zero; dropBody.angularVelocity = Vector3.zero; }
                        dropView.GetZDO().SetPosition(dropPosition); Save.Invoke(drop, null);
                    }
                }
                catch (Exception exception)
                {
                    // Tries to save any stack reduction already made before the exception, and
                    // ignores errors from that attempt.
                    try { if (drop && dropView.IsValid() && dropView.IsOwner()) Save.Invoke(drop, null); } catch {}
                    Debug.LogError("[Free Pickaxe Cam] Remaining native loot retained: " + exception);
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "OnCreateNew", new Type[] { typeof(ItemDrop), typeof(bool) })]
        private static class CaptureDrop
        {
            // Because Drops is a HashSet, adding the same drop again has no effect.
            private static void Postfix(ItemDrop item) { if (current != null && item) current.Drops.Add(item); }
        }

        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class CaptureFragments
        {
            private static void Postfix(ZNetView __instance)
            {
                // Any network object that passes IsDeposit while a scope is active is queued into
                // Mine's queue as a fragment.
                if (current != null && __instance && MiningOperation.IsDeposit(__instance.gameObject)) current.Fragments.Enqueue(__instance.gameObject);
            }
        }
    }

    internal static class PickaxeCameraRumble
    {
        /// <summary>
        /// A FieldRef gives a writable reference to the camera's private shake intensity.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, float> Shake = AccessTools.FieldRefAccess<GameCamera, float>("m_shakeIntensity");

        internal static void Stop()
        {
            if (GameCamera.instance) Shake(GameCamera.instance) = 0f;
            ZInput.StopGamepadRumble();
        }

        [HarmonyPatch(typeof(ZInput), "InternalSetGamepadRumble")]
        private static class SuppressFreeCameraRumble
        {
            /// <summary>
            /// Returning false makes Harmony skip the native rumble call whenever a PickaxeCamera
            /// instance exists and is active.
            /// </summary>
            private static bool Prefix() => !PickaxeCamera.Instance || !PickaxeCamera.Instance.Active;
        }
    }

    internal static class StickInput
    {
        /// <summary>
        /// Initialize sets these. An axis that could not be bound returns a constant 0.
        /// </summary>
        internal static Func<float> RightStickX, RightStickY, LeftStickX, LeftStickY;

        internal static void Initialize(Type inputType, Action<string> warning)
        {
            RightStickX = Bind(inputType, "GetJoyRightStickX", warning);
            RightStickY = Bind(inputType, "GetJoyRightStickY", warning);
            LeftStickX = Bind(inputType, "GetJoyLeftStickX", warning);
            LeftStickY = Bind(inputType, "GetJoyLeftStickY", warning);
        }

        /// <summary>
        /// Tries three signatures in order: a parameterless float method, then a method taking one
        /// bool, then any overload whose parameters all have non-by-ref defaults, called by
        /// reflection with those defaults. If none matches, it warns and returns a delegate that
        /// always yields 0.
        /// </summary>
        internal static Func<float> Bind(Type type, string name, Action<string> warning)
        {
            var parameterless = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (parameterless != null && parameterless.ReturnType == typeof(float)) return (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), parameterless);
            var method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(bool) }, null);
            if (method != null && method.ReturnType == typeof(float))
            {
                var call = (Func<bool, float>)Delegate.CreateDelegate(typeof(Func<bool, float>), method);
                var parameter = method.GetParameters()[0];
                // The argument is true only when the parameter's default is the bool value true. A
                // false default, or no default at all, passes false.
                var immediate = parameter.HasDefaultValue && parameter.DefaultValue is bool && (bool)parameter.DefaultValue;
                return () => call(immediate);
            }
            foreach (var candidate in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (candidate.Name != name || candidate.ReturnType != typeof(float)) continue;
                var parameters = candidate.GetParameters();
                if (parameters.Length == 0) continue;
                var arguments = new object[parameters.Length]; bool complete = true;
                for (int index = 0; index < parameters.Length; index++)
                {
                    if (!parameters[index].HasDefaultValue || parameters[index].ParameterType.IsByRef) { complete = false; break; }
                    arguments[index] = parameters[index].DefaultValue;
                }
                // A foreach variable is fresh on each iteration, so the lambda keeps this
                // candidate and its own argument array.
                if (complete) return () => (float)candidate.Invoke(null, arguments);
            }
            warning("Free Pickaxe Cam: unsupported controller axis " + name + ". This axis is disabled; keyboard/mouse remain available.");
            return () => 0f;
        }
    }
}
