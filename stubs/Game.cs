// Stand-in for the game's own assembly: only the types and members that the plug-in uses, with
// behaviour just plain enough for its code to run, and a World that sets up a session as the game
// would. Patched methods are NoInlining so that no patch is bypassed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // Deterministic, unlike string.GetHashCode, so that every client agrees on it.
    public static int GetStableHashCode(this string text)
    {
        int hash = 5381;
        // This hash differs from the game's GetStableHashCode, which hashes alternate characters
        // into two running values and combines them, so the values here do not match the game's.
        foreach (char c in text) hash = hash * 33 ^ c;
        return hash;
    }
}

public struct ZDOID
{
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long user, uint id)
    {
        UserID = user;
        ID = id;
    }

    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public override bool Equals(object other) { return other is ZDOID && (ZDOID)other == this; }
    public override int GetHashCode() { return ID.GetHashCode(); }
    public override string ToString() { return UserID + ":" + ID; }
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public int m_prefab;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();

    public void Set(int hash, int value) { values[hash] = value; }
    public void Set(string key, ZDOID value) { values[key.GetStableHashCode()] = value; }
    public int GetInt(int hash) { return Get<int>(hash); }
    public ZDOID GetZDOID(string key) { return Get<ZDOID>(key.GetStableHashCode()); }
    public long GetOwner() { return m_owner; }
    public int GetPrefab() { return m_prefab; }

    private T Get<T>(int hash)
    {
        object value;
        return values.TryGetValue(hash, out value) ? (T)value : default(T);
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    // A ZDO is owned when its owner equals this client's session id.
    public long m_sessionID;
    private uint nextID;
    private readonly Dictionary<ZDOID, ZDO> zdos = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public ZDO CreateNewZDO(int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, ++nextID), m_owner = m_sessionID, m_prefab = prefab };
        zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        zdos.TryGetValue(id, out zdo);
        return zdo;
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly Dictionary<ZDOID, GameObject> m_instances = new Dictionary<ZDOID, GameObject>();

    public ZNetScene() { instance = this; }

    public GameObject FindInstance(ZDOID id)
    {
        GameObject obj;
        m_instances.TryGetValue(id, out obj);
        return obj;
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo.m_owner == ZDOMan.instance.m_sessionID; }
    public ZDO GetZDO() { return m_zdo; }
}

public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(string value) { writer.Write(value); }
    public void Write(ZDOID value) { writer.Write(value.UserID); writer.Write(value.ID); }
    public string ReadString() { return reader.ReadString(); }
    public ZDOID ReadZDOID() { return new ZDOID(reader.ReadInt64(), reader.ReadUInt32()); }
    public byte[] GetArray() { return stream.ToArray(); }
}

public class ZRoutedRpc
{
    public class Message
    {
        public long m_sender, m_target;
        public string m_name;
        public byte[] m_data;
    }

    public static ZRoutedRpc instance;
    // Messages on the network, held until Deliver hands them to their target client.
    public readonly List<Message> m_pending = new List<Message>();
    private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server) { instance = this; }

    public void Register<T>(string name, Action<long, T> handler) { handlers[name] = handler; }

    public void InvokeRoutedRPC(long target, string name, ZPackage package)
    {
        m_pending.Add(new Message { m_sender = ZDOMan.instance.m_sessionID, m_target = target,
            m_name = name, m_data = package.GetArray() });
    }

    public void Deliver()
    {
        foreach (Message message in m_pending.ToArray())
        {
            if (message.m_target != ZDOMan.instance.m_sessionID) continue;
            m_pending.Remove(message);
            ((Action<long, ZPackage>)handlers[message.m_name])(message.m_sender, new ZPackage(message.m_data));
        }
    }
}

public class Skills
{
    public enum SkillType { None, BloodMagic }

    private readonly Dictionary<SkillType, float> levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType type)
    {
        float level;
        levels.TryGetValue(type, out level);
        return level;
    }

    // The factor is added straight to the level.
    public void RaiseSkill(SkillType type, float factor) { levels[type] = GetSkillLevel(type) + factor; }
}

public class HitData
{
    public float m_damage;
    public Character m_attacker;

    public Character GetAttacker() { return m_attacker; }
}

public class BaseAI : MonoBehaviour
{
    /// <summary>
    /// Here any two different factions count as enemies, while the game's IsEnemy also weighs
    /// tameness and the special rules of some factions.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) { return a.GetFaction() != b.GetFaction(); }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters, TrainingDummy }

    public float m_health, m_eitr;
    public Faction m_faction;
    public bool m_tamed;
    private ZNetView m_nview;

    protected void Awake() { m_nview = GetComponent<ZNetView>(); }
    public bool IsOwner() { return m_nview.IsOwner(); }
    public ZDOID GetZDOID() { return m_nview.GetZDO().m_uid; }
    public float GetHealth() { return m_health; }
    public bool IsDead() { return m_health <= 0f; }
    public bool IsPlayer() { return this is Player; }
    public bool IsTamed() { return m_tamed; }
    public Faction GetFaction() { return m_faction; }
    public virtual float GetSkillFactor(Skills.SkillType type) { return 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit) { m_health -= hit.m_damage; }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private readonly Skills m_skills = new Skills();

    public Skills GetSkills() { return m_skills; }
    public override float GetSkillFactor(Skills.SkillType type) { return m_skills.GetSkillLevel(type) / 100f; }
}

public class Attack
{
    public float m_attackHealth, m_attackHealthPercentage, m_attackEitr;
    public bool m_attackKillsSelf;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    // A cast takes the attack's health cost from the character's health and its eitr cost from its eitr.
    public void Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        character.m_health -= GetAttackHealth();
        character.m_eitr -= GetAttackEitr();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackHealth() { return m_attackHealth + m_character.GetHealth() * m_attackHealthPercentage / 100f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr() { return m_attackEitr; }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip()
        {
            string text = "";
            foreach (Attack attack in new Attack[] { m_shared.m_attack, m_shared.m_secondaryAttack })
                if (attack != null) text += "Eitr: " + GetTooltipEitr(attack) + "\n";
            return text;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private float GetTooltipEitr(Attack attack) { return attack.m_attackEitr; }
    }

    public class SharedData
    {
        public Skills.SkillType m_skillType;
        public Attack m_attack, m_secondaryAttack;
    }
}

public class SpawnAbility : MonoBehaviour
{
    private Character m_owner;

    // The caster's ability spawns its creature and sets it up.
    public Character Setup(Character caster, string prefab)
    {
        m_owner = caster;
        Character spawned = World.Spawn<Character>(prefab);
        SetupAoe(spawned);
        return spawned;
    }

    // The spawned creature fights on its caster's side.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupAoe(Character owner) { owner.m_faction = m_owner.GetFaction(); }
}

// Stand-in for the game starting a session and spawning into it, for the example and the tests.
public static class World
{
    public static void StartSession(long session)
    {
        new ZDOMan(session);
        new ZNetScene();
        new ZRoutedRpc(false);
    }

    // One process plays another client: ownership and the local player follow the session.
    public static void SwitchClient(long session, Player local)
    {
        ZDOMan.instance.m_sessionID = session;
        Player.m_localPlayer = local;
    }

    // A "(Clone)" object with a ZNetView whose ZDO this client owns, as the game's spawning makes.
    public static T Spawn<T>(string prefab) where T : Component, new()
    {
        var obj = new GameObject(prefab + "(Clone)");
        ZDO zdo = ZDOMan.instance.CreateNewZDO(prefab.GetStableHashCode());
        obj.AddComponent<ZNetView>().m_zdo = zdo;
        ZNetScene.instance.m_instances[zdo.m_uid] = obj;
        return obj.AddComponent<T>();
    }

    public static Player SpawnPlayer(float health, float eitr, float bloodMagic)
    {
        var player = Spawn<Player>("Player");
        player.m_health = health;
        player.m_eitr = eitr;
        player.GetSkills().RaiseSkill(Skills.SkillType.BloodMagic, bloodMagic);
        Player.m_localPlayer = player;
        return player;
    }

    public static Character SpawnEnemy(string prefab, float health)
    {
        var enemy = Spawn<Character>(prefab);
        enemy.m_health = health;
        enemy.m_faction = Character.Faction.ForestMonsters;
        return enemy;
    }
}
