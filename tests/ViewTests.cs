/*
 * Tests drive the loaded scene through scripted commands passed to Run, and check what turning the
 * view on with F6, and off with a second press, does to the player's renderers, the camera's
 * lights and the mist particles.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PickaxeCam.Tests
{
    public class ViewTests : PluginTest
    {
        private Renderer[] Renderers => Player.GetComponentsInChildren<Renderer>();
        private static Light[] CameraLights => GameCamera.instance.GetComponentsInChildren<Light>();

        [Fact]
        public void OwnRenderersHideWhileActiveIncludingItemsEquippedMeanwhile()
        {
            Load();
            Run("press F6");
            // Two of the player's renderers are hidden before anything is equipped, and equipping
            // the circlet raises the count to three.
            Assert.Equal(2, Renderers.Count(r => !r.enabled));
            Run("equip circlet", "wait 20");
            Assert.Equal(3, Renderers.Count(r => !r.enabled));
            Run("wait 12", "press F6");
            Assert.All(Renderers, r => Assert.True(r.enabled));
        }

        [Fact]
        public void TheCircletLightFollowsTheCameraWhileWornAndActive()
        {
            Load();
            Run("equip circlet", "press F6");
            // The camera holds exactly one light and the player exactly one, and the camera's
            // light must match the circlet's on five properties.
            Light light = Assert.Single(CameraLights), circlet = Assert.Single(Player.GetComponentsInChildren<Light>());
            Assert.Equal((circlet.type, circlet.color, circlet.intensity, circlet.range, circlet.spotAngle),
                (light.type, light.color, light.intensity, light.range, light.spotAngle));
            Run("unequip circlet", "wait 20");
            Assert.Empty(CameraLights);
            Run("equip circlet", "wait 20");
            Assert.Single(CameraLights);
            Run("wait 12", "press F6");
            Assert.Empty(CameraLights);
        }

        [Fact]
        public void TheFeatherCapeClearsTheMistOnlyWhileActive()
        {
            Load();
            // Single fails the test unless the scene holds exactly one particle system.
            ParticleSystem mist = Object.FindObjectsOfType<ParticleSystem>().Single();
            Run("press F6", "wait 3");
            Assert.True(mist.particleCount > 0);
            Run("equip cape", "wait 1");
            Assert.Equal(0, mist.particleCount);
            Run("wait 12", "press F6");
            Assert.True(mist.particleCount > 0);
        }
    }
}
