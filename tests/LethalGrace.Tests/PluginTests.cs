/*
 * Checks the plugin's start-up and the reactions its entities share. These are every config entry
 * bound with its default, the Harmony patch counts, the four managers made only in the game scene,
 * and the TV patch on the ship lights. The last two tests check how a player's death or the ship
 * leaving hides entities, and ShowAll brings every entity onto the screen at once for them.
 */
using System.Linq;
using DozerEntity;
using GameNetcodeStuff;
using HarmonyLib;
using KookooEntity;
using LitanyEntity;
using SeesayEntity;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace LethalGrace.Tests
{
    public class PluginTests : GameTest
    {
        /// <summary>
        /// Section, key and default of each setting, 31 in all. The defaults are boxed, so their
        /// types matter too: Assert.Equal on objects fails for an int 30 against a float 30f.
        /// </summary>
        private static readonly (string Section, string Key, object Default)[] Settings =
        {
            ("Dozer", "SpawnChance", 30), ("Dozer", "EyeOpenDelay", 1.5f), ("Dozer", "OpenEyesDuration", 0.5f),
            ("Dozer", "MinSpawnTime", 30f), ("Dozer", "MaxSpawnTime", 200f), ("Dozer", "CooldownTime", 60f),
            ("Kookoo", "SpawnChance", 30), ("Kookoo", "MinSpawnTime", 30f), ("Kookoo", "MaxSpawnTime", 200f),
            ("Kookoo", "CooldownTime", 60f), ("Kookoo", "AppearDuration", 2f), ("Kookoo", "CountInterval", 1f),
            ("Kookoo", "ScanAttackChance", 1), ("Kookoo", "ScanBlockDuration", 30f),
            ("Litany", "SpawnChance", 35), ("Litany", "MinSpawnTime", 10f), ("Litany", "MaxSpawnTime", 30f),
            ("Litany", "PrepareDuration", 4f), ("Litany", "WarningDuration", 1.5f), ("Litany", "OpenEyeDuration", 0.5f),
            ("Litany", "BetweenEyesDuration", 2f), ("Litany", "CooldownTime", 60f), ("Litany", "ShakeSpeed", 0.05f),
            ("Seesay", "SpawnChance", 50), ("Seesay", "MinSpawnTime", 30f), ("Seesay", "MaxSpawnTime", 90f),
            ("Seesay", "SeesaySpeed", 5f), ("Seesay", "CooldownTime", 60f), ("Seesay", "MinFollowTime", 3f),
            ("Seesay", "MaxFollowTime", 8f), ("Seesay", "EnableTrainSound", true),
        };

        [Fact]
        public void StartUpBindsEverySettingWithItsDefaultAndAppliesThePatches()
        {
            Program.StartGame("SampleSceneRelay");

            Assert.Equal(Settings.Length, Plugin.Instance.Config.Count);
            foreach (var (section, key, value) in Settings)
                Assert.Equal(value, Plugin.Instance.Config[section, key].BoxedValue);
            // Same, not Equal: the static field must hold the very entry the config returns, so
            // setting its Value changes the bound setting.
            Assert.Same(Plugin.SeesayMaxFollowTime, Plugin.Instance.Config["Seesay", "MaxFollowTime"]);

            // Counts are checked, not just presence, so a second set of patches would fail.
            // GameTest's constructor unpatches the LethalGrace id before each test.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(TVScript), "SwitchTVLocalClient")).Prefixes);
            Assert.Equal(2, Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "KillPlayer")).Postfixes.Count);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(HUDManager), "PingScan_performed")).Prefixes);
        }

        [Fact]
        public void OnlyTheGameSceneCreatesTheManagersAndOnlyOnce()
        {
            Program.StartGame("MainMenu");
            // StartGame loaded MainMenu, so no manager should exist yet. The two loads of the game
            // scene that follow must still give exactly one of each.
            Assert.Equal(new[] { 0, 0, 0, 0 }, Managers());

            SceneManager.LoadScene("SampleSceneRelay");
            SceneManager.LoadScene("SampleSceneRelay");
            Assert.Equal(new[] { 1, 1, 1, 1 }, Managers());
        }

        private static int[] Managers() => new[]
        {
            Count<DozerBehaviour>("DozerManager"), Count<KookooBehaviour>("KookooManager"),
            Count<LitanyBehaviour>("LitanyManager"), Count<SeesayBehaviour>("SeesayManager"),
        };

        /// <summary>
        /// Counts only components of type T on an object with the given name, so the same behaviour
        /// on any other object is left out.
        /// </summary>
        private static int Count<T>(string manager) where T : Component =>
            Object.FindObjectsOfType<T>().Count(behaviour => behaviour.name == manager);

        [Fact]
        public void SwitchingTheTvSetsTheShipLightsToTheTvsStateBeforeTheSwitch()
        {
            Program.StartGame("SampleSceneRelay");
            TVScript tv = new GameObject("Television").AddComponent<TVScript>();
            ShipLights lights = StartOfRound.Instance.shipRoomLights;

            // The TV starts off, so the first switch turns it on and sets the lights to its old
            // state, off. The second switch does the reverse.
            tv.SwitchTVLocalClient();
            Assert.True(tv.tvOn);
            Assert.False(lights.areLightsOn);

            tv.SwitchTVLocalClient();
            Assert.False(tv.tvOn);
            Assert.True(lights.areLightsOn);
        }

        // Dozer, Kookoo, Litany and Seesay all on the overlay at once.
        private static PlayerControllerB ShowAll()
        {
            PlayerControllerB player = Boot();
            AppearSoon(Plugin.DozerSpawnChance, Plugin.DozerMinSpawnTime, Plugin.DozerMaxSpawnTime);
            AppearSoon(Plugin.KookooSpawnChance, Plugin.KookooMinSpawnTime, Plugin.KookooMaxSpawnTime);
            AppearSoon(Plugin.LitanySpawnChance, Plugin.LitanyMinSpawnTime, Plugin.LitanyMaxSpawnTime);
            AppearSoon(Plugin.SeesaySpawnChance, Plugin.SeesayMinSpawnTime, Plugin.SeesayMaxSpawnTime);
            // One quota is met here because SeesayTests sees no Seesay in its round with none met,
            // and does see one after a quota is met.
            TimeOfDay.Instance.timesFulfilledQuota = 1;
            Program.Land("Experimentation");
            Assert.True(RunUntil(() => Shown("DozerRoot") && Shown("KookooRoot") && Shown("LitanyRoot") && Shown("SeesaySprite"), 2f));
            return player;
        }

        [Fact]
        public void TheLocalPlayersDeathHidesAShowingLitanyAndSeesay()
        {
            PlayerControllerB player = ShowAll();

            // This player was set neither as owner nor as GameNetworkManager's
            // localPlayerController, so its death must leave both entities shown.
            new GameObject("OtherPlayer").AddComponent<PlayerControllerB>().KillPlayer(Vector3.zero);
            Assert.True(Shown("LitanyRoot") && Shown("SeesaySprite"));

            player.KillPlayer(Vector3.zero);
            Assert.False(Shown("LitanyRoot"));
            Assert.False(Shown("SeesaySprite"));
        }

        [Fact]
        public void TheShipLeavingTheMoonHidesEveryShowingEntity()
        {
            ShowAll();

            StartOfRound.Instance.shipHasLanded = false;
            // A single frame is all the time the test gives for every entity to hide.
            Engine.RunFrame(Program.FrameTime);

            Assert.Equal(new[] { false, false, false, false },
                new[] { Shown("DozerRoot"), Shown("KookooRoot"), Shown("LitanyRoot"), Shown("SeesaySprite") });
        }
    }
}
