/*
 * Sets up the whole mod: it binds every setting (bag size, carry weight per animal kind, following
 * and portals, Animal Handling percents and progress rates, breeding limits), registers the Animal
 * Handling skill through Jotunn and applies every Harmony patch class in the assembly. The
 * per-kind settings go into the Carry and Breeding dictionaries keyed by bare prefab name, which
 * CarryWeightFor, RadiusFor and the Procreate patch read later, so all of them depend on Awake
 * having run first. Each frame, Update first runs the half-second ownership and bonus pass and
 * only then checks the open key.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;

namespace TameTweaks
{
    /// <summary>
    /// Jotunn's NetworkCompatibility requires every client to have the mod, with versions compared
    /// down to the minor number.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the Harmony instance in Awake, so every patch from this plugin is registered
        /// under this id.
        /// </summary>
        public const string PluginGUID = "com.tametweaks";
        public const string PluginName = "TameTweaks";
        public const string PluginVersion = "1.7.0";

        /// <summary>
        /// Static, so the patch classes and FoodBag can log through it; it stays null until Awake
        /// runs.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ShowStats;
        internal static ConfigEntry<bool> ShowSkillProgress;
        internal static ConfigEntry<int> Width;
        internal static ConfigEntry<int> Height;
        internal static ConfigEntry<float> DefaultWeight;
        internal static ConfigEntry<float> DefaultWeightPerStar;
        internal static ConfigEntry<bool> AllCanFollow;
        internal static ConfigEntry<float> HealPercent;
        internal static ConfigEntry<float> FeedInterval;
        internal static ConfigEntry<bool> TeleportFollowers;
        internal static ConfigEntry<bool> FollowIntoDungeons;
        internal static ConfigEntry<bool> LockOwnership;
        internal static ConfigEntry<float> FollowerRange;
        internal static ConfigEntry<KeyboardShortcut> OpenKey;
        /// <summary>
        /// Keys are bare prefab names such as "Lox"; CarryWeightFor strips "(Clone)" and
        /// "_spiritcaller" before the lookup, so a key with either suffix would never match.
        /// </summary>
        internal static readonly Dictionary<string, CarryKind> Carry = new Dictionary<string, CarryKind>();
        /// <summary>
        /// Read by the Procreate patch, which looks up the object's name with "(Clone)" removed.
        /// </summary>
        internal static readonly Dictionary<string, BreedingKind> Breeding = new Dictionary<string, BreedingKind>();
        /// <summary>
        /// Each kind's own breeding radius in meters, filled only by AddBreeding; RadiusFor scales
        /// it by the slider.
        /// </summary>
        private static readonly Dictionary<string, float> VanillaRadius = new Dictionary<string, float>();

        internal static ConfigEntry<bool> HandlingEnabled;
        internal static ConfigEntry<float> DamagePercent;
        internal static ConfigEntry<string> CustomDamage;
        internal static ConfigEntry<float> CarryPercent;
        internal static ConfigEntry<string> CustomCarry;
        internal static ConfigEntry<float> HealthPercent;
        internal static ConfigEntry<string> CustomHealth;
        internal static ConfigEntry<float> DamageXp;
        internal static ConfigEntry<float> TamingXp;
        internal static ConfigEntry<float> EatingXp;
        internal static ConfigEntry<float> CarryXp;

        /// <summary>
        /// Collects frame time until ReclaimFollowers' next half-second pass.
        /// </summary>
        private float _claimTimer;

        /// <summary>
        /// Holds the config entries themselves rather than their values, so a changed setting shows
        /// up the next time a bag's Capacity is read.
        /// </summary>
        internal sealed class CarryKind
        {
            public ConfigEntry<float> Base;
            public ConfigEntry<float> PerStar;
        }

        internal sealed class BreedingKind
        {
            public ConfigEntry<int> Limit;
            public ConfigEntry<int> Radius;
        }

        private void Awake()
        {
            Log = Logger;
            // One shared attribute object marks most entries as admin-only; the ones bound without
            // it (ShowStats, ShowSkillProgress, OpenKey) stay each player's own choice.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            Enabled = Config.Bind("Food bag", "Enabled", true,
                new ConfigDescription(
                    "Tamed animals that eat get a bag.", null, admin));
            ShowStats = Config.Bind("Food bag", "ShowStats", true,
                "Show the animal's stats (health, damage, carry weight, Animal Handling bonus)" +
                " in a window beside its bag.");
            // FoodBag.Attach reads width and height only when it builds a bag's container, so a
            // bag already in the world keeps its old size.
            Width = Config.Bind("Food bag", "BagWidth", 4, new ConfigDescription(
                "Slots across in the bag. Animals pick up a new size when they next load.",
                new AcceptableValueRange<int>(1, 8), admin));
            Height = Config.Bind("Food bag", "BagHeight", 2, new ConfigDescription(
                "Rows of slots in the bag.",
                new AcceptableValueRange<int>(1, 4), admin));

            // Also the capacity of a bag whose animal has no Character component.
            DefaultWeight = Config.Bind("Carry weight", "DefaultCarryWeight", 100f,
                new ConfigDescription(
                    "Carry weight of a regular animal that has no entry of its own below" +
                    " (for example an animal from another mod).",
                    new AcceptableValueRange<float>(1f, 5000f), admin));
            DefaultWeightPerStar = Config.Bind("Carry weight", "DefaultCarryWeightPerStar", 100f,
                new ConfigDescription(
                    "What each star adds for animals that have no entry of their own.",
                    new AcceptableValueRange<float>(0f, 5000f), admin));
            AllCanFollow = Config.Bind("Following", "AllTamedCanFollow", true,
                new ConfigDescription(
                    "Every tamed animal can be told to follow you or stay (the same as wolves):" +
                    " press the use key on it, like on a wolf. Off: only the animals the game" +
                    " lets you command.",
                    null, admin));

            // Each call creates a "Carry weight - <kind>" section with a base weight and a
            // per-star amount.
            AddCarry("Boar",    50f,  50f, admin);
            AddCarry("Wolf",    100f, 100f, admin);
            AddCarry("Lox",     600f, 150f, admin);
            AddCarry("Asksvin", 250f, 100f, admin);
            AddCarry("Moose",   400f, 100f, admin);
            AddCarry("Hen",     10f,  10f,  admin);

            HealPercent = Config.Bind("Food bag", "HealPercentPerFood", 20f,
                new ConfigDescription(
                    "How much health (percent of its maximum) an animal gets back" +
                    " from eating one food from the bag.",
                    new AcceptableValueRange<float>(1f, 100f), admin));
            FeedInterval = Config.Bind("Food bag", "SecondsBetweenBites", 3f,
                new ConfigDescription(
                    "How long an animal waits between eating from the bag.",
                    new AcceptableValueRange<float>(1f, 30f), admin));

            TeleportFollowers = Config.Bind("Portals", "TeleportFollowers", true,
                new ConfigDescription(
                    "Tamed animals that are following you come through a portal with you.",
                    null, admin));
            FollowIntoDungeons = Config.Bind("Portals", "FollowIntoDungeons", true,
                new ConfigDescription(
                    "Tamed animals that are following you come through dungeon entrances" +
                    " and exits (crypts, caves, ...) with you.",
                    null, admin));
            LockOwnership = Config.Bind("Portals", "KeepFollowersOwnership", true,
                new ConfigDescription(
                    "A tamed animal that is following you stays owned by your game: it is not" +
                    " handed to other players who walk by (on your game, and on a server that" +
                    " has this mod), and your game takes it back if someone else gets it." +
                    " Telling the animal to stay ends this.",
                    null, admin));
            FollowerRange = Config.Bind("Portals", "FollowerRange", 40f,
                new ConfigDescription(
                    "Only animals this close (meters) to you when you step into the portal" +
                    " or dungeon door come along.",
                    new AcceptableValueRange<float>(5f, 200f), admin));

            HandlingEnabled = Config.Bind("Animal Handling", "Enabled", true,
                new ConfigDescription(
                    "Adds the Animal Handling skill. Your following animals get stronger," +
                    " carry more and have more health as it rises.", null, admin));
            DamagePercent = Config.Bind("Animal Handling", "DamagePercentPerLevel", 2.5f,
                new ConfigDescription(
                    "How much each Animal Handling level adds to your followers' damage, in percent." +
                    " Slider in steps of 0.5, up to 20; or type any value in the field below it.",
                    new AcceptableValueRange<float>(0f, 20f), admin));
            CustomDamage = Config.Bind("Animal Handling", "CustomDamagePercentPerLevel", "",
                new ConfigDescription(
                    "Type your own damage percent per level (for example 35 or 0.75)." +
                    " When this holds a number it is used instead of the slider." +
                    " Leave empty to use the slider.",
                    null, admin));
            CarryPercent = Config.Bind("Animal Handling", "CarryWeightPercentPerLevel", 2.5f,
                new ConfigDescription(
                    "How much each Animal Handling level adds to your followers' carry weight, in percent." +
                    " Slider in steps of 0.5, up to 20; or type any value in the field below it.",
                    new AcceptableValueRange<float>(0f, 20f), admin));
            CustomCarry = Config.Bind("Animal Handling", "CustomCarryWeightPercentPerLevel", "",
                new ConfigDescription(
                    "Type your own carry weight percent per level. When this holds a number it is" +
                    " used instead of the slider. Leave empty to use the slider.",
                    null, admin));
            HealthPercent = Config.Bind("Animal Handling", "HealthPercentPerLevel", 2.5f,
                new ConfigDescription(
                    "How much each Animal Handling level adds to your followers' health, in percent." +
                    " Slider in steps of 0.5, up to 20; or type any value in the field below it.",
                    new AcceptableValueRange<float>(0f, 20f), admin));
            CustomHealth = Config.Bind("Animal Handling", "CustomHealthPercentPerLevel", "",
                new ConfigDescription(
                    "Type your own health percent per level. When this holds a number it is used" +
                    " instead of the slider. Leave empty to use the slider.",
                    null, admin));
            DamageXp = Config.Bind("Animal Handling", "XpPerDamage", 0.05f,
                new ConfigDescription(
                    "Skill progress for each point of damage your following animals do." +
                    " At 0.05, a 20 damage bite counts like one of your own hits.",
                    new AcceptableValueRange<float>(0f, 5f), admin));
            TamingXp = Config.Bind("Animal Handling", "XpPerTaming", 10f,
                new ConfigDescription(
                    "Skill progress when an animal is tamed near you.",
                    new AcceptableValueRange<float>(0f, 1000f), admin));
            EatingXp = Config.Bind("Animal Handling", "XpPerBagMeal", 1f,
                new ConfigDescription(
                    "Skill progress each time one of your following animals eats something" +
                    " out of its bag.",
                    new AcceptableValueRange<float>(0f, 1000f), admin));
            CarryXp = Config.Bind("Animal Handling", "XpPer50mHeavyLoad", 2.5f,
                new ConfigDescription(
                    "Skill progress for every 50 meters one of your following animals travels" +
                    " while carrying more than 75% of its carry weight.",
                    new AcceptableValueRange<float>(0f, 1000f), admin));

            // The skill is registered before the patches are applied below, so the patched methods
            // and ReclaimFollowers never see Handling.Skill unset.
            Handling.Skill = Jotunn.Managers.SkillManager.Instance.AddSkill(
                "com.tametweaks.animalhandling", "Animal Handling",
                "Your following animals hit harder, carry more and have more health." +
                " Raised by their damage, by taming animals nearby, by them eating from" +
                " their bags and by heavy loads carried far.",
                1.0f, Handling.MakeIcon());

            ShowSkillProgress = Config.Bind("Skills page", "ShowProgress", true,
                "On the skills page, show each skill's progress toward its next level" +
                " next to the level, like 12 (3.4/16.3). Works for every skill, not only" +
                " Animal Handling.");

            OpenKey = Config.Bind("Controls", "OpenKey", new KeyboardShortcut(KeyCode.R),
                "Look at a tamed animal and press this to open its bag.");

            // Each call records the kind's own radius in VanillaRadius and binds its limit and
            // radius slider.
            AddBreeding("Boar", 5, 10f, admin);
            AddBreeding("Wolf", 4, 10f, admin);
            AddBreeding("Lox", 4, 20f, admin);
            AddBreeding("Hen", 10, 10f, admin);
            AddBreeding("Asksvin", 10, 10f, admin);
            AddBreeding("Moose", 5, 10f, admin);

            // Each patch class is applied on its own inside a try, so a class that cannot be
            // applied only logs an error and the others still load.
            var harmony = new Harmony(PluginGUID);
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
                {
                    try { harmony.CreateClassProcessor(type).Patch(); }
                    catch (Exception e) { Logger.LogError("Could not apply patch " + type.Name + ": " + e.Message); }
                }
            }

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        private void AddCarry(string prefab, float baseWeight, float perStar,
            ConfigurationManagerAttributes admin)
        {
            // For example "Carry weight - Lox".
            var section = "Carry weight - " + prefab;
            Carry[prefab] = new CarryKind
            {
                Base = Config.Bind(section, "CarryWeight", baseWeight,
                    new ConfigDescription("How much a regular " + prefab + " can carry in its bag.",
                        new AcceptableValueRange<float>(1f, 5000f), admin)),
                PerStar = Config.Bind(section, "ExtraPerStar", perStar,
                    new ConfigDescription(
                        "How much each star adds for a " + prefab + ": one star is CarryWeight plus" +
                        " this, two stars is CarryWeight plus twice this.",
                        new AcceptableValueRange<float>(0f, 5000f), admin))
            };
        }

        /// Carry weight of an animal by its prefab name and star level. Star levels above
        /// one add ExtraPerStar each.
        internal static float CarryWeightFor(string animalName, int level)
        {
            // Unity names spawned copies "Wolf(Clone)"; removing that suffix and then
            // "_spiritcaller" leads both variants to the same entry, for example "Wolf(Clone)"
            // becomes "Wolf".
            string name = animalName.EndsWith("(Clone)") ? animalName.Substring(0, animalName.Length - "(Clone)".Length) : animalName;
            name = name.Replace("_spiritcaller", "");
            // Level 1 is an animal without stars; the clamp keeps a level of 0 or below at the
            // base weight.
            int bonus = Mathf.Max(0, level - 1);

            if (Carry.TryGetValue(name, out CarryKind kind))
            {
                // For example a Lox at level 3 with the defaults: 600 + 2 * 150 = 900.
                return kind.Base.Value + bonus * kind.PerStar.Value;
            }
            // A kind without its own entry at level 2 with the defaults: 100 + 1 * 100 = 200.
            return DefaultWeight.Value + bonus * DefaultWeightPerStar.Value;
        }

        private void AddBreeding(string prefab, int vanillaLimit, float vanillaRadius,
            ConfigurationManagerAttributes admin)
        {
            // The radius is stored in meters here, while the bound Radius setting is a slider that
            // defaults to 10, the game's own distance.
            VanillaRadius[prefab] = vanillaRadius;
            var section = "Breeding - " + prefab;
            Breeding[prefab] = new BreedingKind
            {
                Limit = Config.Bind(section, "MaxAnimals", vanillaLimit,
                    new ConfigDescription(
                        string.Format(
                            "How many {0} (and their young) may be within the breeding radius" +
                            " before they stop breeding. The game's own value is {1}.",
                            prefab, vanillaLimit),
                        new AcceptableValueRange<int>(1, 500), admin)),
                Radius = Config.Bind(section, "BreedingRadius", 10,
                    new ConfigDescription(
                        string.Format(
                            "How far apart {0} are still counted together, from 1 to 10." +
                            " 10 is the game's own distance ({1:0.#} m); ",
                            prefab, vanillaRadius) +
                        string.Format(
                            "each step down shrinks it by a tenth ({0:0.#} m per step)." +
                            " A smaller radius means fewer animals are counted, so a" +
                            " spread-out herd can grow bigger.",
                            vanillaRadius / 10f),
                        new AcceptableValueRange<int>(1, 10), admin))
            };
        }

        /// <summary>
        /// Turns the 1 to 10 slider into meters: a Lox (20 m) at slider 5 gives 20 * 5 / 10 = 10 m.
        /// The indexer throws for a kind that AddBreeding never saw; the Procreate patch only calls
        /// this after finding the kind in Breeding, and AddBreeding fills both dictionaries
        /// together.
        /// </summary>
        internal static float RadiusFor(string prefab, int slider)
        {
            return VanillaRadius[prefab] * slider / 10f;
        }

        /// Every half second: a tamed animal that is following you but is owned by another
        /// game is claimed back, and the Animal Handling bonus is applied to the tamed
        /// animals this game owns.
        private void ReclaimFollowers()
        {
            _claimTimer += Time.deltaTime;
            if (_claimTimer < 0.5f)
            {
                return;
            }
            // The timer is reset rather than reduced by 0.5, so any leftover time is dropped and
            // the pass runs at most once per frame.
            _claimTimer = 0f;

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            string me = player.GetPlayerName();
            // With Animal Handling off, every animal gets level 0 from this pass.
            float level = HandlingEnabled.Value ? player.GetSkillLevel(Handling.Skill) : 0f;

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsPlayer() || !character.IsTamed())
                {
                    continue;
                }
                ZNetView view = character.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                // An animal counts as following only when its follow value equals this player's
                // name; an animal that follows no one has the empty default and does not match.
                bool following = view.GetZDO().GetString(ZDOVars.s_follow, "") == me;
                // Only animals that follow this player and are owned by another game are claimed,
                // and only while KeepFollowersOwnership is on.
                if (LockOwnership.Value && following && !view.IsOwner())
                {
                    view.ClaimOwnership();
                }
                if (view.IsOwner())
                {
                    // Animals this game owns but that follow someone else, or no one, are given
                    // level 0, so the bonus comes only from the local player's skill and only for
                    // that player's followers.
                    Handling.Apply(character, view, following ? level : 0f);
                }
            }
        }

        private void Update()
        {
            // Runs before the key check so the half-second pass continues whether or not the key
            // is pressed.
            ReclaimFollowers();

            if (!Enabled.Value || !OpenKey.Value.IsDown())
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // The key is ignored while the player is typing or has a menu, console, chat or
            // inventory open, so pressing it in a text field or in an already open bag does not
            // open one.
            if (player == null || player.IsDead() ||
                Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() ||
                GUIUtility.keyboardControl != 0 || InventoryGui.IsVisible() ||
                (Chat.instance != null && Chat.instance.HasFocus()))
            {
                return;
            }

            // The hovered object can be a part of the animal, so the Tameable is looked up through
            // its parents.
            GameObject hover = player.GetHoverObject();
            Tameable tameable = hover != null ? hover.GetComponentInParent<Tameable>() : null;
            if (tameable == null || !tameable.IsTamed())
            {
                return;
            }

            // The bag is searched among inactive children as well; animals without a bag (no
            // consume list, or the bag turned off when they loaded) do nothing here.
            tameable.GetComponentInChildren<FoodBag>(true)?.Open(player);
        }
    }
}
