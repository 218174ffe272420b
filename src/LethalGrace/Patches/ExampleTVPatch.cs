/*
 * Harmony prefix that, just before a TV switches locally, sets the ship room lights to the TV's
 * current on state.
 */
using HarmonyLib;

namespace LethalGrace.Patches;

[HarmonyPatch(typeof(TVScript))]
public class ExampleTVPatch
{
    [HarmonyPatch("SwitchTVLocalClient")]
    [HarmonyPrefix]
    static void SwitchTVPrefix(TVScript __instance)
    {
        StartOfRound.Instance.shipRoomLights.SetShipLightsBoolean(__instance.tvOn);
    }
}
