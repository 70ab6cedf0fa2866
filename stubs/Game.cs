// Stand-in for the game's own classes: only the members that TameTweaks calls or patches, with the
// little behaviour its jobs rely on. The methods TameTweaks patches are not inlined, so that every
// caller goes through the patch.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public float m_health = 100f;
    public int m_level = 1;
    private float m_maxHealth;
    private float m_currentHealth;
    private bool m_tamed;

    protected void Awake()
    {
        m_maxHealth = m_currentHealth = m_health;
        s_characters.Add(this);
    }

    private void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public int GetLevel() => m_level;
    public float GetHealth() => m_currentHealth;
    public void SetHealth(float health) => m_currentHealth = System.Math.Min(health, m_maxHealth);
    public float GetMaxHealth() => m_maxHealth;

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        m_currentHealth = System.Math.Min(m_currentHealth, health);
    }

    public bool IsDead() => m_currentHealth <= 0f;

    /// <summary>
    /// showText is ignored here, while the game's Heal can show the healed amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText) => SetHealth(m_currentHealth + hp);

    /// A hit lands: its damage comes off the health, and at none left the character dies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead())
        {
            return;
        }
        m_currentHealth -= hit.m_damage;
        if (IsDead())
        {
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnDeath() => Destroy(gameObject);
}

public class HitData
{
    public float m_damage;
    public Character m_attacker;
}

public class Humanoid : Character
{
    public EffectList m_consumeItemEffects = new EffectList();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_name = "";
    public GameObject m_hovering;
    public readonly List<string> m_messages = new List<string>();
    private readonly Skills m_skills = new Skills();

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_name;
    public GameObject GetHoverObject() => m_hovering;
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkill(skill).m_level;
    public void RaiseSkill(Skills.SkillType skill, float value) => m_skills.RaiseSkill(skill, value);
    /// <summary>
    /// Messages are only recorded, whatever their type, rather than shown on the message HUD as in
    /// the game.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add(msg);

    /// <summary>
    /// Moves the player at once and ignores rot and distantTeleport, while the game's TeleportTo
    /// only starts a teleport that completes over later frames.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        return true;
    }
}

public class Skills
{
    /// The game's own skills; a mod's skill is a number of its own.
    public enum SkillType
    {
        None,
        Swords
    }

    /// Names of the skills that mods add.
    public static readonly Dictionary<SkillType, string> s_names = new Dictionary<SkillType, string>();
    private readonly Dictionary<SkillType, Skill> m_skills = new Dictionary<SkillType, Skill>();

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;

        public float GetNextLevelRequirement() => (m_level + 1f) * 1.25f;
    }

    public Skill GetSkill(SkillType type)
    {
        if (!m_skills.TryGetValue(type, out Skill skill))
        {
            m_skills[type] = skill = new Skill { m_type = type };
        }
        return skill;
    }

    public List<Skill> GetSkillList() => m_skills.Values.ToList();

    /// Progress adds up, and each time it reaches the next level's requirement the level rises.
    public void RaiseSkill(SkillType type, float value)
    {
        Skill skill = GetSkill(type);
        skill.m_accumulator += value;
        while (skill.m_level < 100f && skill.m_accumulator >= skill.GetNextLevelRequirement())
        {
            skill.m_accumulator -= skill.GetNextLevelRequirement();
            skill.m_level++;
        }
    }
}

/// The skills page: one row a skill, with its name and level.
public class SkillsDialog
{
    public class Row
    {
        public string m_name;
        public string m_levelText;
    }

    public readonly List<Row> m_rows = new List<Row>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        m_rows.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            m_rows.Add(new Row
            {
                m_name = Skills.s_names.TryGetValue(skill.m_type, out string name) ? name : skill.m_type.ToString(),
                m_levelText = skill.m_level.ToString("0")
            });
        }
    }
}

public class Tameable : MonoBehaviour
{
    public bool m_commandable;
    private Character m_character;
    private ZNetView m_nview;
    private float m_lastFed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => name + (IsTamed() ? " (tame)" : "");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame() => m_character.SetTamed(true);

    /// A commandable tamed animal is told to follow the user, or to stay when it follows them.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!IsTamed() || !m_commandable || !(user is Player player))
        {
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_follow, zdo.GetString(ZDOVars.s_follow, "") == player.GetPlayerName() ? "" : player.GetPlayerName());
        return true;
    }

    private void OnConsumedItem(ItemDrop item) => m_lastFed = Time.time;
}

public class BaseAI : MonoBehaviour
{
    private float m_lastFlee = -10000f;
    public float m_fleeInterval = 10f;
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
}

/// Breeding: every interval a tamed animal counts its kind within range and has young only under the limit.
public class Procreation : MonoBehaviour
{
    public int m_maxCreatures = 4;
    public float m_totalCheckRange = 10f;
    public float m_updateInterval = 10f;
    private float m_timer;

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_updateInterval)
        {
            m_timer = 0f;
            Procreate();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (!GetComponent<Character>().IsTamed())
        {
            return;
        }
        int count = Character.GetAllCharacters().Count(c => c.name == name &&
            Vector3.Distance(c.transform.position, transform.position) <= m_totalCheckRange);
        if (count < m_maxCreatures)
        {
            // The young appears at once as a bare Character with the parent's name, while the
            // game's Procreation goes through a pregnancy and spawns an offspring prefab.
            var young = new GameObject(name);
            young.transform.position = transform.position;
            young.AddComponent<Character>();
        }
    }
}

/// A portal: whoever steps in goes to the portal it is connected with.
public class TeleportWorld : MonoBehaviour
{
    public Vector3 m_targetPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player) => player.TeleportTo(m_targetPosition, Quaternion.identity, true);
}

/// A dungeon entrance or exit.
public class Teleport : MonoBehaviour
{
    public Vector3 m_targetPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) =>
        character is Player player && player.TeleportTo(m_targetPosition, Quaternion.identity, false);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZDO.s_localSession;
    public void ClaimOwnership() => m_zdo.m_owner = ZDO.s_localSession;
}

/// A network object's data: its owner (the session of a game) and its values.
public class ZDO
{
    public static readonly long s_localSession = 1;
    private static long s_nextUid;
    public readonly long m_uid = ++s_nextUid;
    public long m_owner = s_localSession;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    /// <summary>
    /// Values are kept under their string names, while the game's ZDO stores them under hashes of
    /// the names.
    /// </summary>
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public string GetString(string name, string defaultValue) => m_values.TryGetValue(name, out object v) ? (string)v : defaultValue;
    public float GetFloat(string name, float defaultValue) => m_values.TryGetValue(name, out object v) ? (float)v : defaultValue;
}

public static class ZDOVars
{
    public static readonly string s_follow = "follow";
}

/// A saved package of values, written and read in order.
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void SetPos(int pos) => m_stream.Position = pos;
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public ZNetView m_rootObjectOverride;
    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_name, m_width, m_height);

    public Inventory GetInventory() => m_inventory;

    /// Opens the container in the inventory screen.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        InventoryGui.instance.Show(this);
        return true;
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public float GetTotalWeight() => m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);

    /// Puts the item in a free slot, as when a player moves it in; false when every slot is taken.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        // Every added item takes a new slot, unlike the game's inventory, which first adds to an
        // existing stack of the same item.
        if (m_inventory.Count >= m_width * m_height)
        {
            return false;
        }
        m_inventory.Add(item);
        return true;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
    }

    public void RemoveAll() => m_inventory.Clear();

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_shared.m_weight);
            pkg.Write(item.m_stack);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            var shared = new ItemDrop.ItemData.SharedData { m_name = pkg.ReadString(), m_weight = pkg.ReadSingle() };
            AddItem(new ItemDrop.ItemData { m_shared = shared, m_stack = pkg.ReadInt() });
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        public class SharedData
        {
            public string m_name = "";
            public float m_weight = 1f;
        }
    }

    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);

    /// Lays the amount of the item on the ground at the position.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = new GameObject(item.m_shared.m_name).AddComponent<ItemDrop>();
        drop.transform.position = position;
        drop.m_itemData = new ItemData { m_shared = item.m_shared, m_stack = amount };
        return drop;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public string m_lastTrigger;

    public void SetTrigger(string name) => m_lastTrigger = name;
}

/// Visual effects are not drawn here: creating them makes nothing.
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) => new GameObject[0];
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center
    }
}

/// The inventory screen, with the container open in it.
public class InventoryGui
{
    public static readonly InventoryGui instance = new InventoryGui();
    public Container m_currentContainer;
    private bool m_visible;

    public static bool IsVisible() => instance.m_visible;

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }
}

public class Console
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Menu
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class TextInput
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Chat
{
    public static Chat instance;
    public bool m_focus;

    public bool HasFocus() => m_focus;
}
