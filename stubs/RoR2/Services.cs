// Stand-in for the game's networking, statistics and skill definitions (RoR2.Networking, RoR2.Stats, RoR2.Skills
// in RoR2.dll) and the HG helper library. NetworkManagerSystem.Init runs through MonoMod's hook chain.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;

namespace RoR2.Networking
{
    public class NetworkManagerConfiguration
    {
        public GameObject PlayerPrefab;
    }

    public class NetworkManagerSystem : MonoBehaviour
    {
        public void Init(NetworkManagerConfiguration configuration) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<NetworkManagerSystem, NetworkManagerConfiguration>((self, c) => { }), this, configuration);
    }
}

namespace RoR2.Stats
{
    public class StatDef
    {
        public static readonly StatDef totalDamageTaken = new();
        public static readonly StatDef totalDamageDealt = new();
        public static readonly StatDef totalMinionDamageDealt = new();
    }

    public static class StatManager
    {
        public struct DamageEvent
        {
            public CharacterMaster attackerMaster;
            public CharacterMaster attackerOwnerMaster;
            public BodyIndex attackerBodyIndex;
            public CharacterMaster victimMaster;
            public float damageDealt;
        }

        static void ProcessDamageEvents()
        {
        }

        static void OnDamageDealt(DamageReport damageReport)
        {
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
    }
}

namespace HG
{
    public static class StringBuilderPool
    {
        /// <summary>
        /// This stub pool keeps nothing: each rent builds a new StringBuilder and a returned one is
        /// dropped, unlike HG, whose pool hands returned builders out again.
        /// </summary>
        public static StringBuilder RentStringBuilder() => new();

        public static StringBuilder ReturnStringBuilder(StringBuilder stringBuilder) => null;
    }

    public static class CollectionPool<TElement, TCollection> where TCollection : ICollection<TElement>, new()
    {
        /// <summary>
        /// Likewise, each rent makes a new collection and a returned one is not kept for reuse,
        /// unlike HG's pool.
        /// </summary>
        public static TCollection RentCollection() => new();

        public static TCollection ReturnCollection(TCollection collection) => default;
    }
}

namespace HGCSharpUtils
{
    /// <summary>The code imports this namespace (using HGCSharpUtils) but calls nothing from it; this type makes it exist.</summary>
    public static class Placeholder
    {
    }
}
