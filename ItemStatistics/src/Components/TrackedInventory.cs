/*
 * Keeps one tracker per item, equipment, skill slot, misc source and minion body of a character
 * master, and creates them on the server as the inventory changes, the body starts or minions are
 * assigned. Recording calls look up a tracker by Index and write to it only when its flags allow
 * that kind of value; otherwise they log the call. Every half second the server packs the global
 * totals, this master's totals and each dirty tracker into a shared buffer and sends it by target
 * RPC to modded clients, which unpack it into their own trackers. Tooltips and log summaries are
 * then built from the trackers and from the player's share of the team's damage.
 */
using HG;
using RoR2;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Networking;
using static ItemStatistics.Storage.Tracker;
using static ItemStatistics.Storage.TrackerStatics;
using static ItemStatistics.Storage.TrackerUtils;
using ItemStatistics.Networking;

namespace ItemStatistics.Components
{
    public partial class TrackedInventory : NetworkBehaviour
    {
        /// <summary>
        /// Trackers are reached through refs into the dictionary, so updates made through
        /// TryGetTracker change the stored entry in place; a missing key gives a null ref, which
        /// every caller checks before use.
        /// </summary>
        private readonly Dictionary<Index, Storage.Tracker> index_to_tracker = new(128);

        /// <summary>
        /// Body indexes of minions that have dealt damage, kept on server and client; the server
        /// adds each new body once and tells clients through TargetAddMinion, and the portion
        /// tooltip sorts this list by damage.
        /// </summary>
        internal readonly List<BodyIndex> minions = new(); 
        /// <summary>
        /// Per-master totals; their damage history is compared against the global totals to get
        /// this player's portion.
        /// </summary>
        internal Storage.Totals totals = new Storage.Totals();

        public CharacterMaster master;
        public Inventory inventory;

        /// <summary>
        /// One buffer shared by every instance; Update clears it before filling and after sending,
        /// so each batch must be filled and sent within one call.
        /// </summary>
        static readonly SerializationBuffer ser_buffer = SerializationBuffer.static_buffer;

        /// <summary>
        /// Tags that mark whether the global block and the per-master totals block are present in a
        /// sent buffer; TargetUpdateAll checks for each and steps back over the index when the tag
        /// is absent.
        /// </summary>
        static readonly Index identifier_globals = new(IndexType.Tracker, 1);
        static readonly Index identifier_totals = new(IndexType.Tracker, 2);

        /// <summary>
        /// Set only on the server when the master's body starts; FixedUpdate samples nothing until
        /// it is set, and stops again once Unity treats the body as destroyed.
        /// </summary>
        CharacterBody body_server;

        /// <summary>
        /// Counts down to the next network send.
        /// </summary>
        float timer;
        /// <summary>
        /// Accumulates physics time toward the next 0.1 s sampling tick.
        /// </summary>
        float fixed_timer;
        /// <summary>
        /// Set to 7 whenever this master deals damage and counted down in FixedUpdate, so a
        /// positive value means in combat.
        /// </summary>
        float damaged_timer;

        /// <summary>
        /// Time of the previous send, handed to every Serialize call of the next batch.
        /// </summary>
        float last_networked_timer;

        /// <summary>
        /// The global hooks are registered once for the type; the static handlers find the right
        /// instance from the attacker or owner master.
        /// </summary>
        static TrackedInventory()
        {
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            MinionOwnership.onMinionOwnerChangedGlobal += OnMinionOwnerChangedGlobal;

            kCmdCmdResetIndex = 2044476181;
            RegisterCommandDelegate(typeof(TrackedInventory), kCmdCmdResetIndex, InvokeCmdCmdResetIndex);
            kCmdCmdDestroyIndex = -742629686;
            RegisterCommandDelegate(typeof(TrackedInventory), kCmdCmdDestroyIndex, InvokeCmdCmdDestroyIndex);
            kCmdCmdResetAllTrackers = -1515990785;
            RegisterCommandDelegate(typeof(TrackedInventory), kCmdCmdResetAllTrackers, InvokeCmdCmdResetAllTrackers);
            kCmdCmdTrimMinions = -283716567;
            RegisterCommandDelegate(typeof(TrackedInventory), kCmdCmdTrimMinions, InvokeCmdCmdTrimMinions);

            kTargetRpcTargetResetIndex = 1838566562;
            RegisterRpcDelegate(typeof(TrackedInventory), kTargetRpcTargetResetIndex, InvokeRpcTargetResetIndex);
            kTargetRpcTargetDestroyIndex = -1053277929;
            RegisterRpcDelegate(typeof(TrackedInventory), kTargetRpcTargetDestroyIndex, InvokeRpcTargetDestroyIndex);
            kTargetRpcTargetAddMinion = 1179775160;
            RegisterRpcDelegate(typeof(TrackedInventory), kTargetRpcTargetAddMinion, InvokeRpcTargetAddMinion);
            kTargetRpcTargetResetMinionList = 703934564;
            RegisterRpcDelegate(typeof(TrackedInventory), kTargetRpcTargetResetMinionList, InvokeRpcTargetResetMinionList);
            kTargetRpcTargetUpdateAll = -2079331164;
            RegisterRpcDelegate(typeof(TrackedInventory), kTargetRpcTargetUpdateAll, InvokeRpcTargetUpdateAll);
            NetworkCRC.RegisterBehaviour("TrackedInventory", 0);
        }

        /// <summary>
        /// Links the master to this component; only the server subscribes to inventory and body
        /// events, so clients get trackers solely through TargetUpdateAll.
        /// </summary>
        void Awake()
        {
            master = GetComponent<CharacterMaster>();
            master.trackedInventory = this;

            inventory = GetComponent<Inventory>();

            if (NetworkServer.active)
            {
                inventory.onInventoryChanged += OnInventoryChangedServer;

                master.onBodyStart += OnBodyStartServer;
            }
        }

        // server only
        void Update()
        {
            // Sends happen only while at least one client runs the mod.
            if (NetworkServer.active && TrackModdedUsers.hasTargets)
            {
                timer -= Time.deltaTime;

                if (timer <= 0f)
                {
                    // Adding rather than resetting keeps the half-second rhythm after a late
                    // frame, e.g. a timer of -0.02 becomes 0.48.
                    timer += 0.5f;

                    ser_buffer.Clear();

                    // Read once so every block in this batch is serialized against the same
                    // previous-send time.
                    float last_time = last_networked_timer;
                    // only send over network if it can be sent
                    if (Storage.Totals.global_totals.Serialize(ser_buffer, last_time))
                    {
                        ser_buffer.Add(identifier_globals);
                    }

                    if (totals.Serialize(ser_buffer, last_time))
                    {
                        ser_buffer.Add(identifier_totals);
                    }

                    var iter = index_to_tracker.GetRefEntries();
                    while (iter.MoveNext())
                    {
                        ref var tracker = ref iter.current_value;

                        // Only trackers changed since the last send are written, each with its
                        // Index key, and the flag is cleared so later batches skip them until they
                        // change again.
                        if (tracker.dirty)
                        {
                            ser_buffer.Add(iter.current_key);
                            tracker.Serialize(ser_buffer, last_time);
                            tracker.dirty = false;
                        }
                    }

                    // The RPC goes out even when no block was added to the buffer.
                    CallTargetUpdateAll(TrackModdedUsers.validTargets, ser_buffer);

                    ser_buffer.Clear();
                    last_networked_timer = Storage.TimeState.current_time;
                }
            }
        }

        void FixedUpdate()
        {
            if (body_server)
            {
                fixed_timer += Time.fixedDeltaTime;
                // Subtracting rather than zeroing carries leftover time over, e.g. 0.12 s
                // accumulated leaves 0.02 s toward the next tick.
                if (fixed_timer >= 0.1f)
                {
                    fixed_timer -= 0.1f;

                    // Combat-buff items and the sprint bonus are sampled only within seven seconds
                    // of dealing damage, so their attempt counts reflect time spent in combat.
                    if (damaged_timer > 0)
                    {
                        foreach (var (index, buff) in ItemStatisticsPlugin.combatBuffsTrackers)
                        {
                            TrackStack(body_server, index, buff);
                        }

                        // Sprinting passes a negative index other than None, which TrackStack
                        // counts as one success; not sprinting passes None, which counts as an
                        // attempt with no success.
                        TrackStack(body_server, RoR2Content.Items.SprintBonus, body_server.isSprinting ? (BuffIndex)(-2) : BuffIndex.None);
                    }

                    // Sampled on every tick, in or out of combat.
                    TrackStack(body_server, RoR2Content.Items.SprintOutOfCombat, RoR2Content.Buffs.WhipBoost.buffIndex);
                }

                if (damaged_timer > 0)
                {
                    damaged_timer -= Time.fixedDeltaTime;
                }
            }
        }

        void Start()
        {
            // Staggers the first send by 0.05 s per position in the instance list so instances do
            // not all serialize on the same frame, e.g. the instance at position 2 waits 0.1 s;
            // OnEnable has already added this instance, so IndexOf finds it.
            timer = 0.05f * InstanceTracker.GetInstancesList<TrackedInventory>().IndexOf(this);
        }

        void OnEnable()
        {
            InstanceTracker.Add(this);
        }

        /// <summary>
        /// On disable, writes this player's tracker summary to the log when there is anything to
        /// print.
        /// </summary>
        void OnDisable()
        {
            InstanceTracker.Remove(this);

            string message = TrackersToString();

            if (!string.IsNullOrEmpty(message))
            {
                Lanrania.log.message(message);
            }
        }

        /// <summary>
        /// Only the attacker's master is marked, which keeps its combat-only samples running for
        /// the next seven seconds.
        /// </summary>
        static void OnServerDamageDealt(DamageReport damageReport)
        {
            if (Utils.TryGetTrackedInventory(damageReport.attackerMaster, true, out TrackedInventory tracked))
            {
                tracked.damaged_timer = 7f;
            }
        }

        /// <summary>
        /// Returns an empty string when no trackers exist; trackers without a tooltip are skipped
        /// but still counted in the header.
        /// </summary>
        string TrackersToString()
        {
            if (index_to_tracker.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder stringBuilder = new(1024);
            string name = GetPlayerName();

            stringBuilder.AppendLine($"------------- Printing {name}'s {index_to_tracker.Count} trackers --------------------------");
            foreach (Index index in index_to_tracker.Keys)
            {
                string tooltip = GetTrackerTooltip(index);
                if (string.IsNullOrEmpty(tooltip))
                {
                    continue;
                }

                // The lazy match strips each rich-text tag on its own, e.g. "<b>5</b> hits"
                // becomes "5 hits".
                tooltip = Regex.Replace(tooltip, "<.+?>", string.Empty);
                switch (index.type)
                {
                    case IndexType.Item or IndexType.Equip:
                        // Items and equipment also show the current count from the inventory.
                        stringBuilder.AppendFormat("- {0}: {1}\n{2}\n\n", index, Utils.GetIndexItemCount(inventory, index), tooltip);
                        break;

                    case IndexType.Body:
                        // Body tooltips are format strings that take the minion's name as the
                        // first argument.
                        stringBuilder.AppendFormat("- {0}: \n{1}\n\n", index, string.Format(tooltip, Utils.Name((BodyIndex)index.index)));
                        break;

                    default:
                        stringBuilder.AppendFormat("- {0}: \n{1}\n\n", index, tooltip);
                        break;
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Creates the minion's body tracker as soon as ownership changes so its damage can be
        /// recorded; all three lookups must succeed, otherwise nothing happens.
        /// </summary>
        static void OnMinionOwnerChangedGlobal(MinionOwnership minion)
        {
            if (Utils.TryGetTrackedInventory(minion.ownerMaster, false, out TrackedInventory found) &&
                minion.TryGetComponent(out CharacterMaster master) &&
                master.bodyPrefab?.GetComponent<CharacterBody>()?.bodyIndex is BodyIndex bodyIndex)
            {
                found.EnsureTracker(bodyIndex);
            }
        }

        /// <summary>
        /// Returns a null ref when no tracker exists; dereferencing it without Utils.IsNotNullRef
        /// would fail.
        /// </summary>
        public ref Storage.Tracker TryGetTracker(Index index) => ref index_to_tracker.GetValueRefOrNullRef(index);

        /// <summary>
        /// Like TryGetTracker, but creates the tracker when it is missing; the ref is null only
        /// when CreateTracker refuses the index.
        /// </summary>
        public ref Storage.Tracker ForceGetTracker(Index index)
        {
            ref var tracker = ref TryGetTracker(index);
            return ref Utils.IsNotNullRef(ref tracker) ? ref tracker : ref CreateTracker(index);
        }

        /// <summary>
        /// Flags come from the registered def; a body without a def gets a damage-only tracker; any
        /// other index is logged and nothing is added.
        /// </summary>
        ref Storage.Tracker CreateTracker(Index index)
        {
            TrackerFlags flags;
            if (ItemStatisticsPlugin.indexToDef.TryGetValue(index, out var def))
            {
                flags = def.flags;
            }
            else if (index.type == IndexType.Body)
            {
                flags = TrackerFlags.Damage;
            }
            else
            {
                Lanrania.log.error($"Index '{index}' does not have an assigned TrackedDef");
                return ref UnsafeUtils.NullRef<Storage.Tracker>();
            }

            index_to_tracker.Add(index, new(flags));

            // Returns a ref to the stored entry, not to the value passed to Add, so callers write
            // into the dictionary.
            return ref index_to_tracker.GetValueRefOrNullRef(index);
        }

        /// <summary>
        /// Safe on duplicates: an existing tracker keeps its recorded data.
        /// </summary>
        void EnsureTracker(Index index)
        {
            if (!index_to_tracker.ContainsKey(index))
            {
                CreateTracker(index);
            }
        }

        public void ResetIndex(Index index)
        {
            if (NetworkServer.active)
            {
                ref Storage.Tracker tracker = ref TryGetTracker(index);
                if (tracker.IsNotNullRef())
                {
                    ServerResetIndex(index, ref tracker);
                }
            }
            else if (hasAuthority)
            {
                CallCmdResetIndex(index);
            }
        }

        public void DestroyIndex(Index index)
        {
            if (NetworkServer.active)
            {
                if (index_to_tracker.Remove(index))
                {
                    CallTargetDestroyIndex(TrackModdedUsers.validTargets, index);
                }
            }
            else if (hasAuthority)
            {
                CallCmdDestroyIndex(index);
            }
        }

        /// <summary>
        /// Only adds trackers: items dropped or equipment swapped out keep their trackers and data.
        /// Every catalog item is scanned, and only items with an effective count and a registered
        /// def get one.
        /// When Reset on Stack Changed is not Never, items and equipment no longer held lose their
        /// trackers instead (the gold titan item excepted).
        /// </summary>
        void OnInventoryChangedServer()
        {
            bool track_always = Config.resetOnStackChanged.Value == Config.ResetMode.Never;
            var inventory = this.inventory;

            for (var item = (ItemIndex)0; item < (ItemIndex)ItemCatalog.itemCount; item++)
            {
                Index index = item;
                if (track_always)
                {
                    if (inventory.GetItemCountEffective(item) > 0 && ItemStatisticsPlugin.indexToDef.ContainsKey(index))
                    {
                        EnsureTracker(index);
                    }
                }
                else
                {
                    if (ItemStatisticsPlugin.indexToDef.ContainsKey(index))
                    {
                        if (inventory.GetItemCountEffective(item) > 0)
                        {
                            EnsureTracker(index);
                        }
                        else if (item != RoR2Content.Items.TitanGoldDuringTP.itemIndex)
                        {
                            DestroyIndex(index);
                        }
                    }
                }
            }

            if (track_always)
            {
                // Walks every slot of every equipment set, not just the active set.
                for (uint i = 0; i < inventory.equipmentSlotCount; i++)
                {
                    for (uint j = 0; j < inventory.equipmentSetCount; j++)
                    {
                        var location = new EquipmentLocation { slot = i, set = j };
                        if (inventory.GetEquipment(ref location).equipmentIndex is { } equipment and not EquipmentIndex.None)
                        {
                            Index index = equipment;
                            if (ItemStatisticsPlugin.indexToDef.ContainsKey(index))
                            {
                                EnsureTracker(index);
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (EquipmentIndex equipment_index in EquipmentCatalog.allEquipment)
                {
                    Index index = equipment_index;
                    if (ItemStatisticsPlugin.indexToDef.ContainsKey(index))
                    {
                        if (inventory.HasEquipment(equipment_index))
                        {
                            EnsureTracker(index);
                        }
                        else
                        {
                            DestroyIndex(index);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the body for FixedUpdate and makes sure the fixed skill and misc trackers exist;
        /// on respawn the existing trackers and their data are kept.
        /// </summary>
        void OnBodyStartServer(CharacterBody body)
        {
            body_server = body;

            EnsureTracker(SkillSlot.Primary);
            EnsureTracker(SkillSlot.Secondary);
            EnsureTracker(SkillSlot.Utility);
            EnsureTracker(SkillSlot.Special);
            EnsureTracker(MiscIndex.Regen);
            EnsureTracker(MiscIndex.Barrier);
            EnsureTracker(MiscIndex.MinionDamage);
            EnsureTracker(MiscIndex.Shield);
        }

        /// <summary>
        /// Writes entries straight into the list's backing array and then sets the size, so
        /// capacity is grown first, rounded up to a power of two, e.g. 20 trackers give 32.
        /// Portions are relative to this master's damage total.
        /// </summary>
        internal void fill_damage_entry_buffer(List<Storage.TrackerEntry> buffer)
        {
            var total = total_in_range(totals.time_history, totals.damageDealt);

            buffer.Clear();
            if (buffer.Capacity < index_to_tracker.Count)
                buffer.Capacity = math.ceilpow2(index_to_tracker.Count);

            var array = buffer.get_array();

            int i = 0;

            var iter = index_to_tracker.GetRefEntries();
            while (iter.MoveNext())
            {
                ref Storage.Tracker tracker = ref iter.current_value;

                // Trackers without damage are skipped, so the final size can be smaller than the
                // tracker count.
                if (!tracker.HasDamage())
                    continue;

                tracker.MakeTrackerEntry(iter.current_key, total, out array[i++]);
            }

            buffer.set_size(i);

            buffer.Sort();
        }

        /// <summary>
        /// One entry per instance, indexed as a Permanent by its position j, whose portion is that
        /// instance's damage total divided by the global damage total.
        /// </summary>
        internal static void fill_global_damage_entry_buffer(List<Storage.TrackerEntry> buffer, List<TrackedInventory> tinvs)
        {
            var total = total_in_range(Storage.Totals.global_totals.time_history, Storage.Totals.global_totals.damageDealt);

            buffer.Clear();
            if (buffer.Capacity < tinvs.Count)
                buffer.Capacity = math.ceilpow2(tinvs.Count);

            var array = buffer.get_array();

            int i = 0;

            for (int j = 0; j < tinvs.Count; j++)
            {
                TrackedInventory tracked = tinvs[j];

                ref readonly var p = ref tracked.totals;

                ref var e_target = ref array[i++];
                (e_target._data.time_history, e_target._data.value_history) = (p.time_history, p.damageDealt);
                e_target.index = new(IndexType.Permanent, (short)j);

                e_target._portion = total_in_range(p.time_history, p.damageDealt) / total;
            }

            buffer.set_size(i);

            buffer.Sort();
        }

        // ---------- API ----------
        public void AddDamage(Index index, float damage)
        {
            ref var tracker = ref TryGetTracker(index);

            if (Utils.IsNotNullRef(ref tracker))
            {
                if ((tracker.flags & TrackerFlags.Damage) == TrackerFlags.Damage)
                    tracker.AddDamage(damage);
                else
                    LogInvalid(index, tracker, TrackerFlags.Damage);
            }
        }

        public void AddHealing(Index index, float heal)
        {
            ref var tracker = ref TryGetTracker(index);

            if (Utils.IsNotNullRef(ref tracker))
            {
                if ((tracker.flags & TrackerFlags.Heal) == TrackerFlags.Heal)
                    tracker.AddHealing(heal);
                else
                    LogInvalid(index, tracker, TrackerFlags.Heal);
            }
        }

        public void AddBlocked(Index index, float block)
        {
            ref var tracker = ref TryGetTracker(index);

            if (Utils.IsNotNullRef(ref tracker))
            {
                if ((tracker.flags & TrackerFlags.Block) == TrackerFlags.Block)
                    tracker.AddBlocked(block);
                else
                    LogInvalid(index, tracker, TrackerFlags.Block);
            }
        }

        public void AddGold(Index index, float gold)
        {
            ref var tracker = ref TryGetTracker(index);

            if (Utils.IsNotNullRef(ref tracker))
            {
                if ((tracker.flags & TrackerFlags.Gold) == TrackerFlags.Gold)
                    tracker.AddGold(gold);
                else
                    LogInvalid(index, tracker, TrackerFlags.Gold);
            }
        }

        public void AddAttempt(Index index)
        {
            ref var tracker = ref TryGetTracker(index);

            if (Utils.IsNotNullRef(ref tracker))
            {
                if ((tracker.flags & TrackerFlags.Attempt) == TrackerFlags.Attempt)
                    tracker.AddAttempt();
                else
                    LogInvalid(index, tracker, TrackerFlags.Attempt);
            }
        }

        /// <summary>
        /// Unlike the other Add methods, either the Attempt or the Success flag is enough here.
        /// </summary>
        public void AddSuccess(Index index)
        {
            ref var tracker = ref TryGetTracker(index);

            if (Utils.IsNotNullRef(ref tracker))
            {
                if ((tracker.flags & (TrackerFlags.Attempt | TrackerFlags.Success)) != 0)
                    tracker.AddSuccess();
                else
                    LogInvalid(index, tracker, TrackerFlags.Attempt | TrackerFlags.Success);
            }
        }

        public void AddSuccess(Index index, uint count)
        {
            ref var tracker = ref TryGetTracker(index);

            if (Utils.IsNotNullRef(ref tracker))
            {
                if ((tracker.flags & (TrackerFlags.Attempt | TrackerFlags.Success)) != 0)
                    tracker.AddSuccess(count);
                else
                    LogInvalid(index, tracker, TrackerFlags.Attempt | TrackerFlags.Success);
            }
        }

        /// <summary>
        /// Same check as AddSuccess but without logging, for callers that may hit trackers that do
        /// not allow it.
        /// </summary>
        public void TryAddSuccess(Index index)
        {
            ref var tracker = ref TryGetTracker(index);

            if (Utils.IsNotNullRef(ref tracker) && (tracker.flags & (TrackerFlags.Attempt | TrackerFlags.Success)) != 0)
                tracker.AddSuccess();
        }

        // handles networked minions
        public void AddMinionDamage(float damage, BodyIndex body = BodyIndex.None)
        {
            // Damage counts toward the player's totals, the grouped minion tracker and the body's
            // own tracker; the first damage from a new body, including the default BodyIndex.None,
            // is announced to clients.
            AddTotalDamage(damage);
            AddDamage(MiscIndex.MinionDamage, damage); //minion grouper
            if (!minions.Contains(body)) // In case we wanna identify it
            {
                minions.Add(body);
                CallTargetAddMinion(TrackModdedUsers.validTargets, body);
            }

            // Ignored when no tracker exists for the body.
            AddDamage(body, damage);
        }

        /// <summary>
        /// Every damage-flagged tracker in the chain gets the full damage, not a share of it.
        /// </summary>
        public void AddDamageToChain(ProcChain procChain, float damage)
        {
            foreach (Index index in procChain)
            {
                ref var tracker = ref TryGetTracker(index);

                // Whitelist stuff, in case we add something in between thats not a valid need we just ignore it silently
                if (Utils.IsNotNullRef(ref tracker) && (tracker.flags & TrackerFlags.Damage) != 0)
                    tracker.AddDamage(damage);
            }
        }

        /// <summary>
        /// Each sample adds one attempt and as many successes as the buff has stacks, e.g. three
        /// stacks give one attempt and three successes; nothing is recorded when the inventory
        /// lacks the index.
        /// </summary>
        public void TrackStack(CharacterBody buffedBody, Index index, BuffIndex buffIndex)
        {
            // Make sure the inventory has it
            if (!Utils.HasIndex(inventory, index))
                return;

            ref var tracker = ref TryGetTracker(index);
            if (Utils.IsNotNullRef(ref tracker))
            {
                if ((tracker.flags & TrackerFlags.Attempt) == TrackerFlags.Attempt)
                {
                    tracker.AddAttempt();
                    int buff_count = ((int)buffIndex > -1) ? buffedBody.GetBuffCount(buffIndex) : (buffIndex == BuffIndex.None) ? 0 : 1;
                    if (buff_count > 0)
                        tracker.AddSuccess((uint)buff_count);
                }
                else
                    LogInvalid(index, tracker, TrackerFlags.Attempt);
            }
        }

        [TargetRpc]
        void TargetUpdateAll(NetworkConnection[] targets, SerializationBuffer buffer)
        {
            if (buffer.get_top_index() == identifier_globals)
                Storage.Totals.global_totals.Deserialize(buffer);
            else
                buffer.decrement_index();

            if (buffer.get_top_index() == identifier_totals)
                totals.Deserialize(buffer);
            else
                buffer.decrement_index();

            int i = 0;
            foreach (Index index in buffer)
            {
                try
                {
                    ForceGetTracker(index).Deserialize(buffer);
                    i++;
                }
                catch (Exception e)
                {
                    Lanrania.log.error($"threw at index: {index}, i: {i}\n{e}");
                    break;
                }
            }
            buffer.Clear();
        }

        [TargetRpc]
        void TargetAddMinion(NetworkConnection[] targets, BodyIndex minion_body)
        {
            // No duplicate check here; the server announces each body only once.
            minions.Add(minion_body);
        }

        internal void AddTotalDamage(float damage)
        {
            totals.add_damage(damage);
        }

        // For UI, only get tooltip of trackers that exist here
        public string GetTrackerTooltip(Index index)
        {
            // Returns null when there is no tracker, or when a non-body index has no registered
            // def; bodies fall back to the minion body def.
            ref var tracker = ref TryGetTracker(index);
            if (Utils.IsNotNullRef(ref tracker))
            {
                if (!ItemStatisticsPlugin.indexToDef.TryGetValue(index, out var def))
                {
                    if (index.type == IndexType.Body)
                        def = TrackedDef.MinionBody;
                    else
                        return null;
                }

                return tracker.GetTooltip(totals, def.GetTooltipsLanguaged());
            }

            return null;
        }

        /// <summary>
        /// The portion line appears only once global damage history exists; misc trackers follow,
        /// then minions sorted by damage in descending order through the negated comparer, then the
        /// skill slots. The pooled builder is returned only after its text has been copied out.
        /// </summary>
        public string GetPlayerPortionTooltip()
        {
            StringBuilder stringBuilder = HG.StringBuilderPool.RentStringBuilder();

            if (Storage.Totals.global_totals.time_history.Count != 0)
            {
                stringBuilder.AppendLine(Language.GetStringFormatted(TrackedDef.global_portion_tooltip, PortionToString(total_in_range(this.totals.time_history, this.totals.damageDealt),
                    total_in_range(Storage.Totals.global_totals.time_history, Storage.Totals.global_totals.damageDealt))));
            }

            GetBodyTooltip(MiscIndex.MinionDamage, stringBuilder);
            GetBodyTooltip(MiscIndex.Regen, stringBuilder);
            GetBodyTooltip(MiscIndex.Barrier, stringBuilder);
            GetBodyTooltip(MiscIndex.Shield, stringBuilder);
            if (minions.Count > 0)
            {
                minions.Sort((BodyIndex a, BodyIndex b) => -Storage.Tracker.CompareDamage(ForceGetTracker(a), ForceGetTracker(b)));
                stringBuilder.AppendLine();

                foreach (BodyIndex index in minions)
                {
                    string tooltip = GetTrackerTooltip(index);
                    if (!string.IsNullOrEmpty(tooltip))
                    {
                        stringBuilder.AppendFormat(tooltip, Utils.Name(index)).AppendLine();
                    }
                }
            }

            void GetBodyTooltip(Index index, StringBuilder stringBuilder)
            {
                string tooltip = GetTrackerTooltip(index);
                if (!string.IsNullOrEmpty(tooltip))
                {
                    stringBuilder.AppendLine(tooltip);
                }
            }

            stringBuilder.AppendLine();
            // Builds the localization key from the upper-cased name of each slot, Primary to Special.
            for (var slot = SkillSlot.Primary; slot <= SkillSlot.Special; slot++)
            {
                string tooltip = GetTrackerTooltip(slot);
                if (!string.IsNullOrEmpty(tooltip))
                {
                    _ = stringBuilder.Append("<color=#eba36c>").Append(Language.GetString("LOADOUT_SKILL_" + slot.ToString().ToUpper())).Append(" </color>").AppendLine(tooltip);
                }
            }

            string result = stringBuilder.ToString();

            HG.StringBuilderPool.ReturnStringBuilder(stringBuilder);

            return result;
        }

        internal string GetPlayerName()
        {
            if (!master.playerCharacterMasterController)
            {
                return "Unknown";
            }

            return master.playerCharacterMasterController.GetDisplayName();
        }

        /// <summary>
        /// The id is a position in the instance list; the unsigned comparison also rejects negative
        /// ids, since -1 becomes a very large value.
        /// </summary>
        internal static string FindPlayerName(int id)
        {
            var list = InstanceTracker.GetInstancesList<TrackedInventory>();

            if ((uint)id >= (uint)list.Count)
                return "INDEX_OUT_OF_RANGE";

            TrackedInventory tracked = list[id];
            if (!tracked.master.playerCharacterMasterController)
            {
                return "Unknown";
            }

            return tracked.master.playerCharacterMasterController.GetDisplayName();
        }

        /// <summary>
        /// CallerMemberName fills in the name of the Add method that made the invalid call.
        /// </summary>
        static void LogInvalid(Index index, in Storage.Tracker tracker, TrackerFlags requiredFlag, [CallerMemberName] string caller = "")
        {
            Lanrania.log.error($"Invalid call '{caller}' on {index}. Requires flag {requiredFlag}, but tracker is {(UnsafeUtils.IsNullRef(in tracker) ? "null" : tracker.flags)}");
        }

        private void ServerResetIndex(Index index, ref Storage.Tracker tracker)
        {
            tracker.Reset();
            if (TrackModdedUsers.hasTargets)
            {
                CallTargetResetIndex(TrackModdedUsers.validTargets, index);
            }
        }

        #region NETWORK GENERATED CODE!

        [TargetRpc]
        private void TargetResetIndex(NetworkConnection[] targets, Index index)
        {
            ForceGetTracker(index).Reset();
        }

        [TargetRpc]
        private void TargetDestroyIndex(NetworkConnection[] targets, Index index)
        {
            index_to_tracker.Remove(index);
        }

        [TargetRpc]
        private void TargetResetMinionList(NetworkConnection[] targets)
        {
            minions.Clear();
        }

        [Command]
        private void CmdResetIndex(Index index)
        {
            ResetIndex(index);
        }

        [Command]
        private void CmdDestroyIndex(Index index)
        {
            DestroyIndex(index);
        }

        [Command]
        internal void CmdResetAllTrackers()
        {
            List<Index> not_met_reqs = new List<Index>();
            DictionaryRefEntries<Index, Storage.Tracker> enumerator = index_to_tracker.GetRefEntries();
            while (enumerator.MoveNext())
            {
                if (inventory.HasIndex(enumerator.current_key))
                {
                    ServerResetIndex(enumerator.current_key, ref enumerator.current_value);
                }
                else
                {
                    not_met_reqs.Add(enumerator.current_key);
                }
            }
            foreach (Index index in not_met_reqs)
            {
                DestroyIndex(index);
            }

            CallCmdTrimMinions();
        }

        [Command]
        internal void CmdTrimMinions()
        {
            BodyIndex[] old_minions = minions.ToArray();
            minions.Clear();
            CallTargetResetMinionList(TrackModdedUsers.validTargets);

            MinionOwnership.MinionGroup owned = MinionOwnership.MinionGroup.FindGroup(netId);
            if (owned != null)
            {
                for (int i = 0; i < owned.memberCount; i++)
                {
                    if (owned.members[i].TryGetComponent(out CharacterMaster component) &&
                        component.bodyPrefab?.GetComponent<CharacterBody>()?.bodyIndex is BodyIndex body_index)
                    {
                        if (!minions.Contains(body_index))
                        {
                            minions.Add(body_index);
                            CallTargetAddMinion(TrackModdedUsers.validTargets, body_index);
                        }
                    }
                }
            }

            foreach (BodyIndex body in old_minions) // can't do modify while iterator
            {
                if (!minions.Contains(body))
                {
                    DestroyIndex(body);
                }
            }
        }

        protected static void InvokeCmdCmdResetIndex(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdResetIndex called on client.");
                return;
            }
            ((TrackedInventory)obj).CmdResetIndex(Index.Deserialize(reader));
        }

        protected static void InvokeCmdCmdDestroyIndex(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDestroyIndex called on client.");
                return;
            }
            ((TrackedInventory)obj).CmdDestroyIndex(Index.Deserialize(reader));
        }

        protected static void InvokeCmdCmdResetAllTrackers(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdResetAllTrackers called on client.");
                return;
            }
            ((TrackedInventory)obj).CmdResetAllTrackers();
        }

        protected static void InvokeCmdCmdTrimMinions(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdTrimMinions called on client.");
                return;
            }
            ((TrackedInventory)obj).CmdTrimMinions();
        }

        public void CallCmdResetIndex(Index index)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdResetIndex called on server.");
                return;
            }
            if (base.isServer)
            {
                CmdResetIndex(index);
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)kCmdCmdResetIndex);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            Index.Serialize(networkWriter, index);
            SendCommandInternal(networkWriter, 0, "CmdResetIndex");
        }

        public void CallCmdDestroyIndex(Index index)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdDestroyIndex called on server.");
                return;
            }
            if (base.isServer)
            {
                CmdDestroyIndex(index);
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)kCmdCmdDestroyIndex);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            Index.Serialize(networkWriter, index);
            SendCommandInternal(networkWriter, 0, "CmdDestroyIndex");
        }

        public void CallCmdResetAllTrackers()
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdResetAllTrackers called on server.");
                return;
            }
            if (base.isServer)
            {
                CmdResetAllTrackers();
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)kCmdCmdResetAllTrackers);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            SendCommandInternal(networkWriter, 0, "CmdResetAllTrackers");
        }

        public void CallCmdTrimMinions()
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdTrimMinions called on server.");
                return;
            }
            if (base.isServer)
            {
                CmdTrimMinions();
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)kCmdCmdTrimMinions);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            SendCommandInternal(networkWriter, 0, "CmdTrimMinions");
        }

        protected static void InvokeRpcTargetResetIndex(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetResetIndex called on server.");
                return;
            }
            ((TrackedInventory)obj).TargetResetIndex(null, Index.Deserialize(reader));
        }

        protected static void InvokeRpcTargetDestroyIndex(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetDestroyIndex called on server.");
                return;
            }
            ((TrackedInventory)obj).TargetDestroyIndex(null, Index.Deserialize(reader));
        }

        protected static void InvokeRpcTargetAddMinion(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetAddMinion called on server.");
                return;
            }
            ((TrackedInventory)obj).TargetAddMinion(null, (BodyIndex)reader.ReadPackedUInt32());
        }

        protected static void InvokeRpcTargetUpdateAll(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetUpdateAll called on server.");
                return;
            }
            ((TrackedInventory)obj).TargetUpdateAll(null, SerializationBuffer.Deserialize(reader));
        }

        protected static void InvokeRpcTargetResetMinionList(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetResetMinionList called on server.");
                return;
            }
            ((TrackedInventory)obj).TargetResetMinionList(null);
        }

        public void CallTargetResetIndex(NetworkConnection[] targets, Index index)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("TargetRPC Function TargetResetIndex called on client.");
                return;
            }
            if (targets.Length == 0)
            {
                return;
            }
            if (targets[0] is ULocalConnectionToServer)
            {
                Debug.LogError("TargetRPC Function TargetResetIndex called on connection to server");
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)2);
            networkWriter.WritePackedUInt32((uint)kTargetRpcTargetResetIndex);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            Index.Serialize(networkWriter, index);
            for (int i = 0; i < targets.Length; i++)
            {
                SendTargetRPCInternal(targets[i], networkWriter, 0, "TargetResetIndex");
            }
        }

        public void CallTargetDestroyIndex(NetworkConnection[] targets, Index index)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("TargetRPC Function TargetDestroyIndex called on client.");
                return;
            }
            if (targets.Length == 0)
            {
                return;
            }
            if (targets[0] is ULocalConnectionToServer)
            {
                Debug.LogError("TargetRPC Function TargetDestroyIndex called on connection to server");
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)2);
            networkWriter.WritePackedUInt32((uint)kTargetRpcTargetDestroyIndex);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            Index.Serialize(networkWriter, index);
            for (int i = 0; i < targets.Length; i++)
            {
                SendTargetRPCInternal(targets[i], networkWriter, 0, "TargetDestroyIndex");
            }
        }

        public void CallTargetAddMinion(NetworkConnection[] targets, BodyIndex minion_body)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("TargetRPC Function TargetAddMinion called on client.");
                return;
            }
            if (targets.Length == 0)
            {
                return;
            }
            if (targets[0] is ULocalConnectionToServer)
            {
                Debug.LogError("TargetRPC Function TargetAddMinion called on connection to server");
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)2);
            networkWriter.WritePackedUInt32((uint)kTargetRpcTargetAddMinion);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.WritePackedUInt32((uint)minion_body);
            for (int i = 0; i < targets.Length; i++)
            {
                SendTargetRPCInternal(targets[i], networkWriter, 0, "TargetAddMinion");
            }
        }

        public void CallTargetUpdateAll(NetworkConnection[] targets, SerializationBuffer buffer)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("TargetRPC Function TargetUpdateAll called on client.");
                return;
            }
            if (targets.Length == 0)
            {
                return;
            }
            if (targets[0] is ULocalConnectionToServer)
            {
                Debug.LogError("TargetRPC Function TargetUpdateAll called on connection to server");
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)2);
            networkWriter.WritePackedUInt32((uint)kTargetRpcTargetUpdateAll);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            SerializationBuffer.Serialize(networkWriter, buffer);
            for (int i = 0; i < targets.Length; i++)
            {
                SendTargetRPCInternal(targets[i], networkWriter, 0, "TargetUpdateAll");
            }
        }

        public void CallTargetResetMinionList(NetworkConnection[] targets)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("TargetRPC Function TargetResetMinionList called on client.");
                return;
            }
            if (targets.Length == 0)
            {
                return;
            }
            if (targets[0] is ULocalConnectionToServer)
            {
                Debug.LogError("TargetRPC Function TargetResetMinionList called on connection to server");
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)2);
            networkWriter.WritePackedUInt32((uint)kTargetRpcTargetResetMinionList);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            for (int i = 0; i < targets.Length; i++)
            {
                SendTargetRPCInternal(targets[i], networkWriter, 0, "TargetResetMinionList");
            }
        }

        public override bool OnSerialize(NetworkWriter writer, bool forceAll)
        {
            return false;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
        }

        private static int kTargetRpcTargetResetIndex;
        private static int kTargetRpcTargetDestroyIndex;
        private static int kTargetRpcTargetAddMinion;
        private static int kTargetRpcTargetResetMinionList;
        private static int kTargetRpcTargetUpdateAll;

        private static int kCmdCmdResetIndex;
        private static int kCmdCmdDestroyIndex;
        private static int kCmdCmdResetAllTrackers;
        private static int kCmdCmdTrimMinions;
        #endregion
    }
}
