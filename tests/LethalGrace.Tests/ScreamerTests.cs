/*
 * Runs the Litany and Seesay screamers at once, in each order, and checks that the ship sound goes
 * back to 0.8 after the kill. Litany appears after 1 s when it goes first and after 5 s otherwise.
 * Seesay appears after 1 s and follows for 2 s.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace LethalGrace.Tests
{
    public class ScreamerTests : GameTest
    {
        // Both screamers run at once: a disabled video player stands for a video still playing.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OverlappingScreamersGiveTheGameSoundsBackTheirVolume(bool litanyFirst)
        {
            PlayerControllerB player = Boot();
            AppearSoon(Plugin.LitanySpawnChance, Plugin.LitanyMinSpawnTime, Plugin.LitanyMaxSpawnTime);
            if (!litanyFirst) Plugin.LitanyMinSpawnTime.Value = Plugin.LitanyMaxSpawnTime.Value = 5f;
            Plugin.LitanyPrepareDuration.Value = 0.5f;
            Plugin.LitanyWarningDuration.Value = 0.3f;
            AppearSoon(Plugin.SeesaySpawnChance, Plugin.SeesayMinSpawnTime, Plugin.SeesayMaxSpawnTime);
            Plugin.SeesayMinFollowTime.Value = Plugin.SeesayMaxFollowTime.Value = 2f;
            AudioSource shipSound = new GameObject("ShipSpeaker").AddComponent<AudioSource>();
            shipSound.volume = 0.8f;
            GameObject.Find("MainCamera").transform.position = new Vector3(0f, 1f, 0f);
            // One frame runs Start on the components made so far, after which the two video player
            // objects are looked up by name.
            Engine.RunFrame(Program.FrameTime);
            VideoPlayer litanyVideo = GameObject.Find("LitanyVideoPlayer").GetComponent<VideoPlayer>();
            VideoPlayer seesayVideo = GameObject.Find("SeesayVideoPlayer").GetComponent<VideoPlayer>();
            litanyVideo.enabled = seesayVideo.enabled = false;
            TimeOfDay.Instance.timesFulfilledQuota = 1;
            Program.Land("Experimentation");

            Assert.True(RunUntil(() => GameObject.Find("LitanyVideo").GetComponent<RawImage>().color.a == 1f
                && GameObject.Find("SeesayVideo").GetComponent<RawImage>().color.a == 1f, 8f));
            Assert.Equal(0f, shipSound.volume);
            (litanyFirst ? litanyVideo : seesayVideo).enabled = true;
            Assert.True(RunUntil(() => player.isPlayerDead, 1f));
            Assert.Equal(0.8f, shipSound.volume);
        }
    }
}
