using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PickaxeCam
{
    internal static class LocalPlayerVisuals
    {
        private static readonly List<Renderer> _hidden = new List<Renderer>();

        internal static int RendererCount => _hidden.Count;

        internal static void Hide(Player player, Camera camera)
        {
            // Only renderers drawn now are taken, so Restore never shows one the game had hidden.
            // The body stays in the world; only this screen stops drawing it.
            if (!player) return;
            foreach (Renderer renderer in player.GetComponentsInChildren<Renderer>())
                if (renderer.enabled && !_hidden.Contains(renderer))
                {
                    renderer.enabled = false;
                    _hidden.Add(renderer);
                }
        }

        internal static void Restore()
        {
            // Renderers destroyed meanwhile, such as an unequipped item's, are skipped.
            foreach (Renderer renderer in _hidden)
                if (renderer) renderer.enabled = true;
            _hidden.Clear();
        }
    }

    internal static class CircletCameraLight
    {
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Helmet =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        private static Light _light;

        internal static void Update(Player player, Camera camera)
        {
            // The light follows the camera only while the Dvergr circlet is worn and lit.
            ItemDrop.ItemData helmet = player ? Helmet(player) : null;
            Light source = null;
            if (helmet != null && helmet.m_shared.m_name == "$item_helmet_dverger")
                foreach (Light light in player.GetComponentsInChildren<Light>())
                    if (light.enabled) { source = light; break; }
            if (!source || !camera) { Stop(); return; }
            if (!_light)
            {
                _light = new GameObject("PickaxeCam_CircletLight").AddComponent<Light>();
                _light.transform.SetParent(camera.transform, false);
            }
            _light.type = source.type;
            _light.color = source.color;
            _light.intensity = source.intensity;
            _light.range = source.range;
            _light.spotAngle = source.spotAngle;
        }

        internal static void Stop()
        {
            if (_light) Object.Destroy(_light.gameObject);
            _light = null;
        }
    }

    [HarmonyPatch(typeof(ParticleMist), "Update")]
    internal static class FeatherCapeMist
    {
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Shoulder =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        private static readonly List<ParticleSystem> _stopped = new List<ParticleSystem>();

        private static bool Prefix(ParticleMist __instance)
        {
            // While flying with the feather cape worn, the mist is stopped and cleared and the
            // game's update is skipped; otherwise the game's update runs.
            PickaxeCamera owner = PickaxeCamera.Instance;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData cape = player ? Shoulder(player) : null;
            if (!owner || !owner.Active || cape == null || cape.m_shared.m_name != "$item_cape_feather") return true;
            ParticleSystem system = __instance.GetComponent<ParticleSystem>();
            if (system)
            {
                system.Stop();
                system.Clear();
                if (!_stopped.Contains(system)) _stopped.Add(system);
            }
            return false;
        }

        internal static void Clear()
        {
            foreach (ParticleSystem system in _stopped)
                if (system) system.Play();
            _stopped.Clear();
        }
    }
}
