/*
 * Drives Kookoo through GameTest's helpers. The first test plays one appearance that counts and
 * then checks the player, once holding an item and once empty-handed. The second test plays a scan
 * attack on HUDManager.PingScan_performed. Timings are shortened so each stage shows within a few
 * seconds of frames.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace LethalGrace.Tests
{
    public class KookooTests : GameTest
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void KookooCountsToItsNumberThenKillsAPlayerHoldingAnItem(bool holdingItem)
        {
            PlayerControllerB player = Boot();
            AppearSoon(Plugin.KookooSpawnChance, Plugin.KookooMinSpawnTime, Plugin.KookooMaxSpawnTime);
            Plugin.KookooAppearDuration.Value = 0.5f;
            Plugin.KookooCountInterval.Value = 0.1f;
            Plugin.KookooCooldownTime.Value = 5f;
            if (holdingItem)
                player.currentlyHeldObjectServer = new GameObject("Shovel").AddComponent<GrabbableObject>();
            Program.Land("Experimentation");

            Assert.True(RunUntil(() => Shown("KookooRoot"), 2f));
            Assert.True(Playing("remember"));
            Assert.True(RunUntil(() => Playing("count"), 1f));
            // With a count interval of 0.1 s, the counting fits in the 8 s allowed. The count
            // source is then found by its clip name and is expected at pitch 1.3, to three
            // decimals.
            Assert.True(RunUntil(() => Playing("check"), 8f));
            AudioSource count = Object.FindObjectsOfType<AudioSource>().Single(s => s.clip?.name == "count");
            Assert.Equal(1.3f, count.pitch, 3);

            if (holdingItem)
            {
                Assert.True(RunUntil(() => Shown("KookooDeathCanvas") && Shown("KookooCopy"), 1f));
                Assert.True(RunUntil(() => Shown("KookooErrorSprite"), 1.5f));
                Assert.True(RunUntil(() => player.isPlayerDead, 1.5f));
                Assert.False(Shown("KookooCopy") || Shown("KookooErrorSprite") || Shown("KookooRoot"));
            }
            else
            {
                Assert.True(RunUntil(() => !Shown("KookooRoot"), 1f));
                Assert.False(player.isPlayerDead);
                Assert.False(RunUntil(() => Shown("KookooRoot"), 4.5f));
                Assert.True(RunUntil(() => Shown("KookooRoot"), 2f));
            }
        }

        [Fact]
        public void KookoosScanAttackBlocksTheScanForItsDuration()
        {
            Boot();
            Plugin.KookooScanAttackChance.Value = 100;
            Plugin.KookooScanBlockDuration.Value = 2f;
            HUDManager hud = HUDManager.Instance;
            Program.Land("Experimentation");
            // One frame runs Start on the components added so far, before the first scan press.
            Engine.RunFrame(Program.FrameTime);

            hud.PingScan_performed();
            Assert.True(Shown("KookooScanAttackRoot"));
            Assert.False(hud.scanUnderWay);
            hud.PingScan_performed();
            Assert.True(Playing("scanerror"));
            Assert.False(hud.scanUnderWay);

            // 2.1 s passes the 2 s block. With the attack chance back to zero, the next press must
            // start a normal scan.
            Program.RunFrames(2.1f);
            Plugin.KookooScanAttackChance.Value = 0;
            hud.PingScan_performed();
            Assert.True(hud.scanUnderWay);
            Assert.False(Shown("KookooScanAttackRoot"));

            // With the manager object destroyed, the patched scan is still expected to go through.
            Object.Destroy(GameObject.Find("KookooManager"));
            hud.scanUnderWay = false;
            hud.PingScan_performed();
            Assert.True(hud.scanUnderWay);
        }
    }
}
