/*
 * Turns the eitr cost of the local player's Blood Magic attacks into a health cost, using Harmony
 * patches on Attack and ItemDrop.ItemData. Configure must run before any cost is computed: it
 * binds the settings into static fields and parses the per-item multipliers, and Patch then
 * applies the four patch classes. Every patch first checks Applies, so attacks it rejects keep
 * their original behaviour. For attacks that pass, the health patch returns the result of Cost,
 * which hands current health, the attack's costs, the skill factor and the settings to
 * CostModel.Cost. The eitr and tooltip-eitr patches return zero, and the tooltip postfix adds a
 * line with the computed health cost.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BloodMagicCompanion
{
    internal static class HealthCosts
    {
        internal static bool Active;
        internal static bool Tooltips;
        internal static float EitrPercent;
        internal static float HealthMultiplier;
        internal static float SkillReduction;
        /// <summary>
        /// Maps a drop prefab name to a multiplier on the whole cost, matched without regard to
        /// case.
        /// </summary>
        private static readonly Dictionary<string, float> Multipliers =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static ConfigFile config;
        private static ManualLogSource log;

        internal static void Configure(ConfigFile settings, ManualLogSource logger)
        {
            config = settings;
            log = logger;
            // Clearing here means a second call does not keep entries from an earlier
            // configuration.
            Multipliers.Clear();
            Tooltips = config.Bind("HealthCosts", "ShowCostInTooltip", true,
                "Show total health cost at your current health and skill. Restart required.").Value;
            EitrPercent = ReadNumber("EitrAsCurrentHealthPercentPerPoint", 0.5f, 0.01f, 10f,
                "Each point of the attack's BASE eitr costs this percentage of CURRENT health. 0.5 means 60 eitr adds 30% current health, before skill discount.");
            HealthMultiplier = ReadNumber("ExistingHealthCostMultiplier", 1f, 0.01f, 10f,
                "Multiply the original flat and current-health-percent cost before adding the eitr surcharge.");
            SkillReduction = ReadNumber("CostReductionAtSkill100", 0.33f, 0f, 0.9f,
                "Linear discount on the ENTIRE converted health cost at Blood Magic level 100. 0.33 = 33%; level 50 receives 16.5%.");
            string item = config.Bind("HealthCosts", "ItemCostMultipliers",
                "StaffShield=1;StaffSkeleton=1;StaffTroll=1",
                "Optional prefab-name=multiplier entries separated by semicolons. Multiplies the ENTIRE cost. Unknown items default to 1. Valid range 0.01 to 100. Last valid duplicate wins. Restart required.").Value;
            // An entry such as "StaffTroll=2.5" splits into the key "StaffTroll" and the value
            // 2.5; empty segments, such as one after a trailing semicolon, are skipped.
            foreach (string part in item.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                string[] pieces = part.Split('=');
                float parsed;
                // An entry is rejected if it does not split into exactly two pieces (so "a=b=c"
                // fails), has a blank name, fails to parse, fails the Finite check, or lies
                // outside 0.01 to 100; otherwise a later duplicate overwrites an earlier one.
                if (pieces.Length != 2 || string.IsNullOrWhiteSpace(pieces[0]) ||
                    !float.TryParse(pieces[1], NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ||
                    !CostModel.Finite(parsed) || parsed < .01f || parsed > 100f)
                { log.LogWarning("Ignoring invalid ItemCostMultipliers entry: " + part); }
                else Multipliers[pieces[0].Trim()] = parsed;
            }
        }

        internal static void Patch(Harmony harmony)
        {
            foreach (Type type in new Type[]
                { typeof(EitrCostPatch), typeof(TooltipEitrPatch), typeof(HealthCostPatch), typeof(CostTooltipPatch) })
                harmony.CreateClassProcessor(type).Patch();
        }

        private static float ReadNumber(string key, float fallback, float minimum, float maximum,
            string description)
        {
            float raw = config.Bind("HealthCosts", key, fallback,
                description + " Valid range: " + minimum.ToString(CultureInfo.InvariantCulture) +
                " to " + maximum.ToString(CultureInfo.InvariantCulture) + ". Restart required.").Value;
            // The warning reports the fallback whenever CostModel.Setting returns something other
            // than the bound value.
            float value = CostModel.Setting(raw, minimum, maximum, fallback);
            if (value != raw) log.LogWarning("Invalid " + key + "; using " + fallback.ToString(CultureInfo.InvariantCulture));
            return value;
        }

        internal static bool Applies(Attack attack, Character character, ItemDrop.ItemData weapon)
        {
            // Only the owned local player's Blood Magic attacks with a positive eitr cost and no
            // self-kill flag qualify; a null attack, character, weapon or shared data returns
            // false.
            return Active && attack != null && character != null && character == Player.m_localPlayer &&
                character.IsOwner() && weapon != null && weapon.m_shared != null &&
                weapon.m_shared.m_skillType == Skills.SkillType.BloodMagic &&
                attack.m_attackEitr > 0 && !attack.m_attackKillsSelf;
        }

        internal static float Cost(Attack attack, Character character, ItemDrop.ItemData weapon)
        {
            float itemMultiplier = 1f;
            // TryGetValue sets itemMultiplier to 0 when the name is missing, which is why the next
            // line restores 1.
            if (weapon.m_dropPrefab != null) Multipliers.TryGetValue(weapon.m_dropPrefab.name, out itemMultiplier);
            if (itemMultiplier <= 0f) itemMultiplier = 1f;
            return CostModel.Cost(character.GetHealth(), attack.m_attackHealth,
                attack.m_attackHealthPercentage, attack.m_attackEitr,
                character.GetSkillFactor(Skills.SkillType.BloodMagic),
                EitrPercent, HealthMultiplier, SkillReduction, itemMultiplier);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackHealth", new System.Type[] { })]
    internal static class HealthCostPatch
    {
        // Returning false skips the original GetAttackHealth, and __result becomes its return
        // value; the triple-underscore parameters receive the Attack's private m_character and
        // m_weapon fields.
        private static bool Prefix(Attack __instance, Humanoid ___m_character,
            ItemDrop.ItemData ___m_weapon, ref float __result)
        {
            if (!HealthCosts.Applies(__instance, ___m_character, ___m_weapon)) return true;
            __result = HealthCosts.Cost(__instance, ___m_character, ___m_weapon);
            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackEitr", new System.Type[] { })]
    internal static class EitrCostPatch
    {
        private static bool Prefix(Attack __instance, Humanoid ___m_character,
            ItemDrop.ItemData ___m_weapon, ref float __result)
        {
            if (!HealthCosts.Applies(__instance, ___m_character, ___m_weapon)) return true;
            // The converted health cost already includes the eitr, so the cast takes none.
            __result = 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltipEitr")]
    internal static class TooltipEitrPatch
    {
        private static bool Prefix(ItemDrop.ItemData __instance, Attack attack, ref float __result)
        {
            // The tooltip call has no character, so the local player is checked in its place.
            if (!HealthCosts.Applies(attack, Player.m_localPlayer, __instance)) return true;
            __result = 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] { })]
    internal static class CostTooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
        {
            if (!HealthCosts.Active || !HealthCosts.Tooltips) return;
            Player player = Player.m_localPlayer;
            // A missing secondary attack is null, and Applies rejects it, so it adds no line.
            foreach (Attack attack in new Attack[] { __instance.m_shared.m_attack, __instance.m_shared.m_secondaryAttack })
            {
                // The cost is shown at the local player's current health and skill.
                if (HealthCosts.Applies(attack, player, __instance))
                    __result += "Health cost: " + HealthCosts.Cost(attack, player, __instance)
                        .ToString("0.#", CultureInfo.InvariantCulture) + "\n";
            }
        }
    }
}
