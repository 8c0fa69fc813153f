/*
 * Tags damage-over-time stacks with the ProcChain active when they are added, and copies that
 * chain into pending damage entries each tick. It exposes those entries' chain lists during the
 * TakeDamage call and carries chains across VineOrb debuff spreading. The static dotChainParameter
 * holds the chain of the stack being evaluated. It is set just before AddPendingDamageEntry reads
 * it and cleared right after. DoNoxious builds a copy of GetDotStackTotalDurationForIndex with an
 * extra out ProcChain. The TriggerEnemyDebuffs IL hook redirects its call to that copy, so it
 * relies on modifiedGetDotStackTotalDurationForIndex having been set first.
 */
using UnityEngine;
using RoR2;
using RoR2.Orbs;
using MonoMod.Cil;
using Lanrania;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Linq;
using System.Reflection;
using HG;
using System.Collections.Generic;

namespace ItemStatistics.Hooks;

[Hook]
public static class DotTracking {
	private static ProcChain dotChainParameter;

	[Hook]
	static void DoNoxious() {
		try {
			// All binding flags (-1) find the method whatever its visibility.
			using var method = new MonoMod.Utils.DynamicMethodDefinition(typeof(DotController).GetMethod(nameof(DotController.GetDotStackTotalDurationForIndex), (BindingFlags)(-1)));
			// The appended out parameter becomes argument 3, after the three existing ones.
			method.Definition.Parameters.Add(new("procChain", Mono.Cecil.ParameterAttributes.Out, new Mono.Cecil.ByReferenceType(method.Module.ImportReference(typeof(ProcChain)))));
			method.RemoveOriginalMethod();
			using var il = new ILContext(method.Definition);
			var c = new ILCursor(il);

			// Writes empty on entry, so the out parameter is assigned on every path, including
			// when no stack matches.
			c.Emit(OpCodes.Ldarg_3);
			c.Emit<ProcChain>(OpCodes.Ldsfld, nameof(ProcChain.empty));
			c.Emit(OpCodes.Stobj, typeof(ProcChain));

			var dotStack = c.AddNewVariable<DotController.DotStack>();

			// Stashes the stack about to be read, copies its source_chain to the out parameter,
			// and reloads it so the original totalDuration read still runs. Each run of this site
			// overwrites the previous chain.
			c.GotoNext(a => a.MatchLdfld<DotController.DotStack>(nameof(DotController.DotStack.totalDuration)));
			c.Emit(OpCodes.Stloc, dotStack);
			c.Emit(OpCodes.Ldarg_3);
			c.Emit(OpCodes.Ldloc, dotStack);
			c.Emit<DotController.DotStack>(OpCodes.Ldfld, nameof(DotController.DotStack.source_chain));
			c.Emit(OpCodes.Stobj, typeof(ProcChain));
			c.Emit(OpCodes.Ldloc, dotStack);

			modifiedGetDotStackTotalDurationForIndex = method.Generate();
		} catch (Exception e) {
			log.error("Failed Noxious Thorn\n" + e);
		}
	}
	/// <summary>
	/// A nestable scope: the constructor saves the previous current and installs the new list, and
	/// Dispose restores it. Nested scopes therefore unwind correctly only when disposed in reverse
	/// order.
	/// </summary>
	internal readonly struct DotListContext : IDisposable {
		readonly List<ProcChain> prev;
		internal static List<ProcChain> current;
		public DotListContext(List<ProcChain> value) {
			this.prev = current;
			current = value;
		}
		public void Dispose() {
			current = prev;
		}
	}

	[Hook(typeof(DotController), nameof(DotController.OnDotStackAddedServer))]
	static void AddTree_On_DotController_OnDotStackAddedServer(Action<DotController, DotController.DotStack> orig, DotController self, DotController.DotStack dotStack) {
		orig(self, dotStack);
		// An empty context leaves whatever chain the stack already has.
		if (CurrentContext.proc_chain.isNotEmpty) {
			dotStack.source_chain = CurrentContext.proc_chain;
		}
	}
	[Hook(typeof(DotController), nameof(DotController.EvaluateDotStacksForType))]
	static void Passer_IL_DotController_EvaluateDotStacksForType(ILContext il) {
		var c = new ILCursor(il);
		// Dup keeps the DotStack reference for the original timer read while its chain goes into
		// dotChainParameter.
		if (c.TryGotoNext(a => a.MatchLdfld<DotController.DotStack>(nameof(DotController.DotStack.timer)))) {
			// dotStack => dotChainParameter
			c.Emit(OpCodes.Dup);
			c.Emit(OpCodes.Ldfld, typeof(DotController.DotStack).GetField(nameof(DotController.DotStack.source_chain)));
			c.Emit(OpCodes.Stsfld, typeof(DotTracking).GetField(nameof(dotChainParameter), BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static));

			// Clearing after the call keeps later entries from inheriting this stack's chain.
			if (c.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt<DotController>(nameof(DotController.AddPendingDamageEntry)))) {
				// dotChainParameter = ProcChain.empty;
				c.Emit<ProcChain>(OpCodes.Ldsfld, nameof(ProcChain.empty));
				c.Emit(OpCodes.Stsfld, typeof(DotTracking).GetField(nameof(dotChainParameter), BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static));

				if (c.TryGotoNext(a => a.MatchLdfld<DotController.PendingDamage>(nameof(DotController.PendingDamage.damageType)))) {
					var pendingDamage = c.AddNewVariable<DotController.PendingDamage>();

					// the PendingDamage entry => pendingDamage
					c.Emit(OpCodes.Dup);
					c.Emit(OpCodes.Stloc, pendingDamage);

					if (c.TryGotoNext(a => a.MatchCallOrCallvirt<HealthComponent>(nameof(HealthComponent.TakeDamage)))) {
						// The instruction after TakeDamage marks where the scope ends.
						var afterTakeDamage = c.Next.Next;
						// AfterLabel makes jumps to that ldarg.0 land on the emitted construction,
						// so no path reaches TakeDamage without the scope.
						if (c.TryGotoPrev(MoveType.AfterLabel, a => a.MatchLdarg(0))) {
							var newContext = c.AddNewVariable<DotListContext>();

							// pendingDamage.pendingDotChainList => newContext
							c.Emit(OpCodes.Ldloca, newContext);
							c.Emit(OpCodes.Ldloc, pendingDamage);
							c.Emit(OpCodes.Ldfld, typeof(DotController.PendingDamage).GetField(nameof(DotController.PendingDamage.pendingDotChainList)));
							c.Emit(OpCodes.Call, typeof(DotListContext).GetConstructor([typeof(List<ProcChain>)]));

							c.DoUsingContext<DotListContext>(c.Next, afterTakeDamage, newContext);
							return;
						}
					}
				}
			}
		}

		log.LogErrorCaller(c);
	}

	[Hook(typeof(DotController), nameof(DotController.AddPendingDamageEntry), [typeof(List<DotController.PendingDamage>), typeof(DotController.DotDamageStruct)])]
	static void CollectProcChain_IL_DotController_AddPendingDamageEntry(ILContext il) {
		var c = new ILCursor(il);

		// ret.totalDamage += this.currentStage.damagePerSecond * dotInfo.damageMultiplier * interval;
		int localIndex = 1;
		// Captures the local that indexes the pending list, taken from the first ldloc followed by
		// ldc.i4.1.
		c.FindNext(out _,
			a => a.MatchLdloc(out localIndex),
			a => a.MatchLdcI4(1)
		);
		if (c.TryGotoNext(a => a.MatchStfld<DotController.PendingDamage>(nameof(DotController.PendingDamage.totalDamage)))) {
			// Fetches the entry at the captured index and hands it to func, which appends the
			// current chain. These emitted steps are balanced, so the totalDamage store's operands
			// stay on the stack.
			c.Emit(OpCodes.Ldarg, 0);
			c.Emit(OpCodes.Ldloc, localIndex);
			c.Emit<List<DotController.PendingDamage>>(OpCodes.Callvirt, "get_Item");
			c.EmitDelegate<Action<DotController.PendingDamage>>(func); // ret.pendingDotChainList.Add(dotChainParameter)
		} else {
			log.LogErrorCaller(c, "1");
		}

		static void func(DotController.PendingDamage pending) {
			// Empty chains are skipped, so lists only hold real chains.
			if (dotChainParameter.isNotEmpty) {
				pending.pendingDotChainList.Add(dotChainParameter);
			}
		}

		// ret.pendingDotChainList = CollectionPool<ProcChain, List<ProcChain>>.RentCollection();
		if (c.TryGotoNext(MoveType.After,
			a => a.MatchLdsfld<DotController>(nameof(DotController.pendingDamagePool)),
			a => a.MatchCallOrCallvirt(out _)
		)) {
			// Dup leaves one copy of the newly pooled entry for the original code while func2
			// consumes the other.
			c.Emit(OpCodes.Dup);

			c.EmitDelegate<Action<DotController.PendingDamage>>(func2);

			return;
		}

		// ret.pendingDotChainList = CollectionPool<ProcChain, List<ProcChain>>.RentCollection();
		// ret.pendingDotChainList.Add(dotChainParameter)
		static void func2(DotController.PendingDamage pending) {
			// Each new entry gets a pooled list, seeded with the current chain when non-empty.
			// On_PendingDamage_Reset returns it to the pool.
			List<ProcChain> list = CollectionPool<ProcChain, List<ProcChain>>.RentCollection();
			pending.pendingDotChainList = list;
			if (dotChainParameter.isNotEmpty) {
				list.Add(dotChainParameter);
			}
		}

		log.LogErrorCaller(c, "2");
	}

	[Hook(typeof(DotController.DotStack), nameof(DotController.DotStack.Reset))]
	static void On_DotStack_Reset(Action<DotController.DotStack> orig, DotController.DotStack self) {
		orig(self);

		// Reset stacks are reused, so a stale chain must not carry over.
		self.source_chain = default;
	}

	[Hook(typeof(DotController.PendingDamage), nameof(DotController.PendingDamage.Reset))]
	static void On_PendingDamage_Reset(Action<DotController.PendingDamage> orig, DotController.PendingDamage self) {
		orig(self);

		var list = self.pendingDotChainList;
		// Returns the list to the pool and nulls the field, so a second Reset does not return it
		// again.
		if (list is not null) {
			CollectionPool<ProcChain, List<ProcChain>>.ReturnCollection(list);
		}
		self.pendingDotChainList = default;
	}
	static MethodInfo modifiedGetDotStackTotalDurationForIndex;

	[Hook(typeof(CharacterBody), nameof(CharacterBody.TriggerEnemyDebuffs))]
	static void GetChain_IL_CharacterBody_TriggerEnemyDebuffs(ILContext il) {
		var c = new ILCursor(il);

		// DotController.GetDotStackTotalDurationForIndex(self, buffDef.dotIndex, ref num2)
		var dotChain = c.AddNewVariable<ProcChain>();
		// The local starts empty at the isDOT check, so a chain is defined even if the duration
		// call is skipped.
		if (c.TryGotoNext(a => a.MatchLdfld<BuffDef>(nameof(BuffDef.isDOT)))) {
			c.Emit<ProcChain>(OpCodes.Ldsfld, nameof(ProcChain.empty));
			c.Emit(OpCodes.Stloc, dotChain);

			if (c.TryGotoNext(a => a.MatchCallOrCallvirt<DotController>(nameof(DotController.GetDotStackTotalDurationForIndex)))) {
				// Passes the local as the new out argument and retargets the call to the generated
				// static copy.
				c.Emit(OpCodes.Ldloca, dotChain);
				c.Next.OpCode = OpCodes.Call;
				c.Next.Operand = modifiedGetDotStackTotalDurationForIndex;

				int infoIndex = -1;
				// Walks back from the attacker store to the ldloca of the split-info struct to
				// learn its local. It then stores the collected chain into that struct's
				// source_chain.
				if (c.TryGotoNext(a => a.MatchStfld<VineOrb.SplitDebuffInformation>(nameof(VineOrb.SplitDebuffInformation.attacker))) && c.TryGotoPrev(a => a.MatchLdloca(out infoIndex))) {
					c.Emit(OpCodes.Ldloca, infoIndex);
					c.Emit(OpCodes.Ldloc, dotChain);
					c.Emit<VineOrb.SplitDebuffInformation>(OpCodes.Stfld, nameof(VineOrb.SplitDebuffInformation.source_chain));

					return;
				}
			}
		}

		log.LogErrorCaller(c, "Noxious Thorn get chain");
	}

	[Hook(typeof(VineOrb), nameof(VineOrb.OnArrival))]
	static void ApplyChain_IL_VineOrb_OnArrival(ILContext il) {
		var c = new ILCursor(il);

		if (c.TryGotoNext(MoveType.After, a => a.MatchInitobj<InflictDotInfo>())) {
			var context = c.AddNewVariable<ChainContext>();

			c.Emit(OpCodes.Ldloca, context);

			c.EmitIndex(ILExtensions.DLC2Item, "TriggerEnemyDebuffs");
			c.Emit(OpCodes.Ldloc, il.Body.Variables.First(a => a.VariableType.Name == typeof(VineOrb.SplitDebuffInformation).Name));
			c.Emit<VineOrb.SplitDebuffInformation>(OpCodes.Ldfld, nameof(VineOrb.SplitDebuffInformation.source_chain));
			// func prepends the Index from EmitIndex to the orb's chain unless it is already
			// present. A debuff spread again therefore does not repeat the index.
			c.EmitDelegate<Func<Index, ProcChain, ProcChain>>(func);

			c.Emit(OpCodes.Call, ChainContext.constructor1);

			var start = c.Next;
			// The scope runs to the first blt, and the inserted nop gives it a closing instruction
			// after that branch.
			if (c.TryGotoNext(MoveType.After, a => a.MatchBlt(out _))) {
				c.Emit(OpCodes.Nop);
				c.DoUsingContext<ChainContext>(start, c.Prev, context);
				return;
			}

			static ProcChain func(Index index, ProcChain chain) {
				if (!chain.Contains(index)) {
					return new ProcChain(index, chain);
				}
				return chain;
			}
		}

		log.LogErrorCaller(c, "Noxious Thorn initobj");
	}
}
