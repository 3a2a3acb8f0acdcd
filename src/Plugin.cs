/*
 * Serves as the plug-in's entry point: Awake gives the shared logger and config to the cost and
 * troll-XP code, patches both with one Harmony instance and then enables them, and Update keeps
 * advertising the local player's level.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace BloodMagicCompanion
{
    [BepInPlugin(Id, "Blood Magic Companion", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Id = "local.valheim.bloodmagiccompanion";

        private void Awake()
        {
            CasterXP.Log = Logger;
            HealthCosts.Configure(Config, Logger);
            TrollXP.Configure(Config);
            var harmony = new Harmony(Id);
            HealthCosts.Patch(harmony);
            TrollXP.Patch(harmony);
            HealthCosts.Active = true;
            TrollXP.SetEnabled(true);
        }

        // No local player exists yet when Awake runs, so its level is advertised once one does.
        private void Update()
        {
            TrollXP.Advertise(Player.m_localPlayer);
        }
    }

    internal static class CasterXP
    {
        /// <summary>
        /// Set by Plugin.Awake, and Trace needs it to be set first.
        /// </summary>
        internal static ManualLogSource Log;

        internal static void Trace(string message)
        {
            Log.LogDebug(message);
        }
    }
}
