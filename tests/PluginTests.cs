/*
 * Tests the TameTweaks plug-in end to end. The static constructor loads it once through
 * Chainloader, and each test then builds a player and animals, steps frames, and reads back game
 * state, the captured console output and the GUI record. All tests share one ConfigFile, so each
 * setting change goes through Set, which queues the old value for Dispose to restore. Dispose also
 * destroys leftover characters and drops and clears the statics the tests touch. Animals are built
 * inactive and woken only after their fields are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TameTweaks;
using UnityEngine;
using Xunit;

/// Each job of the plug-in, run through the plug-in as the loader stand-in starts it.
public class PluginTests : IDisposable
{
    /// <summary>
    /// Captures all console output, where ManualLogSource writes the plug-in's log lines. It is
    /// never cleared, so assertions look for substrings across every test run so far.
    /// </summary>
    private static readonly StringWriter Log = new StringWriter();
    /// <summary>
    /// Writable reference to BaseAI's private m_lastFlee, used to make an animal count as having
    /// just fled.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, float> LastFlee = AccessTools.FieldRefAccess<BaseAI, float>("m_lastFlee");
    private readonly List<Action> _restore = new List<Action>();

    static PluginTests()
    {
        // Redirected before the plug-in loads, so its load message also lands in Log.
        System.Console.SetOut(Log);
        Chainloader.LoadPlugin(typeof(Plugin).Assembly.Location);
    }

    public void Dispose()
    {
        _restore.ForEach(restore => restore());
        // Copied to a list first, because Destroy runs OnDestroy, and OnDestroy removes each
        // object from the same lists being read. Players are Characters, so they are destroyed
        // too.
        foreach (Component left in Character.GetAllCharacters().Concat<Component>(ItemDrop.s_instances).ToList())
        {
            UnityEngine.Object.Destroy(left.gameObject);
        }
        // The inventory screen, the chat and the local player are static, so they must be reset
        // here or they would carry over into the next test.
        InventoryGui.instance.Hide();
        Chat.instance = null;
        Player.m_localPlayer = null;
    }

    /// <summary>
    /// Changes a setting for the current test only: the old value is captured now and put back in
    /// Dispose.
    /// </summary>
    private void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        _restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    private static Player Me(float handling = 0f)
    {
        var player = new GameObject("Player").AddComponent<Player>();
        player.m_name = "Ragnar";
        // Looking the skill up creates its entry, so the player always has a Handling skill at the
        // given level.
        player.GetSkills().GetSkill(Handling.Skill).m_level = handling;
        return Player.m_localPlayer = player;
    }

    /// An animal as the game spawns one: set up while inactive, then woken.
    private static Humanoid Animal(bool eats = true, bool tamed = true, string follows = null, float x = 0f, int level = 1)
    {
        // The food template's GameObject is named Raspberry, but its item is named Raspberries.
        // Drops made from the item carry the item name, which the death test filters by.
        var food = new GameObject("Raspberry").AddComponent<ItemDrop>();
        food.m_itemData.m_shared.m_name = "Raspberries";
        var go = new GameObject("Boar(Clone)");
        // Kept inactive so that no Awake runs yet. Character.Awake copies m_health into the
        // current and maximum health, so the 200 must be set first.
        go.SetActive(false);
        go.transform.position = new Vector3(x, 0f, 0f);
        go.AddComponent<ZNetView>();
        var animal = go.AddComponent<Humanoid>();
        animal.m_health = 200f;
        animal.m_level = level;
        var ai = go.AddComponent<MonsterAI>();
        if (eats)
        {
            ai.m_consumeItems.Add(food);
        }
        go.AddComponent<Tameable>();
        // Wakes the components in the order they were added: ZNetView, Humanoid, MonsterAI, then
        // Tameable.
        go.SetActive(true);
        animal.SetTamed(tamed);
        // An empty follow value means the animal follows nobody, which matches Tameable.Interact's
        // toggle.
        go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_follow, follows ?? "");
        return animal;
    }

    /// <summary>
    /// Includes inactive objects, so a hidden bag is still found; the result is null when the
    /// animal has none.
    /// </summary>
    private static FoodBag BagOf(Character animal) => animal.GetComponentInChildren<FoodBag>(true);

    private static ItemDrop.ItemData Item(string name, float weight, int stack) =>
        new ItemDrop.ItemData { m_shared = { m_name = name, m_weight = weight }, m_stack = stack };

    private static void Run(float seconds)
    {
        // Steps frames of 0.1 seconds each, and rounding in t can add one frame more than seconds
        // / 0.1.
        for (float t = 0f; t < seconds; t += 0.1f)
        {
            Engine.Frame(0.1f);
        }
    }

    [Fact]
    public void Load_BindsSettingsAddsSkillAndAppliesEveryPatchClass()
    {
        Assert.Contains("TameTweaks 1.7.0 loaded", Log.ToString());
        Assert.DoesNotContain("Could not apply patch", Log.ToString());
        Assert.Equal("Animal Handling", Skills.s_names[Handling.Skill]);
        Assert.Equal(4, Plugin.Width.Value);
        // Each class marked HarmonyPatch is expected to patch exactly one method, so the two
        // counts match only when all of them were applied.
        int patchClasses = typeof(Plugin).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), true));
        Assert.Equal(patchClasses, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void Bag_OnlyOnAnimalsThatEat_OneEach_AndTamedAnimalsCanBeToldToFollow()
    {
        Player me = Me();
        Humanoid boar = Animal();
        FoodBag.Attach(boar.GetComponent<Tameable>());
        Assert.Single(boar.GetComponentsInChildren<FoodBag>(true));
        // Nine weightless feathers go in one at a time. AddItem gives each its own slot, so the
        // number that succeed is the bag's slot count, 8.
        Assert.Equal(8, Enumerable.Range(0, 9).Count(_ => BagOf(boar).Inventory.AddItem(Item("Feather", 0f, 1))));
        Assert.Null(BagOf(Animal(eats: false)));

        Assert.True(boar.GetComponent<Tameable>().Interact(me, false, false));
        Assert.Equal("Ragnar", boar.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_follow, ""));
        // Only animals made after the change are affected, so the boar built earlier stays
        // commandable.
        Set(Plugin.AllCanFollow, false);
        Assert.False(Animal().GetComponent<Tameable>().m_commandable);
    }

    [Fact]
    public void HoverText_ShowsTheOpenKeyOnTamedAnimalsWithABag()
    {
        // Unity rich text: the key R in bold yellow, then the word Bag, on a new line at the end
        // of the hover text.
        Assert.EndsWith("\n[<color=yellow><b>R</b></color>] Bag", Animal().GetComponent<Tameable>().GetHoverText());
        Assert.DoesNotContain("Bag", Animal(tamed: false).GetComponent<Tameable>().GetHoverText());
    }

    [Fact]
    public void OpenKey_OpensTheHoveredBag_ButNotWhileChatHasTheKeys()
    {
        Player me = Me();
        Humanoid boar = Animal();
        me.m_hovering = BagOf(boar).gameObject;
        // Chat focus holds the keys, so this press must not open the bag. A pressed key lasts only
        // one frame, so R is pressed again below.
        Chat.instance = new Chat { m_focus = true };
        Input.Press(KeyCode.R);
        Engine.Frame();
        Assert.False(InventoryGui.IsVisible());

        Chat.instance.m_focus = false;
        Input.Press(KeyCode.R);
        Engine.Frame();
        Assert.Same(boar.GetComponentInChildren<Container>(true), InventoryGui.instance.m_currentContainer);
    }

    [Fact]
    public void Feeding_AHurtAnimalEatsOneFoodPerIntervalAndHeals()
    {
        Humanoid boar = Animal();
        // The stone is not on the boar's consume list; only the raspberries are food.
        BagOf(boar).Inventory.AddItem(Item("Stone", 5f, 1));
        BagOf(boar).Inventory.AddItem(Item("Raspberries", 0.1f, 2));
        boar.SetHealth(60f);
        Run(3.1f);
        Assert.Equal(100f, boar.GetHealth());
        // One raspberry was eaten and the stone was left, and health went from 60 to 100.
        Assert.Equal(new[] { 1, 1 }, BagOf(boar).Inventory.GetAllItems().Select(i => i.m_stack));
    }

    [Fact]
    public void Feeding_NotAtFullHealth_NotWhileFrightened_OnlyOnTheOwnersGame()
    {
        Humanoid full = Animal(), scared = Animal(), elsewhere = Animal();
        Humanoid[] all = { full, scared, elsewhere };
        foreach (Humanoid animal in all)
        {
            BagOf(animal).Inventory.AddItem(Item("Raspberries", 0.1f, 1));
        }
        // Three cases that must not eat: one at full health, one hurt but with m_lastFlee set to
        // now, and one hurt but owned by session 2, while the local session is 1.
        scared.SetHealth(60f);
        LastFlee(scared.GetComponent<MonsterAI>()) = Time.time;
        elsewhere.SetHealth(60f);
        elsewhere.GetComponent<ZNetView>().GetZDO().m_owner = 2;
        Run(3.1f);
        Assert.All(all, animal => Assert.Single(BagOf(animal).Inventory.GetAllItems()));
    }

    [Fact]
    public void Death_DropsTheBagOnTheGround_OnlyOnTheOwnersGame()
    {
        Humanoid mine = Animal(), elsewhere = Animal();
        BagOf(mine).Inventory.AddItem(Item("Raspberries", 0.1f, 3));
        BagOf(elsewhere).Inventory.AddItem(Item("Raspberries", 0.1f, 2));
        elsewhere.GetComponent<ZNetView>().GetZDO().m_owner = 2;
        // 500 damage exceeds the 200 health, so both animals die and are destroyed through
        // OnDeath.
        mine.Damage(new HitData { m_damage = 500f });
        elsewhere.Damage(new HitData { m_damage = 500f });
        // Only the locally owned animal's 3 raspberries reach the ground, and the name filter
        // skips the Raspberry food templates.
        Assert.Equal(3, ItemDrop.s_instances.Where(d => d.name == "Raspberries").Sum(d => d.m_itemData.m_stack));
    }

    [Fact]
    public void WeightLimit_CutsWhatGoesInToWhatFits_ButKeepsALoadedSave()
    {
        Player me = Me();
        Inventory bag = BagOf(Animal()).Inventory;
        // 8 stones of weight 5 make 40, out of the 50 the bag holds at handling 0.
        Assert.True(bag.AddItem(Item("Stone", 5f, 8)));
        ItemDrop.ItemData five = Item("Stone", 5f, 5);
        // A stack of 5 would bring the total to 65, so it is cut to the 2 that fit, reaching 50,
        // and the call still reports the item as added.
        Assert.True(bag.AddItem(five));
        Assert.Equal(2, five.m_stack);
        Assert.False(bag.AddItem(Item("Stone", 5f, 1)));
        Assert.Equal(50f, bag.GetTotalWeight());
        Assert.Contains("Bag weight limit: Stone x5 -> x2 (the bag holds 40 of 50", Log.ToString());
        Assert.Equal(new[] { "The bag is carrying 40 of 50", "The bag is carrying 50 of 50" }, me.m_messages);

        // A plain Inventory saves 20 stones, weighing 100. Inventory.Load goes through AddItem, so
        // loading all 100 shows that the limit lets loading through.
        var save = new ZPackage();
        var saved = new Inventory("Pack bag", 4, 2);
        saved.AddItem(Item("Stone", 5f, 20));
        saved.Save(save);
        // The writer and reader share one stream, so reading must start again from the item count
        // written first.
        save.SetPos(0);
        bag.Load(save);
        Assert.Equal(100f, bag.GetTotalWeight());
    }

    [Fact]
    public void Ownership_AFollowerOwnedElsewhereIsClaimedBack()
    {
        Me();
        Humanoid mine = Animal(follows: "Ragnar"), theirs = Animal(follows: "Bjorn");
        ZNetView myView = mine.GetComponent<ZNetView>(), theirView = theirs.GetComponent<ZNetView>();
        // Both followers start out owned by session 2.
        myView.GetZDO().m_owner = theirView.GetZDO().m_owner = 2;
        Set(Plugin.LockOwnership, false);
        Run(0.6f);
        Assert.False(myView.IsOwner());
        // Assigned directly, because the undo queued by the Set above already restores the
        // original value.
        Plugin.LockOwnership.Value = true;
        Run(0.6f);
        // The animal following the local player's name is claimed back, while the one following
        // another name stays with session 2.
        Assert.True(myView.IsOwner());
        Assert.False(theirView.IsOwner());
    }

    [Fact]
    public void Handling_FollowersGetHealthCarryAndDamagePerLevel()
    {
        Me(handling: 10f);
        Humanoid wolf = Animal(follows: "Ragnar"), prey = Animal(tamed: false);
        Run(1.1f);
        // At handling 10, health, carry and damage each come to 1.25 times their base: 200 becomes
        // 250, 50 becomes 62.5, and a 20 hit takes 25 from the prey's 200.
        Assert.Equal(250f, wolf.GetMaxHealth());
        Assert.Equal(62.5f, BagOf(wolf).Capacity);
        prey.Damage(new HitData { m_damage = 20f, m_attacker = wolf });
        Assert.Equal(175f, prey.GetHealth());
        Assert.Equal(200f, prey.GetMaxHealth());

        // A custom health of 10 gives 400, while the carry value "ten" is not a number and leaves
        // carry at 62.5.
        Set(Plugin.CustomHealth, "10");
        Set(Plugin.CustomCarry, "ten");
        Run(0.6f);
        Assert.Equal(400f, wolf.GetMaxHealth());
        Assert.Equal(62.5f, BagOf(wolf).Capacity);

        // Clearing the follow value ends the bonus, and the maximum falls back to 200.
        wolf.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_follow, "");
        Run(0.6f);
        Assert.Equal(200f, wolf.GetMaxHealth());
    }

    [Fact]
    public void Handling_ProgressFromDamageTamingMealsAndHeavyLoads()
    {
        // At level 50 the next level needs (50 + 1) * 1.25 = 63.75, so none of the gains below
        // raises the level and m_accumulator is their running sum.
        Skills.Skill skill = Me(handling: 50f).GetSkills().GetSkill(Handling.Skill);
        Humanoid wolf = Animal(follows: "Ragnar"), prey = Animal(tamed: false);
        prey.Damage(new HitData { m_damage = 20f, m_attacker = wolf });
        Assert.Equal(1f, skill.m_accumulator, 3);
        // Taming these two animals, 10 and 100 units from the player, adds 10 between them, on top
        // of the 1 from the follower's hit.
        Animal(tamed: false, x: 10f).GetComponent<Tameable>().Tame();
        Animal(tamed: false, x: 100f).GetComponent<Tameable>().Tame();
        Assert.Equal(11f, skill.m_accumulator, 3);

        BagOf(wolf).Inventory.AddItem(Item("Raspberries", 0.1f, 1));
        wolf.SetHealth(60f);
        Run(3.1f);
        Assert.Equal(12f, skill.m_accumulator, 3);

        // The 40 stones weigh 200. Moving the loaded wolf 5 units a frame for 10 frames, 50 units
        // in all, adds 2.5.
        BagOf(wolf).Inventory.AddItem(Item("Stone", 5f, 40));
        for (int step = 0; step < 10; step++)
        {
            wolf.transform.position += new Vector3(5f, 0f, 0f);
            Engine.Frame();
        }
        Assert.Equal(14.5f, skill.m_accumulator, 3);
    }

    [Fact]
    public void Portals_NearFollowersComeAlong_EachSettingGovernsItsOwnTrip()
    {
        Player me = Me();
        Humanoid near = Animal(follows: "Ragnar", x: 10f), far = Animal(follows: "Ragnar", x: 60f);
        Humanoid other = Animal(follows: "Bjorn", x: 5f);
        var portal = new GameObject("Portal").AddComponent<TeleportWorld>();
        portal.m_targetPosition = new Vector3(1000f, 0f, 0f);
        var door = new GameObject("Crypt").AddComponent<Teleport>();
        door.m_targetPosition = new Vector3(2000f, 0f, 0f);

        // The follower 10 units away comes through with the player, while the one 60 away and the
        // one following another name stay put.
        portal.Teleport(me);
        Assert.Equal(1000f, near.transform.position.x);
        door.Interact(me, false, false);
        Assert.Equal(new[] { 2000f, 60f, 5f }, new[] { near, far, other }.Select(a => a.transform.position.x));

        Set(Plugin.TeleportFollowers, false);
        portal.Teleport(me);
        Assert.Equal(2000f, near.transform.position.x);
        // The follower stays behind even though it stands exactly where the player does.
        Set(Plugin.FollowIntoDungeons, false);
        me.transform.position = near.transform.position;
        door.m_targetPosition = new Vector3(3000f, 0f, 0f);
        door.Interact(me, false, false);
        Assert.Equal(2000f, near.transform.position.x);
    }

    [Fact]
    public void Breeding_EachKindUsesItsOwnLimitAndRadius()
    {
        Func<float, Humanoid> boar = x =>
        {
            Humanoid animal = Animal(x: x);
            animal.gameObject.AddComponent<Procreation>();
            return animal;
        };
        Func<int> boars = () => Character.GetAllCharacters().Count(c => c.name == "Boar(Clone)");
        // Five tamed boars at one spot add no young in the first run, so this kind's default limit
        // is at most 5.
        for (int i = 0; i < 5; i++)
        {
            boar(0f);
        }
        Run(10.1f);
        Assert.Equal(5, boars());
        // Raised to 8, the next check lets three boars add one young each, taking the count from 5
        // to 8. The young have no Procreation of their own.
        Set(Plugin.Breeding["Boar"].Limit, 8);
        Run(10.1f);
        Assert.Equal(8, boars());
    }

    [Fact]
    public void Breeding_ASmallerRadiusCountsFewerAnimals()
    {
        // A and B stand 7 apart, and the limit is 2. Each counts itself and the other, 2, so
        // neither breeds.
        Humanoid a = Animal(), b = Animal(x: 7f);
        a.gameObject.AddComponent<Procreation>();
        b.gameObject.AddComponent<Procreation>();
        Set(Plugin.Breeding["Boar"].Limit, 2);
        Run(10.1f);
        Assert.Equal(2, Character.GetAllCharacters().Count);
        // With radius 5 each boar counts only itself, 1 < 2, so each adds a young at its own spot.
        // That young is 7 from the other parent, so the total is 4.
        Set(Plugin.Breeding["Boar"].Radius, 5);
        Run(10.1f);
        Assert.Equal(4, Character.GetAllCharacters().Count);
    }

    [Fact]
    public void SkillsPage_ShowsProgressTowardTheNextLevel()
    {
        Player me = Me(handling: 12f);
        // Handling 12 needs (12 + 1) * 1.25 = 16.25, shown as 16.3. Swords 5 needs 7.5 and has 0.0
        // progress.
        me.GetSkills().GetSkill(Handling.Skill).m_accumulator = 3.4f;
        me.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 5f;
        var page = new SkillsDialog();
        page.Setup(me);
        Assert.Equal(new[] { "Animal Handling 12 (3.4/16.3)", "Swords 5 (0.0/7.5)" },
            page.m_rows.Select(r => r.m_name + " " + r.m_levelText));
        Set(Plugin.ShowSkillProgress, false);
        page.Setup(me);
        Assert.Equal(new[] { "12", "5" }, page.m_rows.Select(r => r.m_levelText));
    }

    [Fact]
    public void StatsWindow_BesideTheOpenBag_WhileShowStatsIsOn()
    {
        Player me = Me();
        Humanoid boar = Animal(follows: "Ragnar", level: 3);
        boar.SetHealth(60f);
        BagOf(boar).Inventory.AddItem(Item("Stone", 5f, 8));
        // The animal itself is hovered rather than its bag, and R still opens the bag.
        me.m_hovering = boar.gameObject;
        Input.Press(KeyCode.R);
        Engine.Frame();
        // For a level-3 animal the test expects carry 150, three times the 50 of a level-1 animal.
        Assert.Contains("Health 60/200", GUI.drawn);
        Assert.Contains("Carry weight 40 of 150", GUI.drawn);

        InventoryGui.instance.Hide();
        Engine.Frame();
        // GUI.drawn is cleared at the start of every frame, so once the screen is hidden nothing
        // is drawn.
        Assert.Empty(GUI.drawn);
        Set(Plugin.ShowStats, false);
        BagOf(boar).Open(me);
        Engine.Frame();
        Assert.Empty(GUI.drawn);
    }
}
