/*
 * Runs the plug-in in-process against the game classes: one host Plugin patches them once, and
 * each test rebuilds the world with World.StartSession. Where settings matter, a test first
 * reconfigures HealthCosts from a temporary file. Cost tests read health, eitr or tooltip text
 * after a cast, and XP tests hit enemies with a summoned troll, switching clients so that reports
 * pass through the queued RPCs.
 */
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using BloodMagicCompanion;
using UnityEngine;
using Xunit;

// The tests share the game's static state and the plug-in's patches.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests
{
    /// <summary>
    /// Static, so the plug-in is added and its patches applied once for the whole run rather than
    /// once per test.
    /// </summary>
    private static readonly GameObject host = new GameObject("BepInEx_Manager");

    static Tests()
    {
        host.AddComponent<Plugin>();
    }

    private static void Settings(string text)
    {
        string path = Path.GetTempFileName();
        // Each "Key = value" line of text lands in the HealthCosts section, split at its first
        // '='.
        File.WriteAllText(path, "[HealthCosts]\n" + text);
        HealthCosts.Configure(new ConfigFile(path), new ManualLogSource("test"));
    }

    private static ItemDrop.ItemData Staff(string prefab)
    {
        var staff = new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab) };
        staff.m_shared.m_skillType = Skills.SkillType.BloodMagic;
        staff.m_shared.m_attack = new Attack { m_attackHealthPercentage = 40f, m_attackEitr = 60f };
        return staff;
    }

    private static string Tooltip(string settings, string prefab)
    {
        Settings(settings);
        World.StartSession(1);
        World.SpawnPlayer(200f, 100f, 50f);
        return Staff(prefab).GetTooltip();
    }

    private static float BloodMagic(Player player)
    {
        return player.GetSkills().GetSkillLevel(Skills.SkillType.BloodMagic);
    }

    private static void Hit(Character victim, Character troll)
    {
        victim.ApplyDamage(new HitData { m_damage = 10f, m_attacker = troll });
    }

    [Fact]
    public void LocalBloodMagicCastCostsConvertedHealthAndNoEitr()
    {
        Settings("");
        World.StartSession(1);
        Player player = World.SpawnPlayer(200f, 100f, 50f);
        ItemDrop.ItemData staff = Staff("StaffShield");
        staff.m_shared.m_attack.Start(player, staff);
        // 83.1 is 200 minus 116.9, the cost that CostModelRules gets for these inputs with skill
        // factor 0.5, and no eitr is charged.
        Assert.Equal(83.1f, player.m_health, 3);
        Assert.Equal(100f, player.m_eitr);

        var other = World.Spawn<Humanoid>("Dverger");
        other.m_health = 200f;
        other.m_eitr = 100f;
        // A Humanoid that is not a Player pays the plain costs: 200 × 40% = 80 health and 60 eitr.
        staff.m_shared.m_attack.Start(other, staff);
        Assert.Equal(120f, other.m_health, 3);
        Assert.Equal(40f, other.m_eitr);
    }

    [Fact]
    public void SettingsSkipBadEntriesAndFallBackOutOfRange()
    {
        string settings = "EitrAsCurrentHealthPercentPerPoint = 50\nItemCostMultipliers = StaffSkeleton=2;StaffTroll=500;Bad";
        // 233.8 is 116.9 × 2: the StaffSkeleton multiplier applies, while an eitr percent of 50
        // gives the same base as no setting.
        Assert.Equal("Eitr: 0\nHealth cost: 233.8\n", Tooltip(settings, "StaffSkeleton"));
        // The StaffTroll value of 500 leaves the base 116.9, and the malformed "Bad" pair does not
        // stop the other pairs from being read.
        Assert.Equal("Eitr: 0\nHealth cost: 116.9\n", Tooltip(settings, "StaffTroll"));
    }

    [Fact]
    public void TooltipShowsCostOnlyWhenEnabled()
    {
        Assert.Equal("Eitr: 0\nHealth cost: 116.9\n", Tooltip("", "StaffShield"));
        Assert.Equal("Eitr: 0\n", Tooltip("ShowCostInTooltip = false", "StaffShield"));
    }

    [Fact]
    public void CostModelRules()
    {
        Assert.False(CostModel.Finite(float.NaN));
        Assert.False(CostModel.Finite(float.NegativeInfinity));
        Assert.Equal(2f, CostModel.Setting(2f, 1f, 3f, 1.5f));
        Assert.Equal(1.5f, CostModel.Setting(4f, 1f, 3f, 1.5f));
        Assert.Equal(1.5f, CostModel.Setting(float.NaN, 1f, 3f, 1.5f));
        Assert.Equal(116.9f, CostModel.Cost(200f, 0f, 40f, 60f, 0.5f, 0.5f, 1f, 0.33f, 1f), 3);
        // (10 + 80) × 2 = 180, plus 200 × 60 × 0.5 / 100 = 60, gives 240; a skill factor of zero
        // leaves that unchanged, and × 1.5 makes 360.
        Assert.Equal(360f, CostModel.Cost(200f, 10f, 40f, 60f, 0f, 0.5f, 2f, 0.33f, 1.5f), 3);
    }

    [Fact]
    public void TrollHitOnCasterClientRaisesBloodMagicForEligibleVictims()
    {
        World.StartSession(1);
        Player caster = World.SpawnPlayer(200f, 100f, 0f);
        // Setup puts the troll in the caster's faction, so the Greyling counts as its enemy.
        Character troll = World.Spawn<SpawnAbility>("staff_redtroll_spawn").Setup(caster, "Troll_Summoned");
        Hit(World.SpawnEnemy("Greyling", 100f), troll);
        Assert.Equal(0.5f, BloodMagic(caster));

        Character tame = World.SpawnEnemy("Boar", 100f);
        tame.m_tamed = true;
        Hit(tame, troll);
        Assert.Equal(0.5f, BloodMagic(caster));
    }

    [Fact]
    public void TrollHitOnOtherClientIsReportedAndCreditedOnce()
    {
        World.StartSession(1);
        Player caster = World.SpawnPlayer(200f, 100f, 0f);
        Character troll = World.Spawn<SpawnAbility>("staff_redtroll_spawn").Setup(caster, "Troll_Summoned");
        World.SwitchClient(2, null);
        World.SpawnPlayer(100f, 0f, 0f);
        Character enemy = World.SpawnEnemy("Greyling", 100f);
        // Until its client advertises, the caster's level reads 0.
        Hit(enemy, troll);
        Assert.Empty(ZRoutedRpc.instance.m_pending);

        World.SwitchClient(1, caster);
        // Runs Plugin.Update on client 1 so that the caster's level is advertised; only after this
        // does client 2's hit queue a report.
        host.SendMessage("Update");
        World.SwitchClient(2, null);
        Hit(enemy, troll);
        ZRoutedRpc.Message report = Assert.Single(ZRoutedRpc.instance.m_pending);
        World.SwitchClient(1, caster);
        // Deliver takes only messages for the current session, so it runs after the switch back to
        // client 1.
        ZRoutedRpc.instance.Deliver();
        Assert.Equal(0.5f, BloodMagic(caster));
        // A replayed report is not credited twice.
        ZRoutedRpc.instance.m_pending.Add(report);
        ZRoutedRpc.instance.Deliver();
        Assert.Equal(0.5f, BloodMagic(caster));

        World.SwitchClient(2, null);
        Hit(enemy, troll);
        // The only pending report is changed to claim sender 3, which is not the enemy's owner,
        // client 2, and it is then not credited.
        ZRoutedRpc.instance.m_pending[0].m_sender = 3;
        World.SwitchClient(1, caster);
        ZRoutedRpc.instance.Deliver();
        Assert.Equal(0.5f, BloodMagic(caster));
    }

    [Fact]
    public void RoutingReportsOnlyToAReadyReachableCaster()
    {
        Assert.Equal(RewardRoute.LocalCaster, RewardRouting.Select(true, false, true, 0, 0, false));
        // A remote caster needs advertised level 3, a nonzero owner and a routed channel, and the
        // next three cases each drop one of these.
        Assert.Equal(RewardRoute.RemoteCaster, RewardRouting.Select(true, false, false, 3, 2, true));
        Assert.Equal(RewardRoute.None, RewardRouting.Select(true, false, false, 0, 2, true));
        Assert.Equal(RewardRoute.None, RewardRouting.Select(true, false, false, 3, 0, true));
        Assert.Equal(RewardRoute.None, RewardRouting.Select(true, false, false, 3, 2, false));
        Assert.Equal(RewardRoute.None, RewardRouting.Select(false, false, true, 3, 2, true));
        Assert.Equal(RewardRoute.None, RewardRouting.Select(true, true, true, 3, 2, true));
    }

    [Fact]
    public void LedgerRefusesRepeatsWithinCapacityAndUnknownSenders()
    {
        // With capacity 2 and weight 1 each, adding 2/b pushes out 2/a, so 2/a is accepted again,
        // which pushes out 3/a, while 2/b stays remembered.
        var ledger = new ReceiptLedger(2);
        Assert.True(ledger.Accept(2, "a", 1f));
        Assert.False(ledger.Accept(2, "a", 1f));
        Assert.True(ledger.Accept(3, "a", 1f));
        Assert.True(ledger.Accept(2, "b", 1f));
        Assert.True(ledger.Accept(2, "a", 1f));
        Assert.False(ledger.Accept(2, "b", 1f));
        ledger.Clear();
        Assert.True(ledger.Accept(2, "b", 1f));

        // A sender is authorized only when an owner is present and equals it.
        Assert.True(ReceiptLedger.IsAuthorizedSender(2, 2));
        Assert.False(ReceiptLedger.IsAuthorizedSender(2, 3));
        Assert.False(ReceiptLedger.IsAuthorizedSender(2, null));
    }
}
