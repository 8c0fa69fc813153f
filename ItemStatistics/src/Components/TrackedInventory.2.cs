/*
 * Holds one player's statistics trackers on its master, keyed by Index, and mirrors them to modded
 * clients. On the server, inventory changes and body starts create or remove trackers. Damage
 * events and a 0.1 s stack sampler feed them through the Add methods, which write through a
 * reference into the dictionary after checking the tracker's flags. Every half second, Update
 * sends the totals and all dirty trackers to TrackModdedUsers.validTargets. Clients apply these in
 * the target RPC handlers, and the tooltip methods read the trackers together with the totals.
 */
using ItemStatistics.Networking;
using RoR2;
using RoR2.Networking;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Unity;
using UnityEngine;
using UnityEngine.Networking;

namespace ItemStatistics.Components
{
	public partial class TrackedInventory : NetworkBehaviour
	{
		/// <summary>
		/// Trackers are structs reached by ref through GetValueRefOrNullRef. A ref must not be held
		/// across an insertion or removal, because the entries array can be replaced or its slot
		/// reused.
		/// </summary>
		private readonly Dictionary<Index, Tracker> index_to_tracker = new Dictionary<Index, Tracker>();
		/// <summary>
		/// Holds the body indexes that have dealt minion damage, in first-seen order until
		/// GetPlayerPortionTooltip sorts them. On clients, TargetAddMinion fills this list.
		/// </summary>
		internal readonly List<BodyIndex> minions = new List<BodyIndex>();

		/// <summary>
		/// One buffer is shared by every instance. Update fills it, sends it and clears it within
		/// one pass, so it is empty whenever another inventory starts.
		/// </summary>
		private static readonly SerializationBuffer buffer = SerializationBuffer.staticBuffer;
		public CharacterMaster master;
		public Inventory inventory;

		/// <summary>
		/// On the server, AddMinionDamage adds to damageDealt. On clients, TargetUpdateStats
		/// replaces the whole struct.
		/// </summary>
		internal Totals totals;

		/// <summary>
		/// Set in OnBodyStartServer, so it holds a body only on the server. FixedUpdate samples
		/// stacks only while this is a live body.
		/// </summary>
		private CharacterBody body_server;
		/// <summary>
		/// Counts down to the next network send. Start staggers its first value.
		/// </summary>
		private float timer;
		/// <summary>
		/// Accumulates fixed time toward the next 0.1 s stack sample.
		/// </summary>
		private float fixed_timer;
		/// <summary>
		/// Seconds left in the in-combat window. OnServerDamageDealt sets it to 7 and FixedUpdate
		/// counts it down.
		/// </summary>
		private float damaged_timer;
		private bool updated_stats_this_tick;

		/// <summary>
		/// The global events are subscribed once for the type. The handlers are static and find the
		/// instance through the report's master or the minion's owner.
		/// </summary>
		static TrackedInventory()
		{
			GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
			MinionOwnership.onMinionOwnerChangedGlobal += OnMinionOwnerChangedGlobal;


			kTargetRpcTargetBatchUpdate = -2079331164;
			RegisterRpcDelegate(typeof(TrackedInventory), kTargetRpcTargetBatchUpdate, InvokeRpcTargetBatchUpdate);
			kTargetRpcTargetUpdateStats = 1641313623;
			RegisterRpcDelegate(typeof(TrackedInventory), kTargetRpcTargetUpdateStats, InvokeRpcTargetUpdateStats);
			kTargetRpcTargetCopy = -299042156;
			RegisterRpcDelegate(typeof(TrackedInventory), kTargetRpcTargetCopy, InvokeRpcTargetCopy);
		}

		/// <summary>
		/// Expects CharacterMaster and Inventory on the same object. The inventory and body
		/// subscriptions are made only on the server, so trackers are created there and reach
		/// clients through the RPCs.
		/// </summary>
		private void Awake()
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

		private void Update()
		{
			if (NetworkServer.active && TrackModdedUsers.hasTargets)
			{
				// Reset at the start of every server frame; ServerNetworkStats sets it when totals
				// go out.
				updated_stats_this_tick = false;

				timer -= Time.deltaTime;
				if (timer <= 0f)
				{
					// Adding 0.5 instead of resetting keeps the period steady when a frame
					// overshoots. For example, a timer at -0.02 becomes 0.48.
					timer += 0.5f;
					ServerNetworkStats();

					// Each dirty tracker is written as its key followed by its own data, then
					// marked clean so it is not sent again until it changes.
					DictionaryRefEntries<Index, Tracker> enumerator = index_to_tracker.GetRefEntries();
					while (enumerator.MoveNext())
					{
						if (enumerator.current_value.dirty)
						{
							buffer.Add(enumerator.current_key);
							enumerator.current_value.Serialize(buffer);
							enumerator.current_value.dirty = false;
						}
					}

					if (buffer.hasSomething)
					{
						CallTargetBatchUpdate(TrackModdedUsers.validTargets, buffer);
					}

					// The buffer is cleared even when nothing was sent, so the shared buffer is
					// empty for the next instance.
					buffer.Clear();
				}
			}
		}

		private void FixedUpdate()
		{
			if (body_server)
			{
				fixed_timer += Time.fixedDeltaTime;
				// Subtracting 0.1 keeps the leftover time. Each sample adds one attempt to a
				// tracker and adds the buff count as successes.
				if (fixed_timer >= 0.1f)
				{
					fixed_timer -= 0.1f;
					// Combat-only trackers are sampled only while the player is within 7 s of
					// dealing damage.
					if (damaged_timer > 0f)
					{
						// these can give buffs in combat
						foreach ((Index index, BuffIndex buff) in ItemStatisticsPlugin.combatBuffsTrackers)
						{
							TrackStack(body_server, index, buff);
						}

						// sprintBonus technically only works in combat but it'd be a pain to implement hooks to/from the body with different clients only having local hooks
						TrackStack(body_server, RoR2Content.Items.SprintBonus, body_server.isSprinting ? (BuffIndex)(-2) : BuffIndex.None);
					}
					// This tracker is sampled on every tick, in combat or not, using the WhipBoost
					// buff count.
					TrackStack(body_server, RoR2Content.Items.SprintOutOfCombat, RoR2Content.Buffs.WhipBoost.buffIndex);
				}
				// The window counts down every fixed step, not only on sample ticks.
				if (damaged_timer > 0f)
				{
					damaged_timer -= Time.fixedDeltaTime;
				}
			}
		}

		private void Start()
		{
			// The first send for each player is delayed by 0.05 s times that player's position in
			// the list, so the third player waits 0.1 s. A master not in the list gets -0.05 and
			// sends on its first update.
			timer = PlayerCharacterMasterController.instances.IndexOf(master.playerCharacterMasterController) * 0.05f;
		}

		private void OnDisable()
		{
			// The trackers are written to the log when the component is disabled. Nothing is
			// logged when there are no trackers.
			string str = TrackersToString();
			if (!string.IsNullOrEmpty(str))
			{
				Lanrania.log.message(str);
			}
		}

		private static void OnServerDamageDealt(DamageReport damageReport)
		{
			if (damageReport.attackerMaster.TryGetTrackedInventory(true, out TrackedInventory tracked))
			{
				// Any damage by this master restarts the 7 s combat window used by FixedUpdate.
				tracked.damaged_timer = 7f;
			}
		}

		private string TrackersToString()
		{
			if (index_to_tracker.Count == 0)
			{
				return string.Empty;
			}

			StringBuilder builder = new StringBuilder(1024);
			string username = master.playerCharacterMasterController ? master.playerCharacterMasterController.GetDisplayName() : "Unknown";
			builder.AppendLine($"------------- Printing {username}'s {index_to_tracker.Count} trackers --------------------------");
			foreach (Index index in index_to_tracker.Keys)
			{
				string tooltip = GetTrackerTooltip(index);
				if (!string.IsNullOrEmpty(tooltip))
				{
					// Rich-text tags are removed with a non-greedy match, so "<b>5</b>" becomes
					// "5".
					tooltip = Regex.Replace(tooltip, @"<.+?>", string.Empty);
					switch (index.type)
					{
						case IndexType.Item:
						case IndexType.Equipment:
							// Items and equipment also show the stack count the inventory reports.
							builder.AppendFormat("- {0}: {1}\n{2}\n\n", index, inventory.GetIndexItemCount(index), tooltip);
							break;

						case IndexType.Body:
							// Body tooltips contain a format slot, which is filled with the body's
							// name.
							builder.AppendFormat("- {0}: \n{1}\n\n", index, string.Format(tooltip, ((BodyIndex)index.index).Name()));
							break;

						default:
							builder.AppendFormat("- {0}: \n{1}\n\n", index, tooltip);
							break;
					}
				}
			}
			return builder.ToString();
		}

		private static void OnMinionOwnerChangedGlobal(MinionOwnership minion)
		{
			// A tracker is created for the minion's body as soon as its owner is set, so minion
			// damage has a tracker before the first hit. A master without a body prefab or
			// CharacterBody gets no tracker.
			if (minion.ownerMaster.TryGetTrackedInventory(false, out TrackedInventory owner) && minion.TryGetComponent(out CharacterMaster component) && component.bodyPrefab?.GetComponent<CharacterBody>()?.bodyIndex is BodyIndex body_index)
			{
				owner.EnsureTracker(body_index);
			}
		}

		/// <summary>
		/// Returns a reference into the stored tracker, or a null reference when the index is
		/// absent. Callers test IsNotNullRef before using it, and writes land directly in the
		/// dictionary.
		/// </summary>
		public ref Tracker TryGetTracker(Index index)
		{
			// don't copy large structs when you don't have to
			return ref index_to_tracker.GetValueRefOrNullRef(index);
		}

		private void EnsureTracker(Index index)
		{
			if (!index_to_tracker.ContainsKey(index))
			{
				CreateTracker(index);
			}
		}

		private void OnInventoryChangedServer()
		{
			// With ResetMode.Never, trackers are only ever added, so their statistics outlive a
			// lost item. In the other modes, a tracked item whose effective count reaches zero
			// loses its tracker.
			bool track_always = Config.resetOnStackChanged.Value == Config.ResetMode.Never;
			Inventory inventory = this.inventory;
			for (ItemIndex item_index = 0; (int)item_index < ItemCatalog.itemCount; item_index++)
			{
				Index index = item_index;
				if (track_always)
				{
					if ((inventory.GetItemCountEffective(item_index) > 0 && ItemStatisticsPlugin.indexToDef.ContainsKey(index)))
					{
						EnsureTracker(index);
					}
				}
				else
				{
					if (ItemStatisticsPlugin.indexToDef.ContainsKey(index))
					{
						if (inventory.GetItemCountEffective(item_index) > 0)
						{
							EnsureTracker(index);
						}
						else if (item_index != RoR2Content.Items.TitanGoldDuringTP.itemIndex)
						{
							// TitanGoldDuringTP keeps its tracker at zero count, so its statistics
							// survive the item leaving the inventory.
							DestroyIndex(index);
						}
					}
				}
			}

			if (track_always)
			{
				// Every slot in every set is read, and only equipment that is currently held is
				// added. Nothing is removed in this mode.
				for (uint slot = 0; slot < inventory.equipmentSlotCount; slot++)
				{
					for (uint set = 0; set < inventory.equipmentSetCount; set++)
					{
						EquipmentIndex equipment_index = inventory.GetEquipment(new EquipmentLocation
						{
							slot = slot,
							set = set,
						}).equipmentIndex;
						if (equipment_index != EquipmentIndex.None)
						{
							Index index = equipment_index;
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
				// Every tracked equipment in the catalog is checked, so equipment that is no
				// longer held loses its tracker.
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

		private void OnBodyStartServer(CharacterBody body)
		{
			// Each new body replaces the sampled body. The skill-slot and misc trackers are
			// created only if they are absent, so their values carry over between bodies.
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

		public void AddDamage(Index index, float damage)
		{
			// All the Add methods follow one pattern. An absent tracker is ignored silently, and a
			// tracker without the needed flag logs an error that names the caller.
			ref Tracker tracker = ref TryGetTracker(index);
			if (tracker.IsNotNullRef())
			{
				if ((tracker.flags & TrackerFlags.Damage) != 0)
				{
					tracker.AddDamage(damage);
				}
				else LogInvalid(index, in tracker, TrackerFlags.Damage);
			}
		}

		public void AddHealing(Index index, float heal)
		{
			ref Tracker tracker = ref TryGetTracker(index);
			if (tracker.IsNotNullRef())
			{
				if ((tracker.flags & TrackerFlags.Heal) != 0)
				{
					tracker.AddHealing(heal);
				}
				else LogInvalid(index, in tracker, TrackerFlags.Heal);
			}
		}

		public void AddBlocked(Index index, float block)
		{
			ref Tracker tracker = ref TryGetTracker(index);
			if (tracker.IsNotNullRef())
			{
				if ((tracker.flags & TrackerFlags.Block) != 0)
				{
					tracker.AddBlocked(block);
				}
				else LogInvalid(index, in tracker, TrackerFlags.Block);
			}
		}

		public void AddGold(Index index, float gold)
		{
			ref Tracker tracker = ref TryGetTracker(index);
			if (tracker.IsNotNullRef())
			{
				if ((tracker.flags & TrackerFlags.Gold) != 0)
				{
					tracker.AddGold(gold);
				}
				else LogInvalid(index, in tracker, TrackerFlags.Gold);
			}
		}

		public void AddAttempt(Index index)
		{
			ref Tracker tracker = ref TryGetTracker(index);
			if (tracker.IsNotNullRef())
			{
				if ((tracker.flags & TrackerFlags.Attempt) != 0)
				{
					tracker.AddAttempt();
				}
				else LogInvalid(index, in tracker, TrackerFlags.Attempt);
			}
		}

		public void AddSuccess(Index index)
		{
			ref Tracker tracker = ref TryGetTracker(index);
			if (tracker.IsNotNullRef())
			{
				// we don't need to send information for trackers that never send attempts (jump since we reset them periodically)
				if ((tracker.flags & (TrackerFlags.Attempt | TrackerFlags.Success)) != 0)
				{
					tracker.AddSuccess();
				}
				else LogInvalid(index, in tracker, TrackerFlags.Attempt | TrackerFlags.Success);
			}
		}
		public void AddSuccess(Index index, uint count)
		{
			ref Tracker tracker = ref TryGetTracker(index);
			if (tracker.IsNotNullRef())
			{
				// we don't need to send information for trackers that never send attempts (jump since we reset them periodically)
				if ((tracker.flags & (TrackerFlags.Attempt | TrackerFlags.Success)) != 0)
				{
					tracker.AddSuccess(count);
				}
				else LogInvalid(index, in tracker, TrackerFlags.Attempt | TrackerFlags.Success);
			}
		}

		/// <summary>
		/// Behaves like AddSuccess but stays silent when the flags don't match, because
		/// ProcComponent reports hits for any index.
		/// </summary>
		public void TryAddSuccess(Index index)
		{
			ref Tracker tracker = ref TryGetTracker(index);
			if (tracker.IsNotNullRef())
			{
				if ((tracker.flags & (TrackerFlags.Attempt | TrackerFlags.Success)) != 0)
				{
					tracker.AddSuccess();
				}
			}
		}

		public void AddMinionDamage(float damage, BodyIndex body = BodyIndex.None)
		{
			// The damage counts toward the player's total, the MinionDamage tracker and the body's
			// own tracker. BodyIndex.None, the default, is handled like any other body.
			totals.damageDealt += damage;
			AddDamage(MiscIndex.MinionDamage, damage);

			// A body seen for the first time is added here and announced to modded clients exactly
			// once.
			if (!minions.Contains(body))
			{
				minions.Add(body);
				CallTargetAddMinion(TrackModdedUsers.validTargets, body);
			}

			AddDamage(body, damage);
		}

		public void AddDamageToChain(ProcChain procChain, float damage)
		{
			// Every index in the chain is credited with the full damage, not a share of it.
			// Trackers without the Damage flag are skipped without logging.
			foreach (Index index in procChain)
			{
				ref Tracker tracker = ref TryGetTracker(index);
				if (tracker.IsNotNullRef())
				{
					if ((tracker.flags & TrackerFlags.Damage) != 0)
					{
						tracker.AddDamage(damage);
					}
				}
			}
		}

		public void TrackStack(CharacterBody buffedBody, Index index, BuffIndex buffIndex)
		{
			// Items the inventory no longer holds are not sampled, so they gain no attempts.
			if (!inventory.HasIndex(index))
			{
				return;
			}

			ref Tracker tracker = ref TryGetTracker(index);
			if (tracker.IsNotNullRef())
			{
				if ((tracker.flags & TrackerFlags.Attempt) != 0)
				{
					tracker.AddAttempt();

					// For a real buff, 0 and above, the count is its stacks, so 3 stacks add 3
					// successes. A value of -1 adds none. Anything below -1, such as the -2 that
					// FixedUpdate passes while sprinting, counts as one.
					int count =
						(int)buffIndex > -1 ? buffedBody.GetBuffCount(buffIndex) :
						(int)buffIndex == -1 ? 0 :
						1;

					if (count > 0)
					{
						tracker.AddSuccess((uint)count);
					}
				}
				else LogInvalid(index, in tracker, TrackerFlags.Attempt);
			}
		}

		public string GetTrackerTooltip(Index index)
		{
			ref Tracker tracker = ref TryGetTracker(index);
			if (tracker.IsNotNullRef())
			{
				// An index with its own def uses that def. Body indexes without one share the
				// minion body def, and any other index without a def gives null.
				if (ItemStatisticsPlugin.indexToDef.TryGetValue(index, out TrackedDef def))
				{
				}
				else if (index.type == IndexType.Body)
				{
					def = TrackedDef.MinionBody;
				}
				else return null;

				// The totals are passed so the tooltip can show this tracker's share of the
				// player's figures.
				return tracker.GetTooltip(in totals, def.GetTooltipsLanguaged());
			}
			return null;
		}

		public string GetPlayerPortionTooltip()
		{
			StringBuilder builder = HG.StringBuilderPool.RentStringBuilder();

			// The global portion line is skipped while no damage has been recorded anywhere, so it
			// is never built against a zero total.
			if (Totals.allDamageDealt != 0f)
			{
				builder.AppendLine(Language.GetStringFormatted(TrackedDef.global_portion_tooltip, TrackerStatics.PortionToString(totals.damageDealt, Totals.allDamageDealt)));
			}

			GetBodyTooltip(MiscIndex.MinionDamage, builder);
			GetBodyTooltip(MiscIndex.Regen, builder);
			GetBodyTooltip(MiscIndex.Barrier, builder);
			GetBodyTooltip(MiscIndex.Shield, builder);

			if (minions.Count > 0)
			{
				// Minions are sorted highest damage first by negating the comparison. The sort
				// changes the stored list order.
				minions.Sort((a, b) => -Tracker.CompareDamage(ForceGetTracker(a), ForceGetTracker(b), totals));
				builder.AppendLine();
				foreach (BodyIndex body in minions)
				{
					string tooltip = GetTrackerTooltip(body);
					if (!string.IsNullOrEmpty(tooltip))
					{
						builder.AppendFormat(tooltip, body.Name()).AppendLine();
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
			// The text is copied out before the builder is returned to the pool.
			string ret = builder.ToString();
			HG.StringBuilderPool.ReturnStringBuilder(builder);
			return ret;
		}

		private void ServerNetworkStats()
		{
			CallTargetUpdateStats(TrackModdedUsers.validTargets, totals, Totals.allDamageDealt);
			updated_stats_this_tick = true;
		}

		/// <summary>
		/// Sends the tracker's raw bytes, sized by sizeof(Tracker). The client reads them straight
		/// back into a Tracker, so both sides need the same struct layout.
		/// </summary>
		internal unsafe void ServerNetworkCopy(Index index, ref Tracker tracker)
		{
			byte[] bytes = new byte[sizeof(Tracker)];
			MemoryMarshal.Write(bytes, ref tracker);
			CallTargetCopy(TrackModdedUsers.validTargets, index, bytes);
		}

		private static void LogInvalid(Index index, in Tracker tracker, TrackerFlags requiredFlag, [CallerMemberName] string caller = "")
		{
			// The null check comes first because reading flags through a null reference would
			// fault.
			object flags = UnsafeUtils.IsNullRef(in tracker) ? "null" : (object)tracker.flags;
			Lanrania.log.error($"Invalid call '{caller}' on {index}. Requires flag {requiredFlag}, but tracker is " + flags?.ToString());
		}

		#region NETWORK GENERATED CODE!

		[TargetRpc]
		private void TargetBatchUpdate(NetworkConnection[] targets, SerializationBuffer buffer)
		{
			// Index and tracker pairs are read in the order Update wrote them. Missing trackers
			// are created on the client through ForceGetTracker.
			foreach (Index index in buffer)
			{
				ForceGetTracker(index).Deserialize(buffer);
			}
			buffer.Clear();
		}

		[TargetRpc]
		private void TargetUpdateStats(NetworkConnection[] targets, Totals totals, float allDamageDealt)
		{
			// The received totals replace the client's copy rather than adding to it, and the
			// global damage total is overwritten in the same way.
			this.totals = totals;
			Totals.allDamageDealt = allDamageDealt;
		}

		[TargetRpc]
		private void TargetCopy(NetworkConnection[] targets, Index index, byte[] bytes)
		{
			// The whole stored tracker is overwritten in place through the returned reference.
			ForceGetTracker(index) = MemoryMarshal.Read<Tracker>(bytes);
		}

		[TargetRpc]
		private void TargetAddMinion(NetworkConnection[] targets, BodyIndex minion_body)
		{
			// The minion is added without a Contains check. The server sends each body only the
			// first time it sees that body.
			minions.Add(minion_body);
		}


		private void UNetVersion()
		{
		}

		/// <summary>
		/// Each Invoke method runs only where a client is active. It reads the arguments in the
		/// order the matching Call method wrote them, and passes null for the targets.
		/// </summary>
		protected static void InvokeRpcTargetBatchUpdate(NetworkBehaviour obj, NetworkReader reader)
		{
			if (!NetworkClient.active)
			{
				Debug.LogError("TargetRPC TargetBatchUpdate called on server.");
				return;
			}
			((TrackedInventory)obj).TargetBatchUpdate(null, SerializationBuffer.Deserialize(reader));
		}

		protected static void InvokeRpcTargetUpdateStats(NetworkBehaviour obj, NetworkReader reader)
		{
			if (!NetworkClient.active)
			{
				Debug.LogError("TargetRPC TargetUpdateStats called on server.");
				return;
			}
			((TrackedInventory)obj).TargetUpdateStats(null, GeneratedNetworkCode._ReadTotals_None(reader), reader.ReadSingle());
		}

		protected static void InvokeRpcTargetCopy(NetworkBehaviour obj, NetworkReader reader)
		{
			if (!NetworkClient.active)
			{
				Debug.LogError("TargetRPC TargetCopy called on server.");
				return;
			}
			((TrackedInventory)obj).TargetCopy(null, Index.Deserialize(reader), reader.ReadBytesAndSize());

		}

		public void CallTargetBatchUpdate(NetworkConnection[] targets, SerializationBuffer buffer)
		{
			if (!NetworkServer.active)
			{
				Debug.LogError("TargetRPC Function TargetBatchUpdate called on client.");
				return;
			}
			// With no targets, no message is built at all.
			if (targets.Length == 0)
			{
				return;
			}
			if (targets[0] is ULocalConnectionToServer)
			{
				Debug.LogError("TargetRPC Function TargetBatchUpdate called on connection to server");
				return;
			}
			NetworkWriter networkWriter = new NetworkWriter();
			networkWriter.Write((short)0);
			networkWriter.Write((short)2);
			networkWriter.WritePackedUInt32((uint)kTargetRpcTargetBatchUpdate);
			networkWriter.Write(GetComponent<NetworkIdentity>().netId);
			// The buffer is written once, and every target receives the same writer.
			SerializationBuffer.Serialize(networkWriter, buffer);
			for (int i = 0; i < targets.Length; i++)
			{
				SendTargetRPCInternal(targets[i], networkWriter, 0, "TargetBatchUpdate");
			}
		}

		public void CallTargetUpdateStats(NetworkConnection[] targets, Totals totals, float allDamageDealt)
		{
			if (!NetworkServer.active)
			{
				Debug.LogError("TargetRPC Function TargetUpdateStats called on client.");
				return;
			}
			if (targets.Length == 0)
			{
				return;
			}
			if (targets[0] is ULocalConnectionToServer)
			{
				Debug.LogError("TargetRPC Function TargetUpdateStats called on connection to server");
				return;
			}
			NetworkWriter networkWriter = new NetworkWriter();
			networkWriter.Write((short)0);
			networkWriter.Write((short)2);
			networkWriter.WritePackedUInt32((uint)kTargetRpcTargetUpdateStats);
			networkWriter.Write(GetComponent<NetworkIdentity>().netId);
			GeneratedNetworkCode._WriteTotals_None(networkWriter, totals);
			networkWriter.Write(allDamageDealt);
			for (int i = 0; i < targets.Length; i++)
			{
				SendTargetRPCInternal(targets[i], networkWriter, 0, "TargetUpdateStats");
			}
		}

		public void CallTargetCopy(NetworkConnection[] targets, Index index, byte[] bytes)
		{
			if (!NetworkServer.active)
			{
				Debug.LogError("TargetRPC Function TargetCopy called on client.");
				return;
			}
			if (targets.Length == 0)
			{
				return;
			}
			if (targets[0] is ULocalConnectionToServer)
			{
				Debug.LogError("TargetRPC Function TargetCopy called on connection to server");
				return;
			}
			NetworkWriter networkWriter = new NetworkWriter();
			networkWriter.Write((short)0);
			networkWriter.Write((short)2);
			networkWriter.WritePackedUInt32((uint)kTargetRpcTargetCopy);
			networkWriter.Write(GetComponent<NetworkIdentity>().netId);
			Index.Serialize(networkWriter, index);
			networkWriter.WriteBytesFull(bytes);
			for (int i = 0; i < targets.Length; i++)
			{
				SendTargetRPCInternal(targets[i], networkWriter, 0, "TargetCopy");
			}
		}

		/// <summary>
		/// These values are assigned once, in the static constructor, and must match the values
		/// that clients register.
		/// </summary>
		private static int kTargetRpcTargetBatchUpdate;
		private static int kTargetRpcTargetUpdateStats;
		private static int kTargetRpcTargetCopy;

		#endregion
	}
}
