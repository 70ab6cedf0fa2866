using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace TameTweaks
{
    /// <summary>
    /// Runs for every Tameable as it wakes, tamed or not, so a bag is attached when the animal
    /// loads.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class Tameable_Awake_Patch
    {
        private static void Postfix(Tameable __instance)
        {
            // Limited to animals with a MonsterAI, which drives the following.
            if (Plugin.AllCanFollow.Value && !__instance.m_commandable
                && __instance.GetComponent<MonsterAI>() != null)
            {
                // Lets the animal be told to follow or stay, like a wolf.
                __instance.m_commandable = true;
            }
            FoodBag.Attach(__instance);
        }
    }

    /// Shows the key that opens the bag in the hover text.
    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class Tameable_GetHoverText_Patch
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            if (!Plugin.Enabled.Value || !__instance.IsTamed() ||
                __instance.GetComponentInChildren<FoodBag>(true) == null)
            {
                return;
            }
            __result += "\n[<color=yellow><b>" + Plugin.OpenKey.Value.MainKey + "</b></color>] Bag";
        }
    }

    /// Dying while carrying a bag: the loot would otherwise just disappear with the animal.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class Character_OnDeath_Patch
    {
        /// <summary>
        /// Prefix, so the bag empties before the game's own death handling runs.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            __instance.GetComponentInChildren<FoodBag>(true)?.DropAll();
        }
    }

    /// Weight limit of the food bags: state while loading, and the report when an
    /// item is cut down to what still fits.
    internal static class BagLimit
    {
        /// <summary>
        /// Set while an inventory is loading from a save. The Finalizer clears it even if Load
        /// throws.
        /// </summary>
        internal static bool Loading;

        internal static void Refused(FoodBag bag, Inventory inventory, ItemDrop.ItemData item,
            int wanted, int allowed)
        {
            string name = item.m_shared.m_name;
            Plugin.Log.LogInfo(
                "Bag weight limit: " + name + " x" + wanted + " -> x" + allowed +
                " (the bag holds " + inventory.GetTotalWeight().ToString("0.#") + " of " +
                bag.Capacity.ToString("0.#") + ", one " + name + " weighs " +
                item.m_shared.m_weight.ToString("0.##") + ")");

            // The message goes only to the local player.
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    "The bag is carrying " + inventory.GetTotalWeight().ToString("0.#") + " of " +
                    bag.Capacity.ToString("0.#"));
            }
        }
    }

    /// Marks the time while an inventory is being loaded from a save.
    [HarmonyPatch(typeof(Inventory), "Load", new Type[] { typeof(ZPackage) })]
    internal static class Inventory_Load_Patch
    {
        private static void Prefix()
        {
            BagLimit.Loading = true;
        }

        private static void Finalizer()
        {
            BagLimit.Loading = false;
        }
    }

    /// Cuts an item put into a bag down to what still fits under the bag's carry
    /// weight. What is already in a bag that loads from a save is kept whole.
    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
    internal static class Inventory_AddItem_Patch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (BagLimit.Loading || !FoodBag.ByInventory.TryGetValue(__instance, out FoodBag bag) ||
                item.m_shared.m_weight <= 0f)
            {
                return true;
            }
            int wanted = item.m_stack;
            int allowed = Math.Max(0, Math.Min(wanted, Mathf.FloorToInt(
                (bag.Capacity - __instance.GetTotalWeight()) / item.m_shared.m_weight)));
            if (allowed == wanted)
            {
                return true;
            }
            BagLimit.Refused(bag, __instance, item, wanted, allowed);
            if (allowed == 0)
            {
                __result = false;
                return false;
            }
            item.m_stack = allowed;
            return true;
        }
    }

    /// Animal Handling: a tamed animal's hit is stronger by its bonus, and the
    /// damage it does trains the skill of the player it follows.
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class Character_Damage_Patch
    {
        private static void Prefix(HitData hit)
        {
            Character attacker = hit.m_attacker;
            ZNetView view = attacker != null ? attacker.GetComponent<ZNetView>() : null;
            if (attacker == null || attacker.IsPlayer() || !attacker.IsTamed() || view == null || !view.IsValid())
            {
                return;
            }
            hit.m_damage *= Handling.MultOf(attacker, Handling.Stat.Damage);
            Handling.Award(view.GetZDO().GetString(ZDOVars.s_follow, ""), Plugin.DamageXp.Value * hit.m_damage);
        }
    }

    /// Animal Handling progress for a taming near the local player.
    [HarmonyPatch(typeof(Tameable), "Tame")]
    internal static class Tameable_Tame_Patch
    {
        /// <summary>
        /// How close (meters) the player must be to the animal.
        /// </summary>
        private const float Near = 30f;

        private static void Postfix(Tameable __instance)
        {
            Player player = Player.m_localPlayer;
            if (player != null && Vector3.Distance(player.transform.position, __instance.transform.position) <= Near)
            {
                Handling.Award(player.GetPlayerName(), Plugin.TamingXp.Value);
            }
        }
    }

    /// Followers near the local player come along through portals and dungeon doors.
    internal static class Followers
    {
        /// The tamed animals following the player within FollowerRange, when the
        /// setting for this kind of trip is on.
        internal static List<Character> Near(Player player, bool enabled)
        {
            var near = new List<Character>();
            if (!enabled || player == null || player != Player.m_localPlayer)
            {
                return near;
            }
            string me = player.GetPlayerName();
            foreach (Character character in Character.GetAllCharacters())
            {
                ZNetView view = character.GetComponent<ZNetView>();
                if (!character.IsPlayer() && character.IsTamed() && view != null && view.IsValid() &&
                    view.GetZDO().GetString(ZDOVars.s_follow, "") == me &&
                    Vector3.Distance(character.transform.position, player.transform.position) <= Plugin.FollowerRange.Value)
                {
                    near.Add(character);
                }
            }
            return near;
        }

        /// Puts the animals where the player arrived.
        internal static void Bring(Player player, List<Character> near)
        {
            foreach (Character character in near)
            {
                character.transform.position = player.transform.position;
            }
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class TeleportWorld_Teleport_Patch
    {
        private static void Prefix(Player player, out List<Character> __state)
        {
            __state = Followers.Near(player, Plugin.TeleportFollowers.Value);
        }

        private static void Postfix(Player player, List<Character> __state)
        {
            Followers.Bring(player, __state);
        }
    }

    [HarmonyPatch(typeof(Teleport), "Interact")]
    internal static class Teleport_Interact_Patch
    {
        private static void Prefix(Humanoid character, out List<Character> __state)
        {
            __state = Followers.Near(character as Player, Plugin.FollowIntoDungeons.Value);
        }

        private static void Postfix(Humanoid character, List<Character> __state)
        {
            Followers.Bring(character as Player, __state);
        }
    }

    /// Each animal kind with a Breeding section checks with its own limit and radius.
    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class Procreation_Procreate_Patch
    {
        private static void Prefix(Procreation __instance)
        {
            string kind = __instance.name.Replace("(Clone)", "");
            if (Plugin.Breeding.TryGetValue(kind, out Plugin.BreedingKind breeding))
            {
                __instance.m_maxCreatures = breeding.Limit.Value;
                __instance.m_totalCheckRange = Plugin.RadiusFor(kind, breeding.Radius.Value);
            }
        }
    }

    /// The skills page shows each skill's progress toward its next level, like 12 (3.4/16.3).
    [HarmonyPatch(typeof(SkillsDialog), "Setup")]
    internal static class SkillsDialog_Setup_Patch
    {
        private static void Postfix(SkillsDialog __instance, Player player)
        {
            if (!Plugin.ShowSkillProgress.Value)
            {
                return;
            }
            // The rows are made in the order of the skill list.
            List<Skills.Skill> skills = player.GetSkills().GetSkillList();
            for (int i = 0; i < __instance.m_rows.Count && i < skills.Count; i++)
            {
                __instance.m_rows[i].m_levelText += string.Format(CultureInfo.InvariantCulture, " ({0:0.0}/{1:0.0})",
                    skills[i].m_accumulator, skills[i].GetNextLevelRequirement());
            }
        }
    }
}
