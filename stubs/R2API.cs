// Stand-in for R2API: LanguageAPI writes the game's language table; the network-compatibility
// attribute only marks the plug-in.
using System;
using RoR2;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value, string language)
        {
            Language.strings[(language, key)] = value;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        EveryoneNeedSameModVersion
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        /// <summary>
        /// Both arguments are ignored here; R2API uses them for its multiplayer mod check.
        /// </summary>
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness)
        {
        }
    }
}
