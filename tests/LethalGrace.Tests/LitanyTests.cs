/*
 * Plays Litany's appearance with shortened stages, once crouching and once standing, and checks
 * that opening the quick menu hides it for a frame. A second test forces an appearance after the
 * spawn chance refused one. A ShipSpeaker AudioSource set to 0.8 shows whether the game's sound is
 * muted and then given back.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LethalGrace.Tests
{
    public class LitanyTests : GameTest
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LitanyOpensItsEyesInTurnAndKillsAPlayerWhoStands(bool crouching)
        {
            PlayerControllerB player = Boot();
            AppearSoon(Plugin.LitanySpawnChance, Plugin.LitanyMinSpawnTime, Plugin.LitanyMaxSpawnTime);
            Plugin.LitanyPrepareDuration.Value = 0.5f;
            Plugin.LitanyWarningDuration.Value = 0.3f;
            Plugin.LitanyOpenEyeDuration.Value = 0.3f;
            Plugin.LitanyBetweenEyesDuration.Value = 0.3f;
            Plugin.LitanyCooldownTime.Value = 5f;
            AudioSource shipSound = new GameObject("ShipSpeaker").AddComponent<AudioSource>();
            shipSound.volume = 0.8f;
            // Crouching is what spares the player: the crouching run sees all three eyes open and
            // the Litany leave, while the standing run dies after the first eye.
            player.isCrouching = crouching;
            Program.Land("Experimentation");

            Assert.True(RunUntil(() => Shown("LitanyRoot"), 2f));
            Assert.True(Playing("idle"));
            player.quickMenuManager.isMenuOpen = true;
            // The menu check works frame by frame: the Litany is hidden on the frame the menu is
            // open and shown again on the next.
            Engine.RunFrame(Program.FrameTime);
            Assert.False(Shown("LitanyRoot"));
            player.quickMenuManager.isMenuOpen = false;
            Engine.RunFrame(Program.FrameTime);
            Assert.True(Shown("LitanyRoot"));

            Assert.True(RunUntil(() => Playing("open1"), 2f));
            if (crouching)
            {
                Assert.True(RunUntil(() => Playing("open2"), 2f));
                Assert.True(RunUntil(() => Playing("open3"), 2f));
                Assert.True(RunUntil(() => !Shown("LitanyRoot"), 1f));
                Assert.False(player.isPlayerDead);
                Assert.False(RunUntil(() => Shown("LitanyRoot"), 4.5f));
            }
            else
            {
                // One frame after open1 starts, the video is expected to be fully visible and the
                // ship sound muted, with the player still alive until the kill follows within a
                // second.
                Engine.RunFrame(Program.FrameTime);
                Assert.Equal(1f, GameObject.Find("LitanyVideo").GetComponent<RawImage>().color.a);
                Assert.Equal(0f, shipSound.volume);
                Assert.False(player.isPlayerDead);
                Assert.True(RunUntil(() => player.isPlayerDead, 1f));
                Assert.Equal(0.8f, shipSound.volume);
            }
        }

        [Fact]
        public void LitanyForcedToAppearComesInARoundItsChanceRefused()
        {
            Boot();
            Program.Land("Experimentation");
            // Boot set the chance to zero, so no Litany comes by itself.
            Assert.False(RunUntil(() => Shown("LitanyRoot"), 1f));

            Object.FindObjectOfType<LitanyEntity.LitanyBehaviour>().ForceAppear();
            Assert.True(RunUntil(() => Shown("LitanyRoot"), 1f));
        }
    }
}
