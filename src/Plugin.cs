/*
 * Entry point for the mod: on load, Awake stores the logger, binds every config entry, loads the
 * sounds, then applies the Harmony patches, in that order. The config entries are static fields
 * that ForestGiantPatches reads through .Value, so they must be bound before any patch can run.
 * Enabled is checked only when a Forest Keeper's Start runs, so changing it affects only keepers
 * that spawn afterwards. VanillaSight is read on every Update, so it takes effect at once.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SirenHead
{
    [BepInPlugin(Guid, PluginName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same string is used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "taldador.sirenhead";
        public const string PluginName = "SirenHead";
        public const string Version = "1.0.0";

        /// <summary>
        /// Stays null until Awake runs; everything that logs through Plugin.Log depends on Awake
        /// having run first.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Static so the patch class can read settings without holding a Plugin instance. Each
        /// entry is null until BindConfig runs, and reading .Value before that would throw.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Height;
        internal static ConfigEntry<float> RoamSpeed;
        internal static ConfigEntry<float> ChaseSpeed;
        internal static ConfigEntry<float> ChaseAcceleration;
        internal static ConfigEntry<float> LockOnRadius;
        internal static ConfigEntry<float> CrouchRadiusMultiplier;
        internal static ConfigEntry<bool> RequireLineOfSight;
        internal static ConfigEntry<bool> ShipIsSafe;
        internal static ConfigEntry<float> GiveUpDistance;
        internal static ConfigEntry<float> MaxChaseSeconds;
        internal static ConfigEntry<float> RelockCooldown;
        /// <summary>
        /// When false, UpdatePrefix zeroes every stealth meter of each Siren Head before the
        /// vanilla Update, so only LockOnRadius decides who gets noticed.
        /// </summary>
        internal static ConfigEntry<bool> VanillaSight;
        internal static ConfigEntry<float> SirenVolume;
        internal static ConfigEntry<float> AmbientVolume;
        internal static ConfigEntry<float> FootstepVolume;
        internal static ConfigEntry<float> AmbientMinSeconds;
        internal static ConfigEntry<float> AmbientMaxSeconds;
        internal static ConfigEntry<bool> CameraShake;

        private void Awake()
        {
            // Assigned first so that anything later in Awake can already log.
            Log = Logger;
            BindConfig();

            Sounds.Load();

            // With no arguments, PatchAll applies every [HarmonyPatch] class in this assembly,
            // ForestGiantPatches included. It comes after BindConfig because those patches
            // dereference Enabled and VanillaSight as soon as a Forest Keeper starts or updates.
            new Harmony(Guid).PatchAll();

            Log.LogInfo("SirenHead 1.0.0 loaded. Forest Keepers are now Siren Head.");
        }

        private void BindConfig()
        {
            // This is the only entry under "General"; the rest are grouped under the plugin name,
            // "Detection" and "Audio" sections.
            Enabled = Config.Bind("General", "Enabled", true,
                "Replace Forest Keepers with Siren Head. Everyone in the lobby should use the same setting.");

            Height = Config.Bind(PluginName, "Height", 18f,
                "How tall it stands, in meters, to the top of the sirens. Moon trees are roughly 15-25m.");
            RoamSpeed = Config.Bind(PluginName, "RoamSpeed", 3.2f,
                "Walking speed while it wanders. Its strides are long, so this already looks slow and heavy.");
            ChaseSpeed = Config.Bind(PluginName, "ChaseSpeed", 9f,
                "Top speed once it has locked on to someone. Sprinting players move at roughly 7-10.");
            ChaseAcceleration = Config.Bind(PluginName, "ChaseAcceleration", 4f,
                "How quickly (speed gained per second) it winds up from walking to its top chase speed.");

            LockOnRadius = Config.Bind("Detection", "LockOnRadius", 30f,
                "Get within this many meters of it and it locks on to you.");
            CrouchRadiusMultiplier = Config.Bind("Detection", "CrouchRadiusMultiplier", 0.6f,
                "Crouching players only get noticed within LockOnRadius times this.");
            RequireLineOfSight = Config.Bind("Detection", "RequireLineOfSight", false,
                "If true, it only locks on to players it can see from its head (trees and rocks can hide you).");
            ShipIsSafe = Config.Bind("Detection", "ShipIsSafe", true,
                "Players inside the ship can't be locked on to, and it gives up the chase if its target gets inside.");
            GiveUpDistance = Config.Bind("Detection", "GiveUpDistance", 140f,
                "It drops the chase if its target gets this far away.");
            MaxChaseSeconds = Config.Bind("Detection", "MaxChaseSeconds", 0f,
                "It gives up a chase after this many seconds. 0 means it never gives up on its own.");
            RelockCooldown = Config.Bind("Detection", "RelockCooldown", 6f,
                "Seconds after a chase ends (or a kill) before it can lock on to anyone again.");
            VanillaSight = Config.Bind("Detection", "VanillaSight", false,
                "Also keep the Forest Keeper's long-range eyesight (spotting players from far away and staring). Off means only LockOnRadius matters.");

            SirenVolume = Config.Bind("Audio", "SirenVolume", 1f,
                "Volume of the siren it blares while chasing, 0 to 1.");
            AmbientVolume = Config.Bind("Audio", "AmbientVolume", 0.85f,
                "Volume of the static, broken radio and distant wails it lets out while wandering, 0 to 1.");
            FootstepVolume = Config.Bind("Audio", "FootstepVolume", 1f,
                "Volume of its footsteps, 0 to 1.");
            AmbientMinSeconds = Config.Bind("Audio", "AmbientMinSeconds", 18f,
                "Shortest gap between its wandering sounds.");
            AmbientMaxSeconds = Config.Bind("Audio", "AmbientMaxSeconds", 45f,
                "Longest gap between its wandering sounds.");
            CameraShake = Config.Bind("Audio", "CameraShake", true,
                "Its footsteps shake your camera when it walks close by.");
        }
    }
}
