// Stand-in for MonoMod.Cil: IL contexts and cursors over Mono.Cecil method bodies. Declared for the compiler with
// the plainest bodies: a cursor finds nothing and emits nothing (the stand-in game has none of the game's IL).
using System;
using System.Collections.Generic;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace MonoMod.Cil
{
    public enum MoveType
    {
        Before,
        AfterLabel,
        After,
    }

    public class ILContext : IDisposable
    {
        public delegate void Manipulator(ILContext il);

        public MethodDefinition Method { get; }
        public MethodBody Body => Method.Body;
        public ModuleDefinition Module => Method.Module;
        public Collection<Instruction> Instrs => Body.Instructions;

        public ILContext(MethodDefinition method)
        {
            Method = method;
        }

        public void Dispose()
        {
        }
    }

    public class ILLabel
    {
        public Instruction Target { get; set; }
    }

    public class ILCursor
    {
        public ILContext Context { get; }
        public MethodBody Body => Context.Body;
        public ModuleDefinition Module => Context.Module;
        public int Index { get; set; }
        public Instruction Next
        {
            get => Index < Context.Instrs.Count ? Context.Instrs[Index] : null;
            set => Index = value == null ? Context.Instrs.Count : Context.Instrs.IndexOf(value);
        }
        public Instruction Prev => Index > 0 && Index <= Context.Instrs.Count ? Context.Instrs[Index - 1] : null;

        public ILCursor(ILContext context)
        {
            Context = context;
        }

        public ILCursor(ILCursor other)
        {
            Context = other.Context;
            Index = other.Index;
        }

        /// <summary>
        /// Always false and never moves, whereas MonoMod searches onward from the cursor for
        /// instructions that match the predicates in sequence.
        /// </summary>
        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => false;
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) => false;
        public bool TryGotoPrev(params Func<Instruction, bool>[] predicates) => false;
        public bool TryGotoPrev(MoveType moveType, params Func<Instruction, bool>[] predicates) => false;

        public ILCursor GotoNext(params Func<Instruction, bool>[] predicates) => GotoNext(MoveType.Before, predicates);
        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) =>
            TryGotoNext(moveType, predicates) ? this : throw new KeyNotFoundException($"No match in {Context.Method?.FullName}");

        /// <summary>
        /// Ignores moveType and setTarget and always puts the cursor before the instruction, while
        /// MonoMod honours both arguments.
        /// </summary>
        public ILCursor Goto(Instruction instruction, MoveType moveType = MoveType.Before, bool setTarget = false)
        {
            Next = instruction;
            return this;
        }

        /// <summary>
        /// Always throws, whereas MonoMod throws only when nothing matches and otherwise gives one
        /// cursor for each predicate.
        /// </summary>
        public void FindNext(out ILCursor[] cursors, params Func<Instruction, bool>[] predicates) =>
            throw new KeyNotFoundException($"No match in {Context.Method?.FullName}");

        public ILCursor MoveAfterLabels() => this;
        public ILCursor MoveBeforeLabels() => this;
        public ILLabel DefineLabel() => new ILLabel();
        public ILLabel MarkLabel() => new ILLabel { Target = Next };
        public void MarkLabel(ILLabel label) => label.Target = Next;
        /// <summary>
        /// Removes nothing, unlike MonoMod, which deletes the instruction after the cursor.
        /// </summary>
        public ILCursor Remove() => this;

        /// <summary>
        /// Emit and EmitDelegate add no instructions here, whereas MonoMod inserts them at the
        /// cursor.
        /// </summary>
        public ILCursor Emit(OpCode opcode) => this;
        public ILCursor Emit(OpCode opcode, object operand) => this;
        public ILCursor Emit<T>(OpCode opcode, string memberName) => this;
        public int EmitDelegate<T>(T target) where T : Delegate => 0;

        public override string ToString() => $"// ILCursor: {Context.Method?.FullName}, {Index}";
    }

    public static class ILPatternMatchingExt
    {
        /// <summary>
        /// Every matcher returns false and leaves its out values at their defaults, whereas
        /// MonoMod's matchers compare the instruction's opcode and operand.
        /// </summary>
        public static bool MatchDup(this Instruction instr) => false;
        public static bool MatchMul(this Instruction instr) => false;
        public static bool MatchPop(this Instruction instr) => false;
        public static bool MatchLdarg(this Instruction instr, int value) => false;
        public static bool MatchLdcI4(this Instruction instr, int value) => false;
        public static bool MatchLdcR4(this Instruction instr, float value) => false;
        public static bool MatchLdcR4(this Instruction instr, out float value) => Fail(out value);
        public static bool MatchLdstr(this Instruction instr, string value) => false;
        public static bool MatchLdstr(this Instruction instr, out string value) => Fail(out value);
        public static bool MatchLdloc(this Instruction instr, int index) => false;
        public static bool MatchLdloc(this Instruction instr, out int index) => Fail(out index);
        public static bool MatchLdloca(this Instruction instr, out int index) => Fail(out index);
        public static bool MatchStloc(this Instruction instr, int index) => false;
        public static bool MatchStloc(this Instruction instr, out int index) => Fail(out index);
        public static bool MatchBrfalse(this Instruction instr, out ILLabel label) => Fail(out label);
        public static bool MatchBrtrue(this Instruction instr, out ILLabel label) => Fail(out label);
        public static bool MatchBge(this Instruction instr, out ILLabel label) => Fail(out label);
        public static bool MatchBgeUn(this Instruction instr, out ILLabel label) => Fail(out label);
        public static bool MatchBleUn(this Instruction instr, out ILLabel label) => Fail(out label);
        public static bool MatchBlt(this Instruction instr, out ILLabel label) => Fail(out label);
        public static bool MatchLdfld(this Instruction instr, Type type, string name) => false;
        public static bool MatchLdfld<T>(this Instruction instr, string name) => false;
        public static bool MatchLdsfld(this Instruction instr, Type type, string name) => false;
        public static bool MatchLdsfld<T>(this Instruction instr, string name) => false;
        public static bool MatchStfld(this Instruction instr, Type type, string name) => false;
        public static bool MatchStfld<T>(this Instruction instr, string name) => false;
        public static bool MatchNewobj<T>(this Instruction instr) => false;
        public static bool MatchInitobj<T>(this Instruction instr) => false;
        public static bool MatchCall(this Instruction instr, Type type, string name) => false;
        public static bool MatchCall(this Instruction instr, string typeFullName, string name) => false;
        public static bool MatchCall<T>(this Instruction instr, string name) => false;
        public static bool MatchCallOrCallvirt(this Instruction instr, MethodBase method) => false;
        public static bool MatchCallOrCallvirt(this Instruction instr, Type type, string name) => false;
        public static bool MatchCallOrCallvirt(this Instruction instr, string typeFullName, string name) => false;
        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) => false;
        public static bool MatchCallOrCallvirt(this Instruction instr, out MethodReference method) => Fail(out method);

        private static bool Fail<T>(out T value)
        {
            value = default;
            return false;
        }
    }
}
