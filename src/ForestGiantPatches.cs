using GameNetcodeStuff;
using HarmonyLib;

namespace SirenHead
{
    // Hooks on the vanilla Forest Keeper that hand control to SirenHeadController.
    [HarmonyPatch(typeof(ForestGiantAI))]
    internal static class ForestGiantPatches
    {
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void StartPostfix(ForestGiantAI __instance)
        {
            // This is read only when a giant starts. Giants that start while it is off get no
            // controller, and every other hook skips them.
            if (!Plugin.Enabled.Value) return;

            // A failure here is logged instead of being thrown out of the vanilla Start.
            try
            {
                var controller = __instance.gameObject.AddComponent<SirenHeadController>();
                controller.Init(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Couldn't turn a Forest Keeper into Siren Head: " + e);
            }
        }

        // Keep the vanilla long-range eyesight off unless the config asks otherwise,
        // by zeroing the stealth meters every frame before the vanilla Update runs.
        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        private static void UpdatePrefix(ForestGiantAI __instance)
        {
            if (Plugin.VanillaSight.Value) return;
            if (__instance.playerStealthMeters == null) return;
            // Only giants with a controller are blinded; ordinary Forest Keepers keep their
            // meters.
            if (Get(__instance) == null) return;

            // This has to run as a prefix. The vanilla Update reads these meters, so clearing them
            // afterwards would be too late.
            for (int i = 0; i < __instance.playerStealthMeters.Length; i++)
            {
                __instance.playerStealthMeters[i] = 0f;
            }
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(ForestGiantAI __instance)
        {
            // This runs after the vanilla Update has finished for this frame.
            SirenHeadController controller = Get(__instance);
            if (controller != null) controller.AfterGiantUpdate();
        }

        [HarmonyPatch("DoAIInterval")]
        [HarmonyPostfix]
        private static void DoAIIntervalPostfix(ForestGiantAI __instance)
        {
            SirenHeadController controller = Get(__instance);
            if (controller != null) controller.AfterAIInterval();
        }

        // Runs before the vanilla body and tells the controller who is being grabbed.
        [HarmonyPatch("BeginEatPlayer")]
        [HarmonyPrefix]
        private static void BeginEatPlayerPrefix(ForestGiantAI __instance, PlayerControllerB playerBeingEaten)
        {
            SirenHeadController controller = Get(__instance);
            // A null player is never passed on to the controller.
            if (controller != null && playerBeingEaten != null) controller.OnGrab(playerBeingEaten);
        }

        // A Forest Keeper that is not Siren Head has no controller, so this returns null for it.
        private static SirenHeadController Get(ForestGiantAI giant)
        {
            return giant.GetComponent<SirenHeadController>();
        }
    }
}
