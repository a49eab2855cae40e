/*
 * Spawns deposits ahead of the player, enters the camera and checks the outline, the panel text
 * and what one click mines into the inventory or drops beside the body. Count sums every stack of
 * one item name, since the inventory can split an item over several stacks. The last two tests
 * call MiningOperation.IsDeposit and the MiningPolicy weight and name rules directly.
 */
using System.Linq;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;

namespace PickaxeCam.Tests
{
    public class MiningTests : PluginTest
    {
        private int Count(string name) => Player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

        private void Enter(string kind)
        {
            Load();
            // The deposit stands at x 0, z 6, six metres along +Z from the player, who starts at
            // the origin.
            World.Spawn(kind, 0f, 6f);
            Run("press F6", "wait 12");
        }

        [Fact]
        public void AnAimedDepositIsOutlinedGreenInReachAndRedUnderAWard()
        {
            Enter("copper");
            LineRenderer outline = Object.FindObjectsOfType<LineRenderer>().Single();
            Assert.True(outline.enabled);
            Assert.Equal((0.35f, 1f), (outline.startColor.r, outline.startColor.g));
            // The first and tenth points are opposite corners of a box from (−1, 0, 5) to (1, 1.5,
            // 7) around the deposit.
            Near(new Vector3(-1f, 0f, 5f), outline.GetPosition(0));
            Near(new Vector3(1f, 1.5f, 7f), outline.GetPosition(9));
            Assert.Contains("Copper deposit\n\nReady — one click mines this whole deposit", Hud);
            Run("spawn ward 0 6", "wait 1");
            Assert.Equal((1f, 0.3f), (outline.startColor.r, outline.startColor.g));
            Assert.Contains("Out of reach or protected by a ward", Hud);
            Run("press Mouse0", "wait 5");
            Assert.Single(Object.FindObjectsOfType<MineRock5>());
        }

        [Fact]
        public void OneClickMinesEveryAreaOfBothDepositKindsIntoTheInventory()
        {
            Enter("copper");
            Run("press Mouse0", "wait 5");
            Assert.Empty(Object.FindObjectsOfType<MineRock5>());
            Assert.Equal(8, Count("$item_copperore"));
            Assert.Contains("Collected 8 · 0 dropped beside you", Hud);
            Run("spawn tin 0 6", "wait 1", "press Mouse0", "wait 5");
            Assert.Empty(Object.FindObjectsOfType<MineRock>());
            Assert.Equal(6, Count("$item_tinore"));
        }

        [Fact]
        public void ARockAndTheFragmentItSplitsIntoAreMinedByOneClick()
        {
            Enter("bigcopper");
            Run("press Mouse0", "wait 5");
            Assert.Empty(Object.FindObjectsOfType<Destructible>());
            Assert.Empty(Object.FindObjectsOfType<MineRock5>());
            // The rock is destroyed and the fragment it leaves is mined by the same click, giving
            // 2 stone and 6 ore between them.
            Assert.Equal((2, 6), (Count("$item_stone"), Count("$item_copperore")));
        }

        [Fact]
        public void LootPastTheCarryLimitLiesBesideTheBody()
        {
            Enter("copper");
            // With 145 stone carried, only 1 of the 8 ore fits, and the other 7 lie 0.8 m above
            // the body's feet; each drop's stored stack matches its item stack.
            Run("give stone 145", "press Mouse0", "wait 5");
            Assert.Equal(1, Count("$item_copperore"));
            ItemDrop[] drops = Object.FindObjectsOfType<ItemDrop>();
            Assert.Equal(7, drops.Sum(d => d.m_itemData.m_stack));
            Assert.All(drops, d => Near(new Vector3(0f, 0.8f, 0f), d.transform.position));
            Assert.All(drops, d => Assert.Equal(d.m_itemData.m_stack, d.GetComponent<ZNetView>().GetZDO().GetInt("stack")));
            Assert.Contains("Collected 1 · 7 dropped beside you", Hud);
        }

        [Fact]
        public void ASecondClickWhileMiningStartsNothing()
        {
            Enter("bigcopper");
            // The second click lands during the first mining, and the total stays at the 2 + 6 of
            // one bigcopper.
            Run("press Mouse0", "press Mouse0", "wait 5");
            Assert.Contains("Collected 8 · 0 dropped beside you", Hud);
        }

        [Fact]
        public void AHeldButtonMinesOnlyOnce()
        {
            Enter("copper");
            // The tin stands 0.2 m beyond the copper, and ten held frames mine the copper but
            // leave the tin.
            Run("spawn tin 0 6.2", "hold 10 Mouse0");
            Assert.Empty(Object.FindObjectsOfType<MineRock5>());
            Assert.Single(Object.FindObjectsOfType<MineRock>());
        }

        [Fact]
        public void ThePanelShowsTheControlsOfTheDeviceInUseUnlessTurnedOff()
        {
            Enter("rock");
            Assert.Contains("FREE PICKAXE CAM\nrock1\n\nReady", Hud);
            Assert.Contains("WASD: fly · Mouse: look", Hud);
            Run("press PadRightTrigger");
            Assert.Contains("Left stick: fly · Right stick: look", Hud);
            Edit("ShowIndicator = true", "ShowIndicator = false");
            Run("press F12", "press F6", "wait 12");
            Assert.True(Active);
            Assert.Empty(GUI.Labels);
        }

        [Fact]
        public void ADepositWhoseAreasAreNotLoadedAsksForARetry()
        {
            Enter("copper");
            // Reflection clears the deposit's private hit areas, which makes its damage call
            // return early.
            AccessTools.Field(typeof(MineRock5), "m_hitAreas").SetValue(Object.FindObjectsOfType<MineRock5>().Single(), null);
            Run("press Mouse0", "wait 3");
            Assert.Contains("Deposit is still loading — click to retry", Hud);
        }

        [Fact]
        public void OnlyRocksAndOreCountAsDeposits()
        {
            Load();
            Assert.True(MiningOperation.IsDeposit(World.Spawn("rock", 0f, 6f)));
            Assert.False(MiningOperation.IsDeposit(World.Spawn("tree", 3f, 6f)));
            Assert.False(MiningOperation.IsDeposit(Player.gameObject));
            Assert.False(MiningOperation.IsDeposit(ItemDrop.DropItem(Player.RightItem, 1, Vector3.zero, Quaternion.identity).gameObject));
        }

        [Fact]
        public void WeightAndMineralNameRules()
        {
            // Filling exactly to the limit passes and going over fails; in float arithmetic
            // 16777216 + 1 rounds back to 16777216, so a plain sum would pass, but the rule
            // refuses it.
            Assert.True(MiningPolicy.FitsWeight(299.5f, 300f, 0.5f));
            Assert.False(MiningPolicy.FitsWeight(300f, 300f, 0.1f));
            Assert.False(MiningPolicy.FitsWeight(16777216f, 16777216f, 1f));
            Assert.False(MiningPolicy.FitsWeight(float.NaN, 300f, 1f));
            Assert.False(MiningPolicy.FitsWeight(0f, float.PositiveInfinity, 1f));
            Assert.False(MiningPolicy.FitsWeight(0f, 300f, -1f));
            Assert.True(MiningPolicy.MineralName("Rock4_copper"));
            Assert.True(MiningPolicy.MineralName("giant_brain_frac"));
            Assert.False(MiningPolicy.MineralName("Beech1"));
            Assert.False(MiningPolicy.MineralName(null));
        }
    }
}
