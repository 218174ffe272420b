/*
 * BepInEx plugin entry point that binds every configuration entry into static fields, applies all
 * Harmony patches in the assembly, and subscribes to scene loads. When a scene whose name contains
 * "Sample" loads, it makes sure one manager GameObject exists for each of the four behaviour
 * types, creating any that are missing. The static config fields and the static Logger are shared
 * state, set in Awake before patching and before any scene callback can run, so code that runs
 * after Awake can read them.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using DozerEntity;
using KookooEntity;
using LitanyEntity;
using SeesayEntity;
using BepInEx.Configuration;
using UnityEngine;

namespace LethalGrace;

[BepInPlugin("LethalGrace", "LethalGrace", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set once in Awake; null until BepInEx has created the plugin component.
    /// </summary>
    public static Plugin Instance { get; private set; }

    /// <summary>
    /// Hides the inherited instance Logger so static members such as Patch and Unpatch can log
    /// without an instance.
    /// </summary>
    internal new static ManualLogSource Logger { get; private set; }
    /// <summary>
    /// Null until Patch first runs; Unpatch checks for that.
    /// </summary>
    internal static Harmony? Harmony { get; set; }

    private void Awake()
    {
        // Copies the instance logger into the static property before anything else, because Patch
        // below logs through it.
        Logger = base.Logger;
        Instance = this;

        // Config.Bind writes the default to the config file on first run and afterwards returns
        // the stored value, so editing the file overrides these defaults. The chance descriptions
        // give 0-100, but the binding applies no range check.
        DozerSpawnChance = Config.Bind("Dozer", "SpawnChance", 30, "Dozer appear chance each round (0-100)");
        DozerEyeOpenDelay = Config.Bind("Dozer", "EyeOpenDelay", 1.5f, "Time before Dozer opens its eyes");
        DozerOpenEyesDuration = Config.Bind("Dozer", "OpenEyesDuration", 0.5f, "How long Dozer keeps its eyes open");
        DozerMinSpawnTime = Config.Bind("Dozer", "MinSpawnTime", 30f, "Minimum time before Dozer appears");
        DozerMaxSpawnTime = Config.Bind("Dozer", "MaxSpawnTime", 200f, "Maximum time before Dozer appears");
        DozerCooldownTime = Config.Bind("Dozer", "CooldownTime", 60f, "Cooldown before Dozer can appear again");

        KookooSpawnChance = Config.Bind("Kookoo", "SpawnChance", 30, "Chance of Kookoo appearing each round (0-100)");
        KookooMinSpawnTime = Config.Bind("Kookoo", "MinSpawnTime", 30f, "Minimum time before Kookoo appears");
        KookooMaxSpawnTime = Config.Bind("Kookoo", "MaxSpawnTime", 200f, "Maximum time before Kookoo appears");
        KookooCooldownTime = Config.Bind("Kookoo", "CooldownTime", 60f, "Cooldown before Kookoo can appear again");
        KookooAppearDuration = Config.Bind("Kookoo", "AppearDuration", 2f, "Time Kookoo shows the number before counting");
        KookooCountInterval = Config.Bind("Kookoo", "CountInterval", 1f, "Time between each count");
        KookooScanAttackChance = Config.Bind("Kookoo", "ScanAttackChance", 1, "Chance of Kookoo appearing on scan (0-100)");
        KookooScanBlockDuration = Config.Bind("Kookoo", "ScanBlockDuration", 30f, "How long scan is blocked after Kookoo attack");

        LitanySpawnChance = Config.Bind("Litany", "SpawnChance", 35, "Chance of Litany appearing each round (0-100)");
        LitanyMinSpawnTime = Config.Bind("Litany", "MinSpawnTime", 10f, "Minimum time before Litany appears");
        LitanyMaxSpawnTime = Config.Bind("Litany", "MaxSpawnTime", 30f, "Maximum time before Litany appears");
        LitanyPrepareDuration = Config.Bind("Litany", "PrepareDuration", 4f, "Time before first eye warning");
        LitanyWarningDuration = Config.Bind("Litany", "WarningDuration", 1.5f, "Duration of warning animation");
        LitanyOpenEyeDuration = Config.Bind("Litany", "OpenEyeDuration", 0.5f, "How long eye stays open");
        LitanyBetweenEyesDuration = Config.Bind("Litany", "BetweenEyesDuration", 2f, "Time between each eye attack");
        LitanyCooldownTime = Config.Bind("Litany", "CooldownTime", 60f, "Cooldown time in seconds before Litany can appear again");
        LitanyShakeSpeed = Config.Bind("Litany", "ShakeSpeed", 0.05f, "Speed of Litany shaking (lower = faster)");

        SeesaySpawnChance = Config.Bind("Seesay", "SpawnChance", 50, "Chance of Seesay appearing each round (0-100)");
        SeesayMinSpawnTime = Config.Bind("Seesay", "MinSpawnTime", 30f, "Minimum time before Seesay appears");
        SeesayMaxSpawnTime = Config.Bind("Seesay", "MaxSpawnTime", 90f, "Maximum time before Seesay appears");
        SeesaySpeed = Config.Bind("Seesay", "SeesaySpeed", 5f, "Speed of Seesay flying towards player");
        SeesayCooldownTime = Config.Bind("Seesay", "CooldownTime", 60f, "Cooldown time in seconds before Seesay can appear again");
        SeesayMinFollowTime = Config.Bind("Seesay", "MinFollowTime", 3f, "Minimum time before Seesay opens its eye");
        SeesayMaxFollowTime = Config.Bind("Seesay", "MaxFollowTime", 8f, "Maximum time before Seesay opens its eye");
        SeesayEnableTrainSound = Config.Bind("Seesay", "EnableTrainSound", true, "Enable Seesay train sound");

        // Runs after all Bind calls, so any patched method that reads a config entry finds it
        // already assigned.
        Patch();

        // Subscribing here means the handler fires for every later scene load for as long as the
        // plugin lives, not only the first.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        Logger.LogInfo($"LethalGrace v1.0.0 has loaded!");
    }

    private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        // Returns unless the name is exactly "SampleSceneRelay" or contains "Sample". Since
        // "SampleSceneRelay" itself contains "Sample", the effect is that any name containing
        // "Sample" passes, and every other scene is ignored.
        if (scene.name != "SampleSceneRelay" && !scene.name.Contains("Sample")) return;

        Logger.LogInfo("LethalGrace: игровая сцена загружена!");

        // FindObjectOfType only finds active objects, so a manager is created when none is
        // currently active. This keeps repeated loads of a matching scene from adding a second
        // manager of the same type while one is still present.
        if (FindObjectOfType<DozerBehaviour>() == null)
        {
            // The manager is a bare GameObject whose only component is the behaviour added on the
            // next line.
            var managerObj = new GameObject("DozerManager");
            managerObj.AddComponent<DozerBehaviour>();
            Logger.LogInfo("LethalGrace: DozerManager создан!");
        }
        if (FindObjectOfType<KookooBehaviour>() == null)
        {
            var managerObj = new GameObject("KookooManager");
            managerObj.AddComponent<KookooBehaviour>();
            Logger.LogInfo("LethalGrace: KookooManager создан!");
        }
        if (FindObjectOfType<LitanyBehaviour>() == null)
        {
            var managerObj = new GameObject("LitanyManager");
            managerObj.AddComponent<LitanyBehaviour>();
            Debug.Log("LethalGrace: LitanyManager создан!");
        }
        if (FindObjectOfType<SeesayBehaviour>() == null)
        {
            var managerObj = new GameObject("SeesayManager");
            managerObj.AddComponent<SeesayBehaviour>();
            Debug.Log("LethalGrace: SeesayManager создан!");
        }
    }

    internal static void Patch()
    {
        // The ??= reuses the existing Harmony instance if Patch is called again, so the id stays
        // the same and Unpatch can still find these patches.
        Harmony ??= new Harmony("LethalGrace");

        Logger.LogDebug("Patching...");

        // PatchAll with no argument scans the calling assembly for classes marked with
        // HarmonyPatch, which picks up ExampleTVPatch.
        Harmony.PatchAll();

        Logger.LogDebug("Finished patching!");
    }

    internal static void Unpatch()
    {
        Logger.LogDebug("Unpatching...");

        // UnpatchAll with this instance's id removes only patches registered under that id,
        // leaving other mods' patches in place. The null-conditional makes this a no-op if Patch
        // never ran.
        Harmony?.UnpatchAll(Harmony.Id);

        Logger.LogDebug("Finished unpatching!");
    }

    // === CONFIG ===
    public static ConfigEntry<int> DozerSpawnChance;
    /// <summary>
    /// The float durations and times in these groups are in seconds, per the Litany and Seesay
    /// cooldown descriptions.
    /// </summary>
    public static ConfigEntry<float> DozerEyeOpenDelay;
    public static ConfigEntry<float> DozerOpenEyesDuration;
    public static ConfigEntry<float> DozerMinSpawnTime;
    public static ConfigEntry<float> DozerMaxSpawnTime;
    public static ConfigEntry<float> DozerCooldownTime;

    public static ConfigEntry<int> KookooSpawnChance;
    public static ConfigEntry<float> KookooMinSpawnTime;
    public static ConfigEntry<float> KookooMaxSpawnTime;
    public static ConfigEntry<float> KookooCooldownTime;
    public static ConfigEntry<float> KookooAppearDuration;
    public static ConfigEntry<float> KookooCountInterval;
    public static ConfigEntry<int> KookooScanAttackChance;
    public static ConfigEntry<float> KookooScanBlockDuration;

    public static ConfigEntry<int> LitanySpawnChance;
    public static ConfigEntry<float> LitanyMinSpawnTime;
    public static ConfigEntry<float> LitanyMaxSpawnTime;
    public static ConfigEntry<float> LitanyPrepareDuration;
    public static ConfigEntry<float> LitanyWarningDuration;
    public static ConfigEntry<float> LitanyOpenEyeDuration;
    public static ConfigEntry<float> LitanyBetweenEyesDuration;
    public static ConfigEntry<float> LitanyCooldownTime;
    /// <summary>
    /// Per its description, a lower value makes Litany shake faster.
    /// </summary>
    public static ConfigEntry<float> LitanyShakeSpeed;

    public static ConfigEntry<int> SeesaySpawnChance;
    public static ConfigEntry<float> SeesayMinSpawnTime;
    public static ConfigEntry<float> SeesayMaxSpawnTime;
    public static ConfigEntry<float> SeesaySpeed;
    public static ConfigEntry<float> SeesayCooldownTime;
    public static ConfigEntry<bool> SeesayEnableTrainSound;
    public static ConfigEntry<float> SeesayMinFollowTime;
    public static ConfigEntry<float> SeesayMaxFollowTime;
}
