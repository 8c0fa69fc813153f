// Stand-in for the game's attacks and damage over time (RoR2.dll): BlastAttack, BulletAttack, OverlapAttack,
// DelayBlast and DotController, declared without the fields the patcher adds. BlastAttack's ClientReportDamage and
// PerformDamageServer run through MonoMod's hook chain; the rest is only IL-hooked or never run here.
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class DotController : NetworkBehaviour
    {
        public enum DotIndex
        {
            None = -1,
            StrongerBurn = 7
        }

        public class DotStack
        {
            public float timer;
            public float totalDuration;

            public void Reset() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<DotStack>(self => { }), this);
        }

        public class PendingDamage
        {
            public float totalDamage;
            public DamageTypeCombo damageType;

            public void Reset() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<PendingDamage>(self => { }), this);
        }

        public struct DotDamageStruct
        {
        }

        public static readonly List<PendingDamage> pendingDamagePool = new();

        /// <summary>
        /// An empty body, so no damage over time is ever applied here, unlike the game, which adds
        /// a damage-over-time effect to the victim.
        /// </summary>
        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
        }

        public void OnDotStackAddedServer(DotStack dotStack) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<DotController, DotStack>((self, s) => { }), this, dotStack);

        public void EvaluateDotStacksForType(DotIndex dotIndex, float dt, List<PendingDamage> pendingDamages)
        {
        }

        public static void AddPendingDamageEntry(List<PendingDamage> pendingDamages, DotDamageStruct dotDamage)
        {
        }

        public bool GetDotStackTotalDurationForIndex(DotIndex dotIndex, out float totalDuration)
        {
            totalDuration = 0f;
            return false;
        }
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public DotController.DotIndex dotIndex;
    }

    public class BlastAttack
    {
        public struct BlastAttackDamageInfo
        {
            public void Write(NetworkWriter writer)
            {
            }

            public void Read(NetworkReader reader)
            {
            }
        }

        /// <summary>
        /// After any hooks, the body does nothing: no damage is dealt, unlike the game, where this
        /// applies the blast's damage on the server.
        /// </summary>
        public static void PerformDamageServer(in BlastAttackDamageInfo blastAttackDamageInfo) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<BlastAttackDamageInfo>(info => { }), blastAttackDamageInfo);

        public void HandleHits(object hitPoints)
        {
        }

        public static void ClientReportDamage(in BlastAttackDamageInfo blastAttackDamageInfo) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<BlastAttackDamageInfo>(info => { }), blastAttackDamageInfo);
    }

    public class BulletAttack
    {
        public static NetworkWriter messageWriter = new();

        public bool DefaultHitCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo) => false;

        public static void HandleBulletDamage(NetworkMessage netMsg)
        {
        }

        public struct BulletHit
        {
        }
    }

    public class DelayBlast : MonoBehaviour
    {
        public GameObject attacker;

        /// <summary>
        /// An empty body with no explosion, unlike the game's DelayBlast, which detonates a blast
        /// attack.
        /// </summary>
        public void Detonate()
        {
        }
    }

    public class OverlapAttack
    {
        public static OverlapAttackMessage incomingMessage = new();
        public static OverlapAttackMessage outgoingMessage = new();

        public class OverlapAttackMessage : MessageBase
        {
        }

        public bool ProcessHits(object hitList) => false;

        public static void PerformDamageServer(OverlapAttackMessage message)
        {
        }

        public static void HandleOverlapAttackHits(NetworkMessage netMsg)
        {
        }
    }
}
