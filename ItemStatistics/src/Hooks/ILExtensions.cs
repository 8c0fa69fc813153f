/*
 * Provides the helpers that Harmony-free MonoMod IL hooks use to insert item-statistics tracking
 * into game methods. Cursor methods search the target IL for a known pattern, such as an item-def
 * load followed by a count or roll call. They then emit an item or equipment index and a delegate
 * call into the Add* recorders, which write to the attacker's or victim's tracked inventory held
 * in CurrentContext. Other emitters build SourceInflictor or ProcChain values from an Index, store
 * them on new attack objects, or wrap a span of IL in a try/finally that disposes a ChainContext
 * local. When a search fails, the helpers log the calling method's name and the cursor and leave
 * the IL unchanged.
 */
using Lanrania;
using HG;
using MonoMod.Cil;
using MonoMod.Utils;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Projectile;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System.Runtime.InteropServices;

namespace ItemStatistics.Hooks
{
    public static class ILExtensions
    {
        #region Manipulator Helpers

        /// <summary> RoR2.RoR2Content.Items </summary>
        public static Type RoR2Item => typeof(RoR2Content.Items);
        /// <summary> RoR2.RoR2Content.Equipment </summary>
        public static Type RoR2Equip => typeof(RoR2Content.Equipment);
        /// <summary> RoR2.DLC1Content.Items </summary>
        public static Type DLC1Item => typeof(DLC1Content.Items);
        /// <summary> RoR2.DLC1Content.Equipment </summary>
        public static Type DLC1Equip => typeof(DLC1Content.Equipment);
        /// <summary> RoR2.DLC2Content.Items </summary>
        public static Type DLC2Item => typeof(DLC2Content.Items);
        /// <summary> RoR2.DLC3Content.Items </summary>
        public static Type DLC3Item => typeof(DLC3Content.Items);
        /// <summary> RoR2.DLC4Content.Items </summary>
        public static Type DLC4Item => typeof(DLC4Content.Items);
        /// <summary> RoR2.SkillSlot </summary>
        public static Type TypeSkill => typeof(SkillSlot);

        /// <summary>
        /// Covers public and non-public members, both instance and static; the lookups below pass
        /// their own static-only flags instead.
        /// </summary>
        public const BindingFlags BIND_ALL = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary> Invalidates (only if attacker has is being tracked) <para/>
        /// Must be called before the item count check for most items </summary>
        public static void AddProcAttemptAttacker(ItemIndex itemIndex)
        {
            // Records only when the attacker's inventory is tracked and actually holds the item;
            // the ItemIndex is cast to the tracker's Index key.
            if (CurrentContext.attacker.has_tracked_inv
            && Utils.HasItem(CurrentContext.attacker.inventory, itemIndex))
                CurrentContext.attacker.tracked_inventory.AddAttempt((Index)itemIndex);
        }

        /// <summary> Validates (only if attacker has is being tracked), successes also count as attempts <para/>
        /// Must be called after the item count check for most items </summary>
        public static void AddProcSuccessAttacker(ItemIndex itemIndex)
        {
            if (CurrentContext.attacker.has_tracked_inv
            && Utils.HasItem(CurrentContext.attacker.inventory, itemIndex))
                CurrentContext.attacker.tracked_inventory.AddSuccess((Index)itemIndex);
        }

        /// <summary> Invalidates, be a victim when you're tanking for your friends </summary>
        public static void AddProcAttemptVictim(ItemIndex itemIndex, bool include_minion)
        {
            // With include_minion false, a victim that is a minion is skipped even when its
            // inventory is tracked.
            if (CurrentContext.victim.has_tracked_inv
            && Utils.HasItem(CurrentContext.victim.inventory, itemIndex)
            && (include_minion || CurrentContext.victim.is_not_minion))
                CurrentContext.victim.tracked_inventory.AddAttempt((Index)itemIndex);
        }

        /// <summary> Validates, be a victim when you're tanking for your friends </summary>
        public static void AddProcSuccessVictim(ItemIndex itemIndex, bool include_minion)
        {
            if (CurrentContext.victim.has_tracked_inv
            && Utils.HasItem(CurrentContext.victim.inventory, itemIndex)
            && (include_minion || CurrentContext.victim.is_not_minion))
                CurrentContext.victim.tracked_inventory.AddSuccess((Index)itemIndex);
        }

        /// <summary> Intended to be used with GetItemCount checks </summary>
        public static void AddProcItemCountAttempt(int itemCount, ItemIndex itemIndex)
        {
            // Only a positive count records an attempt, for example a count of 2 records and 0
            // does not; AddProcAttemptAttacker still repeats its own HasItem check.
            if (itemCount > 0)
                AddProcAttemptAttacker(itemIndex);
        }
        #region blocking
        public static void AddFullBlockedVictim(DamageInfo info, ItemIndex itemIndex, bool include_minion)
        {
            // Shares the same three guards as the victim recorders above.
            if (CurrentContext.victim.has_tracked_inv
            && Utils.HasItem(CurrentContext.victim.inventory, itemIndex)
            && (include_minion || CurrentContext.victim.is_not_minion))
            {
                // Goes through TryAddSuccess whether or not the hit was rejected; only the
                // blocked-amount step below depends on rejection.
                CurrentContext.victim.tracked_inventory.TryAddSuccess((Index)itemIndex);
                // A rejected hit, or a minion victim, gets the success but no blocked amount;
                // otherwise the amount comes from Utils.ArmorToDamage on the victim body with the
                // hit's raw damage.
                if (!info.rejected && CurrentContext.victim.is_not_minion)
                    CurrentContext.victim.tracked_inventory.AddBlocked((Index)itemIndex, Utils.ArmorToDamage(CurrentContext.victim.tracked_inventory.master.GetBody(), info.damage, 0f));
            }
        }
        #endregion
        #region manip methods
        #region procs
        public static bool DoProcRoll(
            this ILCursor c,
            Type itemType, string itemDefName,
            MethodInfo rollAt)
        {
            // Picks the GetItemCountEffective overload that takes an ItemDef, so the searches
            // below match only that overload.
            var countMethod = HookManager.GetMethod(typeof(Inventory), "GetItemCountEffective", typeof(ItemDef));

            // The three searches run in order, each starting where the previous one stopped; if a
            // later one misses, the cursor stays where the earlier match left it.
            if (c.TryGotoNext(a => a.MatchLdsfld(itemType, itemDefName))
                && c.TryGotoNext(a => a.MatchCallOrCallvirt(countMethod))
                && c.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt(rollAt)))
            {
                // Emitted right after the roll call and stack-neutral (push index, delegate pops
                // it), so the roll result is still on the stack for the original branch. The
                // attempt is counted whenever the roll runs, pass or fail.
                EmitItemIndex(c, itemType, itemDefName);
                c.EmitDelegate<Action<ItemIndex>>(AddProcAttemptAttacker);
                return true;
            }
            LogWarningCaller(c, itemDefName);
            return false;
        }
        public static bool DoProcGetItemCountAttempt(
            this ILCursor c,
            Type itemType, string itemDefName)
        {
            var countMethod = HookManager.GetMethod(typeof(Inventory), "GetItemCountEffective", typeof(ItemDef));

            // Both predicates must match consecutive instructions: the item-def load immediately
            // followed by the count call.
            if (c.TryGotoNext(MoveType.After,
                a => a.MatchLdsfld(itemType, itemDefName),
                a => a.MatchCallOrCallvirt(countMethod)
                ))
            {
                // Duplicates the count so the delegate consumes the copy and the original code
                // still gets its value; a count of 3 records an attempt and leaves 3 on the stack.
                c.Emit(OpCodes.Dup);
                EmitItemIndex(c, itemType, itemDefName);
                c.EmitDelegate<Action<int, ItemIndex>>(AddProcItemCountAttempt);
                return true;
            }
            LogWarningCaller(c, itemDefName);
            return false;
        }

        public static void DoProcImmediateSuccess(this ILCursor c,
            Type itemType, string itemDefName, Func<Instruction, bool> successIL)
        {
            // successIL is supplied by the caller; the success call is inserted directly after the
            // first instruction it matches.
            if (c.TryGotoNext(MoveType.After, successIL))
            {
                EmitItemIndex(c, itemType, itemDefName);
                c.EmitDelegate<Action<ItemIndex>>(AddProcSuccessAttacker);
            }
            else
                LogWarningCaller(c, itemDefName);
        }
        public static void DoProcImmediateSuccessVictim(this ILCursor c,
            Type itemType, string itemDefName, bool include_minion, Func<Instruction, bool> successIL)
        {
            if (c.TryGotoNext(MoveType.After, successIL))
            {
                EmitItemIndex(c, itemType, itemDefName);
                // The bool argument is pushed as the int constant 1 or 0, which is how IL passes a
                // bool to the delegate.
                c.Emit(include_minion ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                c.EmitDelegate<Action<ItemIndex, bool>>(AddProcSuccessVictim);
            }
            else
                LogWarningCaller(c, itemDefName);
        }
        #endregion procs
        #region blastattack
        public static void AddSourceToAttack<TAttack>(
            this ILCursor c,
            Type index_type, string index_name, bool inherit_chain)
        {
            // The new attack object stays on the stack; the dup gives the stfld its own reference,
            // so the original code still receives the object afterwards.
            if (c.TryGotoNext(MoveType.After, a => a.MatchNewobj<TAttack>()))
            {
                c.Emit(OpCodes.Dup);
                EmitSourceInflictor(c, index_type, index_name, inherit_chain);
                // Looks up a public instance field named source_inflictor on TAttack by
                // reflection.
                c.Emit(OpCodes.Stfld, typeof(TAttack).GetField("source_inflictor"));
            }
            else
                log.LogErrorCaller(c, index_name);
        }

        internal static void DoDelayBlastSource(
            this ILCursor c,
            Type index_type, string index_name, bool inherit_chain = false)
        {
            // The second search stops after the next load of a local or dup following the attacker
            // store. The emitted stfld stores into whatever that instruction left on the stack, so
            // that value must be the DelayBlast.
            if (c.TryGotoNext(a => a.MatchStfld<DelayBlast>("attacker"))
                && c.TryGotoNext(MoveType.After, a => a.MatchLdloc(out _) || a.MatchDup()))
            {
                c.Emit(OpCodes.Dup);
                EmitSourceInflictor(c, index_type, index_name, inherit_chain);
                c.Emit<DelayBlast>(OpCodes.Stfld, "source_inflictor");
            }
            else
                LogWarningCaller(c, index_name);
        }
        #endregion blastattack
        #region context manip
        public static void DoUsingContext<T>(this ILCursor c, Instruction start, Instruction end, VariableDefinition context_var) where T : IDisposable
        {
            // GetElementType strips a by-reference wrapper, so a ref local of T also passes this
            // check.
            if (!context_var.VariableType.GetElementType().Is(typeof(T)))
                throw new ArgumentException($"context_var ({context_var.VariableType.Name}) is not type {typeof(T).Name}");

            //end
            c.Goto(end, MoveType.Before, false);
            //leave the try block
            c.Emit(OpCodes.Leave, end);
            //add finally
            c.Emit(OpCodes.Ldloca, context_var);
            //before dispose called
            var before_end = c.Prev;
            //call dispose
            c.Emit<T>(OpCodes.Call, nameof(ChainContext.Dispose));
            // The handler block is: load the context's address, call Dispose, endfinally. The
            // leave emitted first jumps over it to end on normal exit.
            c.Emit(OpCodes.Endfinally);

            // TryEnd and HandlerEnd are exclusive. The try covers start up to the leave, and the
            // handler runs from the ldloca up to, but not including, end.
            c.Body.ExceptionHandlers.Add(new ExceptionHandler(ExceptionHandlerType.Finally)
            {
                TryStart = start,
                TryEnd = before_end,
                HandlerStart = before_end,
                HandlerEnd = end
            });
        }
        #endregion context manip
        #region emitters
        public static void EmitItemIndex(this ILCursor c, Type item_type, string item_name)
        {
            // Only static fields are searched, matching the static def holders such as
            // RoR2Content.Items.
            FieldInfo field = item_type.GetField(item_name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            Type field_type = field?.FieldType;
            // An unknown field is logged and nothing is emitted, so no index is pushed for the
            // call the caller emits next.
            if (field_type == null)
            {
                log.LogErrorCaller(c, $"Unknown field {item_type}.{item_name}");
                return;
            }
            // An ItemDef field yields its _itemIndex and an EquipmentDef field yields its
            // _equipmentIndex; both are read from the def at run time, not at patch time.
            if (field_type == typeof(ItemDef))
            {
                c.Emit(OpCodes.Ldsfld, field);
                c.Emit<ItemDef>(OpCodes.Ldfld, "_itemIndex");
            }
            else if (field_type == typeof(EquipmentDef))
            {
                c.Emit(OpCodes.Ldsfld, field);
                c.Emit<EquipmentDef>(OpCodes.Ldfld, "_equipmentIndex");
            }
            else
                log.LogErrorCaller(c, $"Invalid field type '{field_type}' for {item_type}.{item_name}");
        }

        public static void EmitIndex(this ILCursor c, Type index_type, string index_name)
        {
            FieldInfo indexField;
            // A name such as "Primary" with TypeSkill is parsed here into a SkillSlot constant. A
            // name that does not parse falls through to the static-field lookup below.
            if (index_type == TypeSkill && Enum.TryParse(index_name, out SkillSlot skill_slot))
            {
                c.Emit(OpCodes.Ldc_I4, (int)skill_slot);
                c.Emit(OpCodes.Newobj, typeof(Index).GetConstructor(new[] { typeof(SkillSlot) }));
            }
            else if (index_type == typeof(MiscIndex) && Enum.TryParse(index_name, out MiscIndex misc_index))
            {
                // Same as the skill branch, but the constant is wrapped through Index's MiscIndex
                // constructor.
                c.Emit(OpCodes.Ldc_I4, (int)misc_index);
                c.Emit(OpCodes.Newobj, typeof(Index).GetConstructor(new[] { typeof(MiscIndex) }));
            }
            else if ((indexField = index_type.GetField(index_name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)) is FieldInfo f)
            {
                // Each def branch loads the stored index from the def and wraps it in the matching
                // Index constructor; any other field type only logs and emits nothing.
                switch (f.FieldType)
                {
                    case Type dType when dType == typeof(RoR2.ItemDef):
                        c.Emit(OpCodes.Ldsfld, indexField);
                        c.Emit<ItemDef>(OpCodes.Ldfld, "_itemIndex");
                        c.Emit(OpCodes.Newobj, typeof(Index).GetConstructor(new[] { typeof(ItemIndex) }));
                        break;
                    case Type dType when dType == typeof(RoR2.EquipmentDef):
                        c.Emit(OpCodes.Ldsfld, indexField);
                        c.Emit<EquipmentDef>(OpCodes.Ldfld, "_equipmentIndex");
                        c.Emit(OpCodes.Newobj, typeof(Index).GetConstructor(new[] { typeof(EquipmentIndex) }));
                        break;
                    default:
                        log.LogErrorCaller(c, $"Unkown index {index_type}.{index_name}");
                        break;
                }
            }
            else
                log.LogErrorCaller(c, $"Unkown index {index_type}.{index_name}");
        }
        public static void EmitIndex(this ILCursor c, SkillSlot skillSlot)
        {
            c.Emit(OpCodes.Ldc_I4, (int)skillSlot);
            c.Emit(OpCodes.Newobj, typeof(Index).GetConstructor(new[] { typeof(SkillSlot) }));
        }
        public static void EmitIndex(this ILCursor c, IndexType indexType, short index)
        {
            // Pushes the type and the short index as two int32 constants for Index's two-argument
            // constructor.
            c.Emit(OpCodes.Ldc_I4, (int)indexType);
            c.Emit(OpCodes.Ldc_I4, (int)index);
            c.Emit(OpCodes.Newobj, typeof(Index).GetConstructor(new[] { typeof(IndexType), typeof(short) }));
        }
        public static void EmitSourceInflictor(this ILCursor c, Type index_type, string index_name, bool inherit_chain)
        {
            EmitIndex(c, index_type, index_name);
            if (inherit_chain)
            {
                // CurrentContext.proc_chain is read when the patched method runs, so the new
                // inflictor chains onto whatever chain is current at that moment.
                c.Emit(OpCodes.Ldsfld, typeof(CurrentContext).GetField("proc_chain"));
                c.Emit(OpCodes.Newobj, typeof(SourceInflictor).GetConstructor(new[] { typeof(Index), typeof(ProcChain) }));
            }
            else
                c.Emit(OpCodes.Newobj, typeof(SourceInflictor).GetConstructor(new[] { typeof(Index) }));
        }
        public static void EmitSourceInflictor(this ILCursor c, SkillSlot skill_slot)
        {
            EmitIndex(c, skill_slot);
            c.Emit(OpCodes.Newobj, typeof(SourceInflictor).GetConstructor(new[] { typeof(Index) }));
        }

        // procs
        public static void EmitItemAttempt(this ILCursor c, Type itemType, string itemDefName)
        {
            // Unlike EmitItemIndex, this does a plain public field lookup and assumes an ItemDef
            // field, with no check or log.
            c.Emit(OpCodes.Ldsfld, itemType.GetField(itemDefName));
            c.Emit<ItemDef>(OpCodes.Ldfld, "_itemIndex");
            c.EmitDelegate<Action<ItemIndex>>(AddProcAttemptAttacker);
        }

        public static void EmitItemAttemptVictim(this ILCursor c, Type itemType, string itemDefName, bool include_minion)
        {
            EmitItemIndex(c, itemType, itemDefName);
            // Pushes the flag after the index, matching the (ItemIndex, bool) order of
            // AddProcAttemptVictim.
            c.Emit(include_minion ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
            c.EmitDelegate<Action<ItemIndex, bool>>(AddProcAttemptVictim);
        }

        public static VariableDefinition EmitChainContext(this ILCursor c, Type indexType, string indexName, bool inheritChain)
        {
            // Moves past incoming labels, so branches that target the current instruction skip the
            // context setup emitted below.
            c.MoveAfterLabels();
            // The context is built in place on the local's address by calling its constructor, so
            // the local holds it without a separate store. The returned local is what
            // DoUsingContext later disposes.
            var context_var = AddNewVariable<ChainContext>(c);
            c.Emit(OpCodes.Ldloca, context_var);
            if (indexType == null)
            {
                // With no indexType, indexName is ignored and the parameterless constructor is
                // used.
                c.Emit(OpCodes.Call, ChainContext.constructor0);
            }
            else
            {
                EmitIndex(c, indexType, indexName);
                if (inheritChain)
                {
                    c.Emit(OpCodes.Ldsfld, typeof(CurrentContext).GetField("proc_chain"));
                    // Chains the new ProcChain onto CurrentContext.proc_chain as read at run time,
                    // as in EmitSourceInflictor.
                    c.Emit(OpCodes.Newobj, typeof(ProcChain).GetConstructor(new[] { typeof(Index), typeof(ProcChain) }));
                }
                else
                    c.Emit(OpCodes.Newobj, typeof(ProcChain).GetConstructor(new[] { typeof(Index) }));
                c.Emit(OpCodes.Call, ChainContext.constructor1);
            }
            return context_var;
        }
        #endregion emitters
        #region cursor methods
        internal static bool TryGoToLdsfld(this ILCursor c, Type type, string name, MoveType moveType = MoveType.Before)
        {
            // On a miss the cursor does not move, and the warning names the method that called
            // this one.
            if (c.TryGotoNext(moveType, a => a.MatchLdsfld(type, name)))
                return true;
            log.warning($"ILCursor failed in {new StackFrame(1).GetMethod().Name}, skipping: {name}\n{c}");
            return false;
        }
        internal static VariableDefinition AddNewVariable<T>(this ILCursor c)
        {
            // The type must be imported into the target module before a local of it can be
            // declared there.
            var variable = new VariableDefinition(c.Module.ImportReference(typeof(T)));
            c.Body.Variables.Add(variable);
            return variable;
        }
        internal static ILLabel MarkLabelBefore(this ILCursor c)
        {
            try
            {
                // First tries a label that points at the next instruction without moving the
                // cursor. If that throws, it marks a label at the cursor and moves before labels,
                // so code emitted next is reached through it.
                return LabelNextInstruction(c);
            }
            catch
            {
                return MarkLabelAndMoveBefore(c);
            }

            ILLabel LabelNextInstruction(ILCursor cm)
            {
                var label = cm.DefineLabel();
                label.Target = cm.Next;
                return label;
            }
            ILLabel MarkLabelAndMoveBefore(ILCursor cm)
            {
                var label = cm.MarkLabel();
                cm.MoveBeforeLabels();
                return label;
            }
        }
        internal static void RemoveOriginalMethod(this DynamicMethodDefinition dmd)
        {
            // Clears the first field whose name begins with <OriginalMethod> on this instance;
            // First throws if no field has that name.
            typeof(DynamicMethodDefinition).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.Static).First(f => f.Name.StartsWith("<OriginalMethod>")).SetValue(dmd, null);
        }
        #endregion cursor methods
        public static void IL_AddSourceToAttack<AttackType>(this ILContext il, Type indexType, string indexName)
        {
            new ILCursor(il).AddSourceToAttack<AttackType>(indexType, indexName, false);
        }
        public static void IL_AddSourceToAttack<AttackType>(this ILContext il, SkillSlot skillSlot)
        {
            // The slot's name is passed as a string, which EmitIndex parses back into the same
            // SkillSlot.
            new ILCursor(il).AddSourceToAttack<AttackType>(TypeSkill, skillSlot.ToString(), false);
        }

        internal static MethodInfo MakeGenericGetComponentG<T>() where T : Component
        {
            // The parameterless GetComponent overload is the generic one, closed here over T.
            // MakeGenericGetComponentC does the same starting from Component.
            return typeof(GameObject).GetMethod(nameof(GameObject.GetComponent), Type.EmptyTypes).MakeGenericMethod(typeof(T));
        }

        internal static MethodInfo MakeGenericGetComponentC<T>() where T : Component
        {
            return typeof(Component).GetMethod(nameof(Component.GetComponent), Type.EmptyTypes).MakeGenericMethod(typeof(T));
        }
        #endregion manip methods
        #endregion Manipulator Helpers

        #region quick matchers
        public static bool ILAddProc(Instruction a)
        {
            // Each matcher below returns true for a call or callvirt to the named method.
            // ILCheckRoll, ILFireProjectile and ILInflictDot match by type and name, so any
            // overload counts.
            return a.MatchCallOrCallvirt<ProcChainMask>(nameof(ProcChainMask.AddProc));
        }
        public static bool ILAddTimedBuff(this Instruction a)
        {
            return a.MatchCallOrCallvirt<CharacterBody>(nameof(CharacterBody.AddTimedBuff));
        }
        public static bool ILAddUnmanagedBuff(Instruction a)
        {
            return a.MatchCallOrCallvirt<CharacterBody>(nameof(CharacterBody.AddUnmanagedBuff));
        }
        public static bool ILCheckRoll(Instruction a)
        {
            return a.MatchCallOrCallvirt(typeof(Util), nameof(Util.CheckRoll));
        }

        public static bool ILOnHitProcDamage(this Instruction a)
        {
            // Resolves OnHitProcDamage through reflection and matches only that exact method.
            return a.MatchCallOrCallvirt(typeof(Util).GetMethod("OnHitProcDamage"));
        }

        public static bool ILFireProjectile(Instruction a)
        {
            return a.MatchCallOrCallvirt(typeof(ProjectileManager).FullName, nameof(ProjectileManager.FireProjectile));
        }

        public static bool ILInflictDot(this Instruction a)
        {
            return a.MatchCallOrCallvirt(typeof(DotController).FullName, nameof(DotController.InflictDot));
        }
        internal static void LogWarningCaller(this ILCursor c, object data)
        {
            // Frame 1 is the helper that called this method, such as DoProcRoll, so the log names
            // the failing helper along with the cursor's state.
            log.warning($"ILCursor failed in {new StackFrame(1).GetMethod().Name}, skipping: {data}\n{c}");
        }
        #endregion quick matchers
    }
}
