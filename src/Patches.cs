using System;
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
}
