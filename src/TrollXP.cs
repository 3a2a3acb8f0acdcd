/*
 * Gives the local player Blood Magic skill gain when a troll they summoned with a Trollstav
 * damages a hostile creature. When the spawn ability is set up, CaptureSpawn writes the caster's
 * ZDOID onto the troll's ZDO. RewardDamage snapshots the victim's health before ApplyDamage and
 * credits the caster only if health then fell. Report either awards on this client or sends a
 * routed RPC to the peer owning the caster, whose Receive checks the packet against the troll's
 * ZDO and the receipt ledger before calling Award. The ready flag gates every step, and Configure
 * must run before any award reads the factor setting.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BloodMagicCompanion
{
    internal static class TrollXP
    {
        /// <summary>
        /// Key on the troll's ZDO holding the caster's ZDOID, so whichever client handles the
        /// damage can find the caster.
        /// </summary>
        internal const string CasterKey = "local.valheim.bloodmagiccompanion.trollCaster.v1";
        internal const string RpcName = "BloodMagicCompanion_TrollHit_v1";
        /// <summary>
        /// Integer on the player's ZDO: 3 while this feature is ready, 0 otherwise; Report reads it
        /// from the caster's ZDO when choosing a route.
        /// </summary>
        internal static readonly int ProtocolHash = StringExtensionMethods.GetStableHashCode(
            "local.valheim.bloodmagiccompanion.trollXp.v1");
        /// <summary>
        /// Shared by Receive for every incoming report; cleared when the feature is toggled and
        /// when a new ZRoutedRpc is built.
        /// </summary>
        private static readonly ReceiptLedger receipts = new ReceiptLedger(4096);
        private static ConfigEntry<float> factorSetting;
        private static bool ready;

        internal static void Configure(ConfigFile config)
        {
            // The value is read at each award and passed with bounds 0.01 to 10 and fallback 0.5,
            // so an out-of-range entry does not reach RaiseSkill as written.
            factorSetting = config.Bind("TrollXP", "Factor", 0.5f,
                "Blood Magic skill gain factor per accepted damage event (not whole skill levels). Range 0.01-10. Caster setting applies. Restart required.");
        }
        internal static void Patch(Harmony harmony)
        {
            foreach (var type in new[] { typeof(CaptureSpawn), typeof(RewardDamage),
                typeof(RegisterProtocol) }) harmony.CreateClassProcessor(type).Patch();
        }
        internal static void SetEnabled(bool enabled)
        {
            // Toggling drops earlier receipts and republishes the protocol level, so peers route
            // by the new state.
            ready = enabled;
            receipts.Clear();
            Advertise(Player.m_localPlayer);
        }
        internal static void Advertise(Player player)
        {
            if (player == null) return;
            var view = player.GetComponent<ZNetView>();
            int level = ready ? 3 : 0;
            // Only the owning client writes, and it skips the write when the stored level already
            // matches.
            if (view != null && view.IsValid() && view.IsOwner() && view.GetZDO().GetInt(ProtocolHash) != level)
                view.GetZDO().Set(ProtocolHash, level);
        }
        private static ZDO Data(Character character)
        {
            ZNetView view = character == null ? null : character.GetComponent<ZNetView>();
            return view == null || !view.IsValid() ? null : view.GetZDO();
        }
        private static ZDO Lookup(ZDOID id) { return ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id); }
        private static Player FindCaster(ZDOID id)
        {
            GameObject obj = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
            return obj == null ? null : obj.GetComponent<Player>();
        }

        [HarmonyPatch(typeof(SpawnAbility), "SetupAoe")]
        private static class CaptureSpawn
        {
            /// <summary>
            /// The owner argument is checked as the troll, and the private m_owner field as the
            /// casting player; the caster is recorded only when it is the local player and this
            /// client also owns the troll.
            /// </summary>
            private static void Prefix(SpawnAbility __instance, Character owner, Character ___m_owner)
            {
                var player = ___m_owner as Player;
                if (!ready || player == null || player != Player.m_localPlayer || !player.IsOwner()
                    || owner == null || !owner.IsOwner()
                    || !TrollXpPolicy.IsSpawn(__instance.gameObject.name)
                    || !TrollXpPolicy.IsTroll(owner.gameObject.name)) return;
                ZDO data = Data(owner);
                if (data == null) return;
                data.Set(CasterKey, player.GetZDOID());
                CasterXP.Trace("Tracked Trollstav caster " + player.GetZDOID() + " for " + owner.GetZDOID());
            }
        }

        /// <summary>
        /// Carries data from Prefix to Postfix through Harmony's __state; a null state means no
        /// credit.
        /// </summary>
        internal sealed class DamageCredit { internal float Before; internal ZDOID Caster, Troll, Victim; }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class RewardDamage
        {
            private static void Prefix(Character __instance, HitData hit, out DamageCredit __state)
            {
                __state = null;
                if (!ready || hit == null || !__instance.IsOwner() || __instance.IsDead()) return;
                var troll = hit.GetAttacker();
                if (troll == null || !TrollXpPolicy.IsTroll(troll.gameObject.name)) return;
                var data = Data(troll);
                if (data == null) return;
                // If the troll has no recorded caster, or the caster's object is not loaded on
                // this client, FindCaster returns null and no credit follows.
                ZDOID id = data.GetZDOID(CasterKey);
                var caster = FindCaster(id);
                // Eligible also excludes player, tamed and training-dummy victims, the troll
                // hitting itself, and victims that are not enemies of the caster.
                if (caster == null || !TrollXpPolicy.Eligible(ready, __instance.IsOwner(), !__instance.IsDead(),
                    __instance.IsPlayer(), __instance.IsTamed(), BaseAI.IsEnemy(caster, __instance),
                    __instance.GetFaction() == Character.Faction.TrainingDummy, troll == __instance,
                    troll.gameObject.name)) return;
                __state = new DamageCredit { Before = __instance.GetHealth(), Caster = id,
                    Troll = troll.GetZDOID(), Victim = __instance.GetZDOID() };
            }
            private static void Postfix(Character __instance, DamageCredit __state)
            {
                // Example: health 100 before and 100 after a fully blocked hit gives no credit;
                // 100 then 80 calls Report.
                if (!ready || __state == null || !TrollXpPolicy.LostHealth(__state.Before,
                    __instance.GetHealth())) return;
                Report(__state);
            }
        }

        private static void Report(DamageCredit credit)
        {
            Player local = Player.m_localPlayer;
            bool self = local != null && local.IsOwner() && local.GetZDOID() == credit.Caster;
            ZDO caster = Lookup(credit.Caster);
            long owner = caster == null ? 0 : caster.GetOwner();
            // With a LocalCaster route the award happens here; with RemoteCaster the report goes
            // to the peer owning the caster's ZDO; any other route drops it.
            var route = RewardRouting.Select(true, false, self,
                caster == null ? 0 : caster.GetInt(ProtocolHash), owner, ZRoutedRpc.instance != null);
            if (route == RewardRoute.LocalCaster) { Award(local, credit.Troll); return; }
            if (route != RewardRoute.RemoteCaster) return;
            // Write order caster, troll, victim, receipt must match the read order in Receive.
            var packet = new ZPackage();
            packet.Write(credit.Caster);
            packet.Write(credit.Troll);
            packet.Write(credit.Victim);
            // A fresh receipt per report lets the receiving ledger tell reports apart.
            packet.Write(Guid.NewGuid().ToString("N"));
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcName, packet);
        }
        private static void Award(Player player, ZDOID troll)
        {
            // Skill is raised only on the caster's own client, for the local player it owns.
            if (!ready || player == null || player != Player.m_localPlayer || !player.IsOwner()) return;
            Skills skills = player.GetSkills();
            if (skills == null) return;
            float factor = CostModel.Setting(factorSetting.Value, 0.01f, 10f, 0.5f);
            skills.RaiseSkill(Skills.SkillType.BloodMagic, factor);
            CasterXP.Trace("Awarded Trollstav Blood Magic XP to local caster, factor " + factor + ", troll " + troll);
        }

        [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new Type[] { typeof(bool) })]
        private static class RegisterProtocol
        {
            private static void Postfix(ZRoutedRpc __instance)
            {
                // Each new ZRoutedRpc needs the handler registered again, and old receipts are
                // discarded with it.
                receipts.Clear();
                __instance.Register<ZPackage>(RpcName, Receive);
            }
        }
        private static void Receive(long sender, ZPackage packet)
        {
            if (!ready) return;
            // A malformed packet makes a read throw; the exception is traced and the report
            // ignored.
            try
            {
                Player local = Player.m_localPlayer;
                if (local == null || !local.IsOwner()) return;
                ZDOID caster = packet.ReadZDOID(), troll = packet.ReadZDOID();
                ZDOID victim = packet.ReadZDOID(); string receipt = packet.ReadString();
                // Rejects reports not addressed to this player, and any that name the caster or
                // the troll as victim.
                if (caster != local.GetZDOID() || victim == caster || victim == troll) return;
                ZDO target = Lookup(victim), creature = Lookup(troll);
                // The troll's ZDO must still name this caster and carry the Troll_Summoned prefab
                // hash; the sender is checked against the victim's owner, or null when the victim
                // ZDO is unknown, and the receipt must be accepted by the ledger.
                if (creature == null || creature.GetZDOID(CasterKey) != caster
                    || creature.GetPrefab() != StringExtensionMethods.GetStableHashCode("Troll_Summoned")
                    || !ReceiptLedger.IsAuthorizedSender(sender,
                        target == null ? (long?)null : target.GetOwner())
                    || !receipts.Accept(sender, receipt, 1f)) return;
                Award(local, troll);
            }
            catch (Exception error) { CasterXP.Trace("Ignored invalid Trollstav XP report: " + error.Message); }
        }
    }

    internal static class TrollXpPolicy
    {
        /// <summary>
        /// Matches both the prefab name and the name Unity gives an instantiated clone.
        /// </summary>
        internal static bool IsTroll(string name) { return name == "Troll_Summoned" || name == "Troll_Summoned(Clone)"; }
        internal static bool IsSpawn(string name)
        {
            return name == "staff_redtroll_spawn" || name == "staff_redtroll_spawn(Clone)";
        }
        internal static bool Eligible(bool active, bool ownsVictim, bool living, bool player, bool tame,
            bool enemy, bool dummy, bool self, string attacker)
        {
            return active && ownsVictim && living && !player && !tame && enemy && !dummy && !self && IsTroll(attacker);
        }
        internal static bool LostHealth(float before, float after)
        {
            // Finite rejects NaN or infinite readings, and a victim already at zero or below never
            // counts.
            return CostModel.Finite(before) && CostModel.Finite(after) && before > 0 && after < before;
        }
    }
}
