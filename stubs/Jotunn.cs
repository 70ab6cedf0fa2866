// Stand-in for Jotunn, the modding library: only what TameTweaks calls.
using System;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        ClientMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    /// Which clients may join with which version of the mod. Nothing is checked here: there is no network.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforcement, VersionStrictness versionStrictness)
        {
            EnforceModOnClients = enforcement;
            EnforceSameVersion = versionStrictness;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    /// Tags a setting; IsAdminOnly would have the server sync it.
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }
}

namespace Jotunn.Managers
{
    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        /// Registers a skill; its type is a number made from the identifier, the same every run.
        public Skills.SkillType AddSkill(string identifier, string name, string description, float increaseStep, Sprite icon)
        {
            int hash = 17;
            foreach (char c in identifier)
            {
                hash = unchecked(hash * 31 + c);
            }
            var type = (Skills.SkillType)(hash & int.MaxValue);
            Skills.s_names[type] = name;
            return type;
        }
    }
}
