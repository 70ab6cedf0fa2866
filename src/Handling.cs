using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace TameTweaks
{
    /// The Animal Handling skill: the bonuses it gives to followers and the progress
    /// players get for it.
    internal static class Handling
    {
        internal enum Stat
        {
            Damage,
            Carry,
            Health
        }

        /// <summary>
        /// Kept on the animal's ZDO, so every game sees the same bonus. The base health is taken
        /// the first time a bonus is applied, and every later bonus starts from it.
        /// </summary>
        private const string LevelKey = "TameTweaks.HandlingLevel";
        private const string BaseHealthKey = "TameTweaks.BaseHealth";

        internal static Skills.SkillType Skill;

        /// No art is shipped, so the icon is blank.
        internal static Sprite MakeIcon()
        {
            return Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        }

        /// Percent per level: the custom text when it holds a number (like "35" or
        /// "0.75"), otherwise the slider.
        internal static float PercentPerLevel(Stat stat)
        {
            ConfigEntry<float> slider = stat == Stat.Damage ? Plugin.DamagePercent
                : stat == Stat.Carry ? Plugin.CarryPercent : Plugin.HealthPercent;
            ConfigEntry<string> custom = stat == Stat.Damage ? Plugin.CustomDamage
                : stat == Stat.Carry ? Plugin.CustomCarry : Plugin.CustomHealth;
            return float.TryParse(custom.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float percent)
                ? percent
                : slider.Value;
        }

        /// The Animal Handling level last applied to the animal, 0 when none was.
        internal static float LevelOf(Character character)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO().GetFloat(LevelKey, 0f) : 0f;
        }

        /// At level 10 and 2.5% per level: 1.25.
        internal static float MultOf(Character character, Stat stat)
        {
            return 1f + LevelOf(character) * PercentPerLevel(stat) / 100f;
        }

        /// Records the level on the animal and sets its maximum health from its base.
        internal static void Apply(Character character, ZNetView view, float level)
        {
            ZDO zdo = view.GetZDO();
            float baseHealth = zdo.GetFloat(BaseHealthKey, 0f);
            if (baseHealth <= 0f)
            {
                baseHealth = character.GetMaxHealth();
                zdo.Set(BaseHealthKey, baseHealth);
            }
            zdo.Set(LevelKey, level);
            character.SetMaxHealth(baseHealth * MultOf(character, Stat.Health));
        }

        /// Raises the skill of the named player, when that player is the one playing here.
        internal static void Award(string playerName, float xp)
        {
            Player player = Player.m_localPlayer;
            if (!string.IsNullOrEmpty(playerName) && player != null && player.GetPlayerName() == playerName)
            {
                player.RaiseSkill(Skill, xp);
            }
        }
    }
}
