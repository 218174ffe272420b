/*
 * Follows one Seesay from its appearance to its attack, once with the flashlight in slot 0 lit and
 * once unlit. The camera is at (0, 1, 0) and the follow time is two seconds.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LethalGrace.Tests
{
    public class SeesayTests : GameTest
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SeesayFliesAtThePlayerUnlessALitFlashlightFlashesItAway(bool flashlightOn)
        {
            PlayerControllerB player = Boot();
            AppearSoon(Plugin.SeesaySpawnChance, Plugin.SeesayMinSpawnTime, Plugin.SeesayMaxSpawnTime);
            Plugin.SeesayMinFollowTime.Value = Plugin.SeesayMaxFollowTime.Value = 2f;
            Plugin.SeesayCooldownTime.Value = 5f;
            AudioSource shipSound = new GameObject("ShipSpeaker").AddComponent<AudioSource>();
            shipSound.volume = 0.8f;
            FlashlightItem flashlight = new GameObject("Flashlight").AddComponent<FlashlightItem>();
            flashlight.isBeingUsed = flashlightOn;
            player.ItemSlots[0] = flashlight;
            Transform camera = GameObject.Find("MainCamera").transform;
            camera.position = new Vector3(0f, 1f, 0f);

            Program.Land("Experimentation");
            // The first round has no quota met and no Seesay is expected in it. The ship then
            // leaves, one frame runs, and the second round has one quota met.
            Assert.False(RunUntil(() => Shown("SeesaySprite"), 2f));
            StartOfRound.Instance.shipHasLanded = false;
            Engine.RunFrame(Program.FrameTime);
            TimeOfDay.Instance.timesFulfilledQuota = 1;
            Program.Land("Assurance");

            Assert.True(RunUntil(() => Shown("SeesaySprite"), 2f));
            Transform seesay = GameObject.Find("SeesaySprite").transform;
            Assert.Equal(3f, Vector3.Distance(seesay.position, camera.position), 2);
            // Turning the camera 90 degrees about y maps its forward (0, 0, 1) to (1, 0, 0). A
            // Seesay kept 3 units ahead therefore ends near (3, 1, 0), and it is given 1.5 s to
            // move there.
            camera.rotation = Quaternion.Euler(0f, 90f, 0f);
            Program.RunFrames(1.5f);
            Assert.True(Vector3.Distance(seesay.position, new Vector3(3f, 1f, 0f)) < 0.2f);

            Assert.True(RunUntil(() => Playing("Attack"), 2f));
            if (flashlightOn)
            {
                // A lit flashlight is expected to flash the Seesay away within half a second of
                // the attack. The five-second cooldown then holds.
                Assert.True(RunUntil(() => Playing("Flashed"), 0.5f));
                Assert.True(RunUntil(() => !Shown("SeesaySprite"), 1f));
                Assert.False(player.isPlayerDead);
                Assert.False(RunUntil(() => Shown("SeesaySprite"), 4.5f));
            }
            else
            {
                Assert.True(RunUntil(() => GameObject.Find("SeesayVideo").GetComponent<RawImage>().color.a == 1f, 1f));
                Assert.Equal(0f, shipSound.volume);
                Assert.True(RunUntil(() => player.isPlayerDead, 1f));
                Assert.Equal(0.8f, shipSound.volume);
            }
        }
    }
}
