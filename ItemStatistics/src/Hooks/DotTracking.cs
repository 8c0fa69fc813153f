/*
 * Carries proc chains through damage-over-time effects so DOT damage can be traced back to the
 * procs that caused it. When a stack is added, the chain is saved on that DotStack. While
 * EvaluateDotStacksForType processes the stack, the chain is copied into a static field, and
 * AddPendingDamageEntry collects it into a pooled list on the PendingDamage entry. That list
 * becomes DotListContext.current for the stretch of code ending at the TakeDamage call, and it
 * goes back to the pool when PendingDamage resets. A second path reads a stack's chain through a
 * generated variant of GetDotStackTotalDurationForIndex into VineOrb split-debuff information, and
 * the orb's arrival then runs inside a ChainContext.
 */
using Lanrania;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ItemStatistics.Hooks
{
    [Hook]
    public static class DotTracking
    {
        /// <summary>
        /// Holds the chain of the DotStack being evaluated, from its timer read until
        /// AddPendingDamageEntry returns, after which it is set back to empty so later entries do
        /// not inherit it.
        /// </summary>
        private static ProcChain dotChainParameter;
        /// <summary>
        /// Set only by DoNoxious, so the TriggerEnemyDebuffs patch needs DoNoxious to have run
        /// first; it stays null if generation failed.
        /// </summary>
        private static System.Reflection.MethodInfo modifiedGetDotStackTotalDurationForIndex;

        /// <summary>
        /// Runs the original first so the stack exists, then tags it with the proc chain current at
        /// the moment the DOT is applied.
        /// </summary>
        [Hook(typeof(RoR2.DotController), nameof(RoR2.DotController.OnDotStackAddedServer))]
        private static void AddTree_On_DotController_OnDotStackAddedServer(Action<RoR2.DotController, RoR2.DotController.DotStack> orig, RoR2.DotController self, RoR2.DotController.DotStack dotStack)
        {
            orig(self, dotStack);
            // An empty current chain leaves source_chain untouched.
            if (CurrentContext.proc_chain.isNotEmpty)
            {
                dotStack.source_chain = CurrentContext.proc_chain;
            }
        }

        /// <summary>
        /// Patches the loop that turns DOT stacks into pending damage, feeding each stack's chain
        /// to AddPendingDamageEntry and later exposing each entry's collected chains while its
        /// damage is dealt.
        /// </summary>
        [Hook(typeof(RoR2.DotController), nameof(RoR2.DotController.EvaluateDotStacksForType))]
        private static void Passer_IL_DotController_EvaluateDotStacksForType(ILContext il)
        {
            ILCursor crs = new ILCursor(il);
            if (crs.TryGotoNext(a => a.MatchLdfld<RoR2.DotController.DotStack>(nameof(RoR2.DotController.DotStack.timer))))
            {
                // The dup keeps the DotStack reference on the stack for the original timer load
                // while a copy is used to read source_chain.
                crs.Emit(OpCodes.Dup);
                crs.Emit(OpCodes.Ldfld, typeof(RoR2.DotController.DotStack).GetField(nameof(RoR2.DotController.DotStack.source_chain)));
                crs.Emit(OpCodes.Stsfld, typeof(DotTracking).GetField(nameof(dotChainParameter), System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static));

                if (crs.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt<RoR2.DotController>(nameof(RoR2.DotController.AddPendingDamageEntry))))
                {
                    crs.Emit<ProcChain>(OpCodes.Ldsfld, nameof(ProcChain.empty));
                    crs.Emit(OpCodes.Stsfld, typeof(DotTracking).GetField(nameof(dotChainParameter), System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static));
                    if (crs.TryGotoNext(a => a.MatchLdfld<RoR2.DotController.PendingDamage>(nameof(RoR2.DotController.PendingDamage.damageType))))
                    {
                        // Stores the PendingDamage reference being read so its chain list can be
                        // loaded further on.
                        Mono.Cecil.Cil.VariableDefinition pendingDamageLocal = crs.AddNewVariable<RoR2.DotController.PendingDamage>();
                        crs.Emit(OpCodes.Dup);
                        crs.Emit(OpCodes.Stloc, pendingDamageLocal);
                        if (crs.TryGotoNext(a => a.MatchCallOrCallvirt<RoR2.HealthComponent>(nameof(RoR2.HealthComponent.TakeDamage))))
                        {
                            // The instruction right after the TakeDamage call marks the end of the
                            // context range.
                            Mono.Cecil.Cil.Instruction end = crs.Next.Next;
                            // Backs up to the nearest earlier ldarg.0, so the context is set
                            // before the TakeDamage call sequence begins.
                            if (crs.TryGotoPrev(MoveType.Before, a => a.MatchLdarg(0)))
                            {
                                Mono.Cecil.Cil.VariableDefinition dotContext = crs.AddNewVariable<DotListContext>();
                                crs.Emit(OpCodes.Ldloca, dotContext);
                                crs.Emit(OpCodes.Ldloc, pendingDamageLocal);
                                crs.Emit(OpCodes.Ldfld, typeof(RoR2.DotController.PendingDamage).GetField(nameof(RoR2.DotController.PendingDamage.pendingDotChainList)));
                                // The constructor is called on the local's address, which
                                // initializes the struct in place.
                                crs.Emit(OpCodes.Call, typeof(DotListContext).GetConstructor(new Type[] { typeof(List<ProcChain>) }));

                                crs.DoUsingContext<DotListContext>(crs.Next, end, dotContext);
                                return;
                            }
                        }
                    }
                }
            }
            // Reached if any of the nested patterns is not found, in which case nothing past that
            // point is patched.
            Lanrania.log.LogErrorCaller(crs, "");
        }

        /// <summary>
        /// Patches both branches of AddPendingDamageEntry: merging into an existing entry for the
        /// same attacker, and renting a new entry.
        /// </summary>
        [Hook(typeof(RoR2.DotController), nameof(RoR2.DotController.AddPendingDamageEntry), typeof(List<RoR2.DotController.PendingDamage>), typeof(RoR2.DotController.DotDamageStruct))]
        private static void CollectProcChain_IL_DotController_AddPendingDamageEntry(ILContext il)
        {
            ILCursor crs = new ILCursor(il);
            //CollectProcChain
            int iIndex = 1;
            ILCursor[] result = new ILCursor[] { default };
            // Captures the local loaded just before an ldc.i4.1, taken here as the index into the
            // pending list.
            crs.FindNext(out result, a => a.MatchLdloc(out iIndex), a => a.MatchLdcI4(1));
            if (crs.TryGotoNext(a => a.MatchStfld<RoR2.DotController.PendingDamage>(nameof(RoR2.DotController.PendingDamage.totalDamage))))
            {
                // Argument 0 is the PendingDamage list, so list[i] is the entry whose totalDamage
                // is about to be stored.
                crs.Emit(OpCodes.Ldarg, 0);
                crs.Emit(OpCodes.Ldloc, iIndex);
                crs.Emit<List<RoR2.DotController.PendingDamage>>(OpCodes.Callvirt, "get_Item");
                crs.EmitDelegate<Action<RoR2.DotController.PendingDamage>>(pending =>
                {
                    // There is no duplicate check, so each merge adds one more chain and a list
                    // can hold the same chain several times.
                    if (dotChainParameter.isNotEmpty)
                    {
                        pending.pendingDotChainList.Add(dotChainParameter);
                    }
                });
            }
            else
            {
                Lanrania.log.LogErrorCaller(crs, "1");
            }


            //SetDotPendingDamageEntry
            if (crs.TryGotoNext(MoveType.After, a => a.MatchLdsfld<RoR2.DotController>(nameof(RoR2.DotController.pendingDamagePool)), a => a.MatchCallOrCallvirt(out _)))
            {
                // The dup leaves the newly rented PendingDamage on the stack for the original
                // code.
                crs.Emit(OpCodes.Dup);
                crs.EmitDelegate<Action<RoR2.DotController.PendingDamage>>(pending =>
                {
                    // The rented list is given back in the PendingDamage.Reset hook.
                    List<ProcChain> val = HG.CollectionPool<ProcChain, List<ProcChain>>.RentCollection();
                    pending.pendingDotChainList = val;
                    if (dotChainParameter.isNotEmpty)
                    {
                        val.Add(dotChainParameter);
                    }
                });
            }
            else
            {
                Lanrania.log.LogErrorCaller(crs, "2");
            }
        }

        /// <summary>
        /// Clears the chain when a stack is reset, so a reused stack does not carry the previous
        /// chain.
        /// </summary>
        [Hook(typeof(RoR2.DotController.DotStack), nameof(RoR2.DotController.DotStack.Reset))]
        private static void On_DotStack_Reset(Action<RoR2.DotController.DotStack> orig, RoR2.DotController.DotStack self)
        {
            orig(self);
            self.source_chain = default;
        }

        [Hook(typeof(RoR2.DotController.PendingDamage), nameof(RoR2.DotController.PendingDamage.Reset))]
        private static void On_PendingDamage_Reset(Action<RoR2.DotController.PendingDamage> orig, RoR2.DotController.PendingDamage self)
        {
            orig(self);
            List<ProcChain> val = self.pendingDotChainList;
            // Entries that never received a list are skipped.
            if (val != null)
            {
                HG.CollectionPool<ProcChain, List<ProcChain>>.ReturnCollection(val);
            }
            // Nulling the field keeps a later Reset from returning the same list twice.
            self.pendingDotChainList = null;
        }

        /// <summary>
        /// Builds a copy of GetDotStackTotalDurationForIndex with an extra out ProcChain parameter,
        /// which also reports the chain of the stack whose duration is read. Any failure is logged,
        /// and the field stays null.
        /// </summary>
        [Hook]
        private static void DoNoxious()
        {
            try
            {
                using (MonoMod.Utils.DynamicMethodDefinition dmd = new MonoMod.Utils.DynamicMethodDefinition(typeof(RoR2.DotController).GetMethod(nameof(RoR2.DotController.GetDotStackTotalDurationForIndex), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(RoR2.DotController.DotIndex), typeof(float).MakeByRefType() }, null)))
                {
                    // The new parameter is argument 3, after this, dotIndex and the out float.
                    dmd.Definition.Parameters.Add(new Mono.Cecil.ParameterDefinition("procChain", Mono.Cecil.ParameterAttributes.Out, new Mono.Cecil.ByReferenceType(dmd.Module.ImportReference(typeof(ProcChain)))));

                    dmd.RemoveOriginalMethod();
                    using (ILContext il = new ILContext(dmd.Definition))
                    {
                        ILCursor crs = new ILCursor(il);

                        // Sets the out chain to empty at entry, so paths that read no stack still
                        // assign it.
                        crs.Emit(OpCodes.Ldarg_3);
                        crs.Emit<ProcChain>(OpCodes.Ldsfld, nameof(ProcChain.empty));
                        crs.Emit(OpCodes.Stobj, typeof(ProcChain));

                        Mono.Cecil.Cil.VariableDefinition stackLocal = crs.AddNewVariable<RoR2.DotController.DotStack>();
                        crs.GotoNext(a => a.MatchLdfld<RoR2.DotController.DotStack>("totalDuration"));
                        // Takes the DotStack off the evaluation stack, writes its chain to the out
                        // parameter, then reloads it for the original totalDuration load. Each
                        // read overwrites the out value, so it ends as the chain of the last stack
                        // read.
                        crs.Emit(OpCodes.Stloc, stackLocal);
                        crs.Emit(OpCodes.Ldarg_3);
                        crs.Emit(OpCodes.Ldloc, stackLocal);
                        crs.Emit<RoR2.DotController.DotStack>(OpCodes.Ldfld, nameof(RoR2.DotController.DotStack.source_chain));
                        crs.Emit(OpCodes.Stobj, typeof(ProcChain));
                        crs.Emit(OpCodes.Ldloc, stackLocal);
                    }
                    modifiedGetDotStackTotalDurationForIndex = dmd.Generate();
                }
            }
            catch (Exception e)
            {
                Lanrania.log.error("Failed Noxious Thorn\n" + e);
            }
        }

        /// <summary>
        /// Makes the Noxious Thorn debuff-spreading code record the source chain of the DOT being
        /// copied into each SplitDebuffInformation.
        /// </summary>
        [Hook(typeof(RoR2.CharacterBody), nameof(RoR2.CharacterBody.TriggerEnemyDebuffs))]
        private static void GetChain_IL_CharacterBody_TriggerEnemyDebuffs(ILContext il)
        {
            ILCursor crs = new ILCursor(il);
            //NoxiousThorn 
            Mono.Cecil.Cil.VariableDefinition chainThingy = crs.AddNewVariable<ProcChain>();
            if (crs.TryGotoNext(a => a.MatchLdfld<RoR2.BuffDef>(nameof(RoR2.BuffDef.isDOT))))
            {
                // Resets the chain at every isDOT check, so each buff starts from empty.
                crs.Emit<ProcChain>(OpCodes.Ldsfld, nameof(ProcChain.empty));
                crs.Emit(OpCodes.Stloc, chainThingy);
                if (crs.TryGotoNext(a => a.MatchCallOrCallvirt<RoR2.DotController>(nameof(RoR2.DotController.GetDotStackTotalDurationForIndex))))
                {
                    // Pushes the chain local's address as the extra argument and turns the call
                    // into a plain call to the generated method, whose first parameter is the
                    // controller instance.
                    crs.Emit(OpCodes.Ldloca, chainThingy);
                    crs.Next.OpCode = OpCodes.Call;
                    crs.Next.Operand = modifiedGetDotStackTotalDurationForIndex;
                    int infoIndex = -1;
                    // The ldloca preceding the attacker store gives the SplitDebuffInformation
                    // local to write source_chain into.
                    if (crs.TryGotoNext(a => a.MatchStfld<RoR2.Orbs.VineOrb.SplitDebuffInformation>(nameof(RoR2.Orbs.VineOrb.SplitDebuffInformation.attacker)))
                        && crs.TryGotoPrev(a => a.MatchLdloca(out infoIndex)))
                    {
                        crs.Emit(OpCodes.Ldloca, infoIndex);
                        crs.Emit(OpCodes.Ldloc, chainThingy);
                        crs.Emit<RoR2.Orbs.VineOrb.SplitDebuffInformation>(OpCodes.Stfld, "source_chain");
                        return;
                    }

                }
            }
            Lanrania.log.LogErrorCaller(crs, "Noxious Thorn get chain");
        }


        /// <summary>
        /// Wraps the dot-applying loop in OnArrival in a ChainContext, so DOTs applied by the orb
        /// carry the chain that led to them.
        /// </summary>
        [Hook(typeof(RoR2.Orbs.VineOrb), nameof(RoR2.Orbs.VineOrb.OnArrival))]
        private static void ApplyChain_IL_VineOrb_OnArrival(ILContext il)
        {
            ILCursor crs = new ILCursor(il);
            //NoxiousThorn
            if (crs.TryGotoNext(MoveType.After, a => a.MatchInitobj<RoR2.InflictDotInfo>()))
            {
                Mono.Cecil.Cil.VariableDefinition chainLocal = crs.AddNewVariable<ChainContext>();
                crs.Emit(OpCodes.Ldloca, chainLocal);
                crs.EmitIndex(ILExtensions.DLC2Item, "TriggerEnemyDebuffs");
                // Takes the first local whose type name matches SplitDebuffInformation.
                crs.Emit(OpCodes.Ldloc, il.Body.Variables.First(a => a.VariableType.Name == typeof(RoR2.Orbs.VineOrb.SplitDebuffInformation).Name));
                crs.Emit<RoR2.Orbs.VineOrb.SplitDebuffInformation>(OpCodes.Ldfld, nameof(RoR2.Orbs.VineOrb.SplitDebuffInformation.source_chain));
                // Builds a new chain from the Noxious Thorn item index and the chain stored on the
                // split information.
                crs.Emit(OpCodes.Newobj, typeof(ProcChain).GetConstructor(new Type[] { typeof(Index), typeof(ProcChain) }));
                crs.Emit(OpCodes.Call, ChainContext.constructor1);
                Mono.Cecil.Cil.Instruction loopStart = crs.Next;
                // The range runs from just after the context is built to past the first blt; the
                // nop gives the range a fixed last instruction.
                if (crs.TryGotoNext(MoveType.After, a => a.MatchBlt(out _)))
                {
                    crs.Emit(OpCodes.Nop);
                    crs.DoUsingContext<ChainContext>(loopStart, crs.Prev, chainLocal);
                    return;
                }
            }
            Lanrania.log.LogErrorCaller(crs, "Noxious Thorn initobj");
        }

        /// <summary>
        /// Scoped holder for the chain list of the pending damage being dealt.
        /// </summary>
        internal readonly struct DotListContext : IDisposable
        {
            /// <summary>
            /// Static, shared by all callers; it is null when no context is open.
            /// </summary>
            internal static List<ProcChain> current = null;

            readonly List<ProcChain> prev;
            public DotListContext(List<ProcChain> value)
            {
                // Saving the previous value lets nested contexts restore the outer list on
                // Dispose, in last-in-first-out order.
                prev = current;
                current = value;
            }
            public void Dispose()
            {
                current = prev;
            }
        }
    }
}
