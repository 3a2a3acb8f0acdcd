// The host's part: loads the plug-in as BepInEx would, then plays the game's side of a session.
using System;
using BloodMagicCompanion;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        var host = new GameObject("BepInEx_Manager");
        // AddComponent runs Plugin.Awake at once, so settings are read and the patches are in
        // place before the session starts.
        host.AddComponent<Plugin>();
        World.StartSession(1);
        Player caster = World.SpawnPlayer(200f, 100f, 50f);
        // Runs Plugin.Update now that a local player exists, so the caster's level is advertised;
        // without it the later hit on client 2's enemy sends no report.
        host.SendMessage("Update");

        var staff = new ItemDrop.ItemData { m_dropPrefab = new GameObject("StaffSkeleton") };
        staff.m_shared.m_skillType = Skills.SkillType.BloodMagic;
        staff.m_shared.m_attack = new Attack { m_attackHealthPercentage = 40f, m_attackEitr = 60f };
        Console.WriteLine("Before the cast: health " + caster.m_health + ", eitr " + caster.m_eitr);
        // The tests expect this setup, with no settings given, to leave health at 83.1 and eitr at
        // 100.
        staff.m_shared.m_attack.Start(caster, staff);
        Console.WriteLine("After the cast:  health " + caster.m_health + ", eitr " + caster.m_eitr);
        Console.Write("Staff tooltip:\n" + staff.GetTooltip());

        Character troll = World.Spawn<SpawnAbility>("staff_redtroll_spawn").Setup(caster, "Troll_Summoned");
        Console.WriteLine("Blood Magic before the troll's hits: " + BloodMagic(caster));
        World.SpawnEnemy("Greyling", 100f).ApplyDamage(new HitData { m_damage = 10f, m_attacker = troll });
        Console.WriteLine("After a hit on an enemy this client owns: " + BloodMagic(caster));

        // Spawns from here on are owned by client 2, and the report it sends waits in the queue.
        World.SwitchClient(2, null);
        World.SpawnPlayer(100f, 0f, 0f);
        World.SpawnEnemy("Greyling", 100f).ApplyDamage(new HitData { m_damage = 10f, m_attacker = troll });
        World.SwitchClient(1, caster);
        // Deliver hands over only messages targeted at the current session, so it must follow the
        // switch back to client 1.
        ZRoutedRpc.instance.Deliver();
        Console.WriteLine("After a hit on an enemy that client 2 owns: " + BloodMagic(caster));
    }

    private static float BloodMagic(Player player)
    {
        return player.GetSkills().GetSkillLevel(Skills.SkillType.BloodMagic);
    }
}
