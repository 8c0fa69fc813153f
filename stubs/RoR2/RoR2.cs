// Stand-in for the game's core RoR2 types (RoR2.dll): masters, bodies, health, inventories, damage and the
// global events. Methods the example or tests call run their body through MonoMod's hook chain (Hook.Run);
// methods that are only IL-hooked are declared with an empty body: the stand-in game has none of the game's IL.
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral,
        Player,
        Monster,
        Lunar,
        Void,
        Count
    }

    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    public class CharacterMaster : NetworkBehaviour
    {
        public uint _money;
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Player;
        public BodyIndex backupBodyIndex = BodyIndex.None;
        public MinionOwnership minionOwnership;
        public PlayerCharacterMasterController playerCharacterMasterController;
        private CharacterBody body;

        public event Action<CharacterBody> onBodyStart;

        public Inventory inventory { get; private set; }

        public uint money
        {
            get => _money;
            set => Hook.Run(MethodBase.GetCurrentMethod(), new Action<CharacterMaster, uint>((self, v) => self._money = v), this, value);
        }

        private void Awake()
        {
            inventory = GetComponent<Inventory>();
            minionOwnership = GetComponent<MinionOwnership>();
            playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
        }

        public CharacterBody GetBody() => body;

        public GameObject bodyInstanceObject => body ? body.gameObject : null;

        /// <summary>Spawns a copy of <see cref="bodyPrefab"/> as this master's body and raises onBodyStart.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            GameObject go = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            body = go.GetComponent<CharacterBody>();
            body.master = this;
            body.inventory = inventory;
            body.teamComponent.teamIndex = teamIndex;
            // onBodyStart fires here inside SpawnBody, before the new body's Start has run,
            // whereas the game raises it from the body's Start.
            onBodyStart?.Invoke(body);
            return body;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        internal static readonly List<PlayerCharacterMasterController> instances = new();

        public string displayName = "";
        public CharacterMaster master;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
        }

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        /// <summary>
        /// Returns the displayName field as it was set, empty by default; the game takes the name
        /// from the player's network user.
        /// </summary>
        public string GetDisplayName() => displayName;
    }

    public class MinionOwnership : MonoBehaviour
    {
        public static event Action<MinionOwnership> onMinionOwnerChangedGlobal;

        private CharacterMaster owner;
        private MinionGroup group;

        public CharacterMaster ownerMaster
        {
            get => owner;
            set
            {
                group?.Remove(this);
                owner = value;
                group = value ? MinionGroup.FindGroup(value.netId) ?? new MinionGroup(value.netId) : null;
                group?.Add(this);
                onMinionOwnerChangedGlobal?.Invoke(this);
            }
        }

        /// <summary>The minions of one owner, found by the owner's network id.</summary>
        public class MinionGroup
        {
            private static readonly List<MinionGroup> groups = new();
            private readonly List<MinionOwnership> list = new();
            public readonly NetworkInstanceId ownerId;

            public MinionGroup(NetworkInstanceId ownerId)
            {
                this.ownerId = ownerId;
                groups.Add(this);
            }

            public MinionOwnership[] members => list.ToArray();

            public int memberCount => list.Count;

            public static MinionGroup FindGroup(NetworkInstanceId ownerId) => groups.Find(g => g.ownerId == ownerId);

            public void Add(MinionOwnership minion) => list.Add(minion);

            public void Remove(MinionOwnership minion) => list.Remove(minion);
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken = "";
        public Color bodyColor = Color.white;
        public BodyIndex bodyIndex = BodyIndex.None;
        public float armor;
        public float baseArmor;
        public float levelArmor;
        public float level = 1f;
        public bool isSprinting;
        public CharacterMaster master;
        public Inventory inventory;
        public SkillLocator skillLocator;
        public HealthComponent healthComponent;
        public TeamComponent teamComponent;
        private Dictionary<BuffIndex, int> buffs = new();

        private void Awake()
        {
            buffs = new Dictionary<BuffIndex, int>();
            healthComponent = GetComponent<HealthComponent>();
            skillLocator = GetComponent<SkillLocator>();
            teamComponent = GetComponent<TeamComponent>() ?? gameObject.AddComponent<TeamComponent>();
            teamComponent.body = this;
        }

        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;

        public bool HasBuff(BuffDef buffDef) => buffDef && HasBuff(buffDef.buffIndex);

        public int GetBuffCount(BuffIndex buffType) => buffs.TryGetValue(buffType, out int count) ? count : 0;

        public void SetBuffCount(BuffIndex buffType, int newCount) => buffs[buffType] = newCount;

        /// <summary>
        /// The duration is ignored: each call adds one stack that never expires, whereas the game's
        /// timed buffs wear off after duration seconds.
        /// </summary>
        public void AddTimedBuff(BuffDef buffDef, float duration) => SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef.buffIndex) + 1);

        public void AddUnmanagedBuff(BuffDef buffDef, float duration, bool refreshStacks, int maxStacks)
        {
        }

        /// <summary>
        /// Removes nothing here; in the game this takes one stack of the buff away.
        /// </summary>
        public void RemoveBuffInternal(BuffIndex buffType)
        {
        }

        /// <summary>
        /// Recomputes nothing here, so armor, level and the other stats keep whatever value was
        /// set; the game derives them again from items, buffs and level.
        /// </summary>
        public void RecalculateStats()
        {
        }

        public void TriggerEnemyDebuffs(DamageInfo damageInfo)
        {
        }

        public void OnSkillCooldown(GenericSkill skill, int stock)
        {
        }

        public void UpdateFireTrail()
        {
        }

        public void HandleCascadingBuffs()
        {
        }

        public void RunicLensUpdateVariables(Vector3 position, DamageInfo damageInfo, CharacterBody victimBody) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<CharacterBody, Vector3, DamageInfo, CharacterBody>((self, p, d, v) => { }), this, position, damageInfo, victimBody);
    }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent> members = new();
        public CharacterBody body;
        public TeamIndex teamIndex = TeamIndex.None;

        public static IReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => members.FindAll(m => m.teamIndex == teamIndex);

        private void OnEnable() => members.Add(this);

        private void OnDisable() => members.Remove(this);
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public float shield;
        public float barrier;
        public float adaptiveArmorValue;
        public ItemCounts itemCounts;
        public CharacterBody body;

        public float fullHealth = 100f;

        public float combinedHealth => health + shield + barrier;

        public struct ItemCounts
        {
            public int bear;
            public int armorPlate;
            public int thorns;
            public int goldOnHit;
            public int goldOnHurt;
        }

        public static class AssetReferences
        {
            public static GameObject acolyteReaperExecuteFX;
            public static GameObject executeEffectPrefab;
            public static GameObject critGlassesVoidExecuteEffectPrefab;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        public void TakeDamage(DamageInfo damageInfo) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<HealthComponent, DamageInfo>((self, info) => self.TakeDamageProcess(info)), this, damageInfo);

        /// <summary>Hands the hit on as the game does: no damage formula, the damage given is the damage dealt.</summary>
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (damageInfo.rejected)
            {
                return;
            }
            var report = new DamageReport(damageInfo, this, damageInfo.damage, combinedHealth);
            // Only health drops, clamped at 0. Shield and barrier take nothing, and reaching 0
            // kills nobody, whereas in the game shield and barrier absorb damage first and a
            // lethal hit leads to death.
            health = Mathf.Max(0f, health - damageInfo.damage);
            GlobalEventManager.ServerDamageDealt(report);
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) => (float)Hook.Run(MethodBase.GetCurrentMethod(), new Func<HealthComponent, float, ProcChainMask, bool, float>((self, a, m, n) =>
        {
            // Health grows by the full amount with no cap at fullHealth, and the whole amount is
            // returned; the game's Heal stops at full health and returns what was actually healed.
            self.health += a;
            return a;
        }), this, amount, procChainMask, nonRegen);

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);

        /// <summary>
        /// Adds no barrier here, and neither does AddBarrierAuthority below; the game's versions
        /// raise barrier, capped at the body's maximum barrier.
        /// </summary>
        public void AddBarrier(float value)
        {
        }

        public void AddBarrierAuthority(float value)
        {
        }

        public void ServerFixedUpdate(float deltaTime)
        {
        }

        public void UpdateLastHitTime(float damageValue, Vector3 damagePosition, bool damageIsSilent, GameObject attacker, bool delayedDamage = false, bool firstHitOfDelayedDamage = false)
        {
        }

        /// <summary>
        /// Kills nothing here; the game's Suicide kills the body.
        /// </summary>
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
        }

        public void DoWarp(GameObject attacker, CharacterBody attackerBody) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<HealthComponent, GameObject, CharacterBody>((self, a, b) => { }), this, attacker, attackerBody);

        public void ProcParry(DamageInfo damageInfo) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<HealthComponent, DamageInfo>((self, d) => { }), this, damageInfo);
    }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        IgniteOnHit = 1 << 7,
        VoidDeath = 1 << 16
    }

    [Flags]
    public enum DamageTypeExtended : ulong
    {
        Generic = 0
    }

    [Flags]
    public enum DamageSource : byte
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Utility = 4,
        Special = 8
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public bool IsDamageSourceSkillBased => (damageSource & (DamageSource.Primary | DamageSource.Secondary | DamageSource.Utility | DamageSource.Special)) != 0;

        public static DamageTypeCombo GenericSecondary => new() { damageSource = DamageSource.Secondary };

        public static implicit operator DamageTypeCombo(DamageType damageType) => new() { damageType = damageType };
    }

    public enum ProcType
    {
        Missile,
        BurnNearby,
        MeteorAttackOnHighDamage,
        Pierce,
        WyrmOnHitMarker,
        SharedSuffering
    }

    public struct ProcChainMask
    {
        public ulong mask;

        public void AddProc(ProcType procType) => mask |= 1UL << (int)procType;

        public bool HasProc(ProcType procType) => (mask & (1UL << (int)procType)) != 0;
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public bool rejected;
        public GameObject attacker;
        public GameObject inflictor;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody;
        public CharacterMaster victimMaster;
        public TeamIndex victimTeamIndex = TeamIndex.None;
        public CharacterBody attackerBody;
        public CharacterMaster attackerMaster;
        public CharacterMaster attackerOwnerMaster;
        public TeamIndex attackerTeamIndex = TeamIndex.None;
        public BodyIndex attackerBodyIndex = BodyIndex.None;
        public float damageDealt;
        public float combinedHealthBeforeDamage;
        public DotController.DotIndex dotType = DotController.DotIndex.None;

        public GameObject attacker => damageInfo.attacker;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            dotType = damageInfo.dotIndex;
            victimBody = victim ? victim.body : null;
            if (victimBody)
            {
                victimMaster = victimBody.master;
                victimTeamIndex = victimBody.teamComponent.teamIndex;
            }
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (attackerBody)
            {
                attackerMaster = attackerBody.master;
                attackerBodyIndex = attackerBody.bodyIndex;
                attackerTeamIndex = attackerBody.teamComponent.teamIndex;
                attackerOwnerMaster = attackerMaster && attackerMaster.minionOwnership ? attackerMaster.minionOwnership.ownerMaster : null;
            }
        }
    }

    public interface IOnDamageDealtServerReceiver
    {
        void OnDamageDealtServer(DamageReport damageReport);
    }

    public interface IOnDamageInflictedServerReceiver
    {
        void OnDamageInflictedServer(DamageReport damageReport);
    }

    public class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager current;

        public static GlobalEventManager instance => current ? current : current = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();

        public static event Action<DamageReport> onServerDamageDealt;

        /// <summary>Hands a damage report to the attacker's and the inflictor's receivers, then to onServerDamageDealt.</summary>
        public static void ServerDamageDealt(DamageReport damageReport)
        {
            if (damageReport.attackerBody)
            {
                foreach (var receiver in damageReport.attackerBody.GetComponents<IOnDamageDealtServerReceiver>())
                {
                    receiver.OnDamageDealtServer(damageReport);
                }
            }
            if (damageReport.damageInfo.inflictor)
            {
                foreach (var receiver in damageReport.damageInfo.inflictor.GetComponents<IOnDamageInflictedServerReceiver>())
                {
                    receiver.OnDamageInflictedServer(damageReport);
                }
            }
            onServerDamageDealt?.Invoke(damageReport);
        }

        public void ProcessHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
        }

        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<GlobalEventManager, DamageInfo, GameObject>((self, d, v) => { }), this, damageInfo, victim);

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<GlobalEventManager, DamageInfo, GameObject>((self, d, h) => { }), this, damageInfo, hitObject);

        public void OnHitAllProcess(DamageInfo damageInfo, GameObject hitObject)
        {
        }

        public void OnCrit(CharacterBody body, DamageInfo damageInfo, CharacterMaster master, float procCoefficient, ProcChainMask procChainMask)
        {
        }

        public void OnCharacterDeath(DamageReport damageReport) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<GlobalEventManager, DamageReport>((self, r) => { }), this, damageReport);

        public static void ProcIgniteOnKill(DamageReport damageReport, int igniteOnKillCount, CharacterBody victimBody, TeamIndex attackerTeamIndex)
        {
        }

        public static void TriggerCharacterDeathProc(DamageReport damageReport)
        {
        }

        public static void ServerCharacterExecuted(DamageReport damageReport, float executionHealthLost)
        {
        }
    }

    public class Inventory : NetworkBehaviour
    {
        /// <summary>
        /// The item stacks, as a spawned inventory's initial state.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            // Only item stacks are written, as the whole array on every call. Equipment is not
            // sent, whereas the game's inventory also serializes equipment and writes only the
            // parts marked dirty.
            writer.WritePackedUInt32((uint)itemStacks.Length);
            foreach (int count in itemStacks)
            {
                writer.WritePackedUInt32((uint)count);
            }
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            itemStacks = new int[reader.ReadPackedUInt32()];
            for (int i = 0; i < itemStacks.Length; i++)
            {
                itemStacks[i] = (int)reader.ReadPackedUInt32();
            }
        }

        private int[] itemStacks = Array.Empty<int>();
        private EquipmentState[][] equipment = Array.Empty<EquipmentState[]>();

        public event Action onInventoryChanged;

        public uint equipmentSlotCount => (uint)equipment.Length;

        public uint equipmentSetCount => equipment.Length > 0 ? (uint)equipment[0].Length : 0;

        public EquipmentIndex currentEquipmentIndex => equipmentSlotCount > 0 ? equipment[0][0].equipmentIndex : EquipmentIndex.None;

        public int GetItemCountEffective(ItemIndex itemIndex) => (uint)itemIndex < (uint)itemStacks.Length ? itemStacks[(int)itemIndex] : 0;

        public int GetItemCountEffective(ItemDef itemDef) => itemDef ? GetItemCountEffective(itemDef.itemIndex) : 0;

        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemStacks.Length < ItemCatalog.itemCount)
            {
                Array.Resize(ref itemStacks, ItemCatalog.itemCount);
            }
            itemStacks[(int)itemIndex] += count;
            onInventoryChanged?.Invoke();
        }

        public void GiveItem(ItemDef itemDef, int count = 1) => GiveItem(itemDef.itemIndex, count);

        /// <summary>
        /// A negative count goes to GiveItem, so stacks can drop below 0 here: removing 2 from a
        /// stack of 1 leaves -1, where the game stops at 0.
        /// </summary>
        public void RemoveItem(ItemDef itemDef, int count = 1) => GiveItem(itemDef.itemIndex, -count);

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            if (equipment.Length == 0)
            {
                equipment = new[] { new EquipmentState[1] };
            }
            equipment[0][0] = new EquipmentState { equipmentIndex = newEquipmentIndex };
            onInventoryChanged?.Invoke();
        }

        public EquipmentState GetEquipment(ref EquipmentLocation location) => equipment[location.slot][location.set];

        public bool HasEquipment(EquipmentIndex equipmentIndex)
        {
            foreach (var slot in equipment)
            {
                foreach (var state in slot)
                {
                    if (state.equipmentIndex == equipmentIndex)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void AddInfusionBonus(uint value) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<Inventory, uint>((self, v) => { }), this, value);
    }

    public struct EquipmentLocation
    {
        public uint slot;
        public uint set;
    }

    public struct EquipmentState
    {
        public EquipmentIndex equipmentIndex;
    }

    public class EquipmentSlot : MonoBehaviour
    {
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        /// <summary>
        /// FireMissile, FireFruit, FireLightning and FirePassiveHealing fire nothing and return
        /// false, as for a failed activation; the game's versions act and return true when they
        /// succeed.
        /// </summary>
        public bool FireMissile() => false;

        public bool FireFruit() => false;

        public bool FireLightning() => false;

        public bool FirePassiveHealing() => false;

        /// <summary>
        /// With no hook attached, FireRecycle and FireParry report success while doing nothing.
        /// </summary>
        public bool FireRecycle() => (bool)Hook.Run(MethodBase.GetCurrentMethod(), new Func<EquipmentSlot, bool>(self => true), this);

        public bool FireParry() => (bool)Hook.Run(MethodBase.GetCurrentMethod(), new Func<EquipmentSlot, bool>(self => true), this);
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillDef skillDef;
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }

        public static event Action<Run> onRunStartGlobal;

        public float fixedTime;
        public float time;
        public bool isRunning;

        public void Start() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<Run>(self => self.StartBody()), this);

        private void StartBody()
        {
            instance = this;
            isRunning = true;
            onRunStartGlobal?.Invoke(this);
        }

        private void FixedUpdate()
        {
            if (isRunning)
            {
                fixedTime += Time.fixedDeltaTime;
                time = fixedTime;
            }
        }
    }

    public class RunReport
    {
        public class PlayerInfo
        {
            public CharacterMaster master;
            public BodyIndex bodyIndex = BodyIndex.None;
            public BodyIndex originalBodyIndex = BodyIndex.None;
        }
    }

    public class GameOverController : NetworkBehaviour
    {
        public bool shouldDisplayGameEndReportPanels;

        public void UpdateReportScreens() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<GameOverController>(self => { }), this);
    }

    public static class PlatformSystems
    {
        public static Networking.NetworkManagerSystem networkManager;
    }

    public static class FriendlyFireManager
    {
        public enum FriendlyFireMode
        {
            Off,
            FriendlyFire
        }

        public static FriendlyFireMode friendlyFireMode = FriendlyFireMode.Off;
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex ui = new() { intVal = 5 };
        public static readonly LayerIndex projectile = new() { intVal = 13 };

        public int intVal;

        public LayerMask mask => 1 << intVal;
    }

    public static class HGPhysics
    {
        /// <summary>
        /// Finds nothing: colliders is always empty and the count is 0, whereas the game runs a
        /// physics overlap query.
        /// </summary>
        public static int OverlapSphere(out Collider[] colliders, Vector3 position, float radius, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            colliders = Array.Empty<Collider>();
            return 0;
        }
    }

    public class LocalUser
    {
        public CharacterMaster cachedMaster;

        public GameObject cachedMasterObject => cachedMaster ? cachedMaster.gameObject : null;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsers = new();

        public static LocalUser GetFirstLocalUser() => localUsers.Count > 0 ? localUsers[0] : null;
    }

    public static class InstanceTracker
    {
        private static class Store<T>
        {
            public static readonly List<T> instances = new();
        }

        public static void Add<T>(T instance) => Store<T>.instances.Add(instance);

        public static void Remove<T>(T instance) => Store<T>.instances.Remove(instance);

        public static List<T> GetInstancesList<T>() => Store<T>.instances;
    }

    public static class Util
    {
        /// <summary>
        /// CheckRoll always fails here, OnHitProcDamage always gives 0 and TryToCreateGhost never
        /// makes a ghost; the game rolls the chance, scales the proc damage and spawns a ghost.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => false;

        public static float OnHitProcDamage(float damageThatProccedIt, float damageStat, float damageCoefficient) => 0f;

        public static CharacterBody TryToCreateGhost(CharacterBody targetBody, CharacterBody ownerBody, int duration) => null;
    }

    public static class KnockbackFinUtil
    {
        public static float CalculatePostDamageModifer(CharacterBody attackerBody, CharacterBody victimBody) => 1f;
    }

    public static class LegacyResourcesAPI
    {
        /// <summary>
        /// Loads nothing: every path gives null, whereas the game loads the asset from its
        /// resources.
        /// </summary>
        public static GameObject Load(string path) => null;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public EntityStates.EntityState state;
        public EntityStates.EntityState nextState;

        public static bool TryFindByCustomName(GameObject gameObject, string customName, out EntityStateMachine result)
        {
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
            {
                if (machine.customName == customName)
                {
                    result = machine;
                    return true;
                }
            }
            result = null;
            return false;
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;

        public void OnTakeDamageServer(DamageReport damageReport)
        {
        }

        public void SetFrozen(float duration)
        {
        }
    }

    public class Stage : NetworkBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;

        public void Start() => onStageStartGlobal?.Invoke(this);
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public class PickupDropletController : MonoBehaviour
    {
        /// <summary>
        /// Spawns no droplet here; the game creates a pickup droplet at position, moving with
        /// velocity.
        /// </summary>
        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity)
        {
        }
    }

    public class NetworkedBodyAttachment : NetworkBehaviour
    {
        public CharacterBody attachedBody;
    }
}
