// The start: does the host's part and no more. As BepInEx does, it adds the plugin to a
// GameObject; as the game does, it makes the game's singletons and the local player, loads the
// game scene, and plays rounds on moons, frame by frame. What shows is the plugin's own log.
using System;
using GameNetcodeStuff;
using LethalGrace;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    public const float FrameTime = 1f / 30f;

    public static void Main()
    {
        PlayerControllerB player = StartGame("SampleSceneRelay");
        string[] moons = { "Experimentation", "Assurance", "Vow" };
        for (int round = 0; round < moons.Length; round++)
        {
            TimeOfDay.Instance.timesFulfilledQuota = round;
            Console.WriteLine($"=== The ship lands on {moons[round]} (quotas met: {round}) ===");
            Land(moons[round]);
            RunFrames(180f);
            Console.WriteLine($"=== The ship leaves {moons[round]}; the player is {(player.isPlayerDead ? "dead" : "alive")} ===");
            StartOfRound.Instance.shipHasLanded = false;
            player.isPlayerDead = false;
            RunFrames(5f);
        }
    }

    public static PlayerControllerB StartGame(string scene)
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        GameObject systems = new GameObject("Systems");
        systems.AddComponent<StartOfRound>().shipRoomLights = systems.AddComponent<ShipLights>();
        systems.AddComponent<GameNetworkManager>();
        systems.AddComponent<HUDManager>();
        systems.AddComponent<TimeOfDay>();

        GameObject playerObject = new GameObject("Player");
        PlayerControllerB player = playerObject.AddComponent<PlayerControllerB>();
        player.IsOwner = true;
        player.isPlayerControlled = true;
        player.quickMenuManager = playerObject.AddComponent<QuickMenuManager>();
        GameNetworkManager.Instance.localPlayerController = player;
        new GameObject("MainCamera").AddComponent<Camera>();

        SceneManager.LoadScene(scene);
        return player;
    }

    public static void Land(string moon)
    {
        StartOfRound.Instance.currentLevel = new SelectableLevel { sceneName = moon };
        StartOfRound.Instance.shipHasLanded = true;
    }

    public static void RunFrames(float seconds)
    {
        for (int frame = 0; frame < seconds / FrameTime; frame++)
            Engine.RunFrame(FrameTime);
    }
}
