using System;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalGrace.Tests
{
    // Each test has a new, empty world and no patches until it starts the game through the example's host.
    public abstract class GameTest
    {
        protected GameTest()
        {
            // Engine and the plugin config are shared statics, which is why parallel runs are
            // disabled. Resetting here, and unpatching, keeps patches from an earlier Boot from
            // stacking.
            Engine.Reset();
            new Harmony("LethalGrace").UnpatchAll("LethalGrace");
        }

        // The game started in its game scene, with no entity allowed to appear until a test allows it.
        protected static PlayerControllerB Boot()
        {
            PlayerControllerB player = Program.StartGame("SampleSceneRelay");
            Plugin.DozerSpawnChance.Value = Plugin.KookooSpawnChance.Value = 0;
            Plugin.LitanySpawnChance.Value = Plugin.SeesaySpawnChance.Value = 0;
            return player;
        }

        protected static void AppearSoon(ConfigEntry<int> chance, ConfigEntry<float> minTime, ConfigEntry<float> maxTime)
        {
            chance.Value = 100;
            // Equal min and max give a fixed 1 s wait, and chance 100 always allows the round.
            minTime.Value = maxTime.Value = 1f;
        }

        protected static bool RunUntil(Func<bool> condition, float seconds)
        {
            // Steps in fixed frames and checks after each one, returning true at the first frame
            // where the condition holds.
            for (float time = 0f; time < seconds; time += Program.FrameTime)
            {
                Engine.RunFrame(Program.FrameTime);
                if (condition()) return true;
            }
            return false;
        }

        /// <summary>
        /// Relies on Find skipping inactive objects, so a hidden root counts as not shown.
        /// </summary>
        protected static bool Shown(string name) => GameObject.Find(name) != null;

        protected static bool Playing(string clip) =>
            UnityEngine.Object.FindObjectsOfType<AudioSource>().Any(s => s.isPlaying && s.clip?.name == clip);
    }
}
