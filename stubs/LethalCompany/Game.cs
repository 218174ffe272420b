// Stand-in for Lethal Company's own classes and Unity.Netcode's NetworkBehaviour (not the game):
// the singletons, the local player and the ship's things, with only the members LethalGrace calls.
// Methods that a Harmony patch targets are never inlined, so the patch is always reached.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    public SelectableLevel currentLevel;
    public bool shipHasLanded;
    public ShipLights shipRoomLights;

    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public bool scanUnderWay;

    private void Awake() => Instance = this;

    /// <summary>
    /// Empty here: nothing shakes, unlike the game's HUD, which shakes the camera.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PingScan_performed() => scanUnderWay = true;
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;

    public int timesFulfilledQuota;

    private void Awake() => Instance = this;
}

public class SelectableLevel
{
    public string sceneName;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class TVScript : NetworkBehaviour
{
    public bool tvOn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchTVLocalClient() => tvOn = !tvOn;
}

public class ShipLights : NetworkBehaviour
{
    public bool areLightsOn = true;

    public void SetShipLightsBoolean(bool setLights) => areLightsOn = setLights;
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isBeingUsed;
}

public class FlashlightItem : GrabbableObject { }

public enum CauseOfDeath { Unknown }

public enum ScreenShakeType { VeryStrong }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public bool isInHangarShipRoom;
        public bool isCrouching;
        public bool isWalking;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public QuickMenuManager quickMenuManager;

        /// <summary>
        /// This only marks the player dead and ignores every argument, whereas the game's version
        /// also plays the death and can spawn a body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false) => isPlayerDead = true;
    }
}

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsOwner { get; set; }
    }
}
