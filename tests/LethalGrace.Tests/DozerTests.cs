/*
 * Plays two Dozer appearances. The player survives the first by keeping still once the eyes open,
 * and the second ends when the player walks for a single frame while the eyes are open.
 */
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace LethalGrace.Tests
{
    public class DozerTests : GameTest
    {
        [Fact]
        public void DozerKillsAPlayerWhoMovesWhileItsEyesAreOpenAndSparesOneWhoKeepsStill()
        {
            PlayerControllerB player = Boot();
            AppearSoon(Plugin.DozerSpawnChance, Plugin.DozerMinSpawnTime, Plugin.DozerMaxSpawnTime);
            Plugin.DozerEyeOpenDelay.Value = 0.5f;
            Plugin.DozerOpenEyesDuration.Value = 0.5f;
            Plugin.DozerCooldownTime.Value = 5f;
            Program.Land("Experimentation");

            Assert.True(RunUntil(() => Shown("DozerRoot"), 2f));
            player.isWalking = true;
            // 0.4 s of walking is about twelve frames, which ends before the 0.5 s eye-open delay,
            // so the player is expected to live.
            Program.RunFrames(0.4f);
            Assert.False(player.isPlayerDead);
            player.isWalking = false;
            Assert.True(RunUntil(() => !Shown("DozerRoot"), 1f));
            Assert.False(player.isPlayerDead);

            Assert.False(RunUntil(() => Shown("DozerRoot"), 4.5f));
            Assert.True(RunUntil(() => Shown("DozerRoot"), 2f));
            // 0.6 s is past the 0.5 s delay, so the eyes are open and one walking frame is
            // expected to kill.
            Program.RunFrames(0.6f);
            player.isWalking = true;
            Engine.RunFrame(Program.FrameTime);
            Assert.True(player.isPlayerDead);
            Assert.False(Shown("DozerRoot"));
        }
    }
}
