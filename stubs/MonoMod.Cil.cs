// Stands in for MonoMod.Cil, MonoMod's IL editing, over a method's Harmony instructions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil.Cil;
using Code = Mono.Cecil.Cil.Code;
using ReflectionEmit = System.Reflection.Emit;

namespace MonoMod.Cil
{
    public enum MoveType { Before, After }

    public record ILLabel(ReflectionEmit.Label label);

    public record ILContext(List<CodeInstruction> Instrs, ReflectionEmit.ILGenerator Generator)
    {
        public delegate void Manipulator(ILContext il);
    }

    public class ILCursor(ILContext context)
    {
        static Dictionary<short, OpCode> cecilOpCodes = typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        static Dictionary<short, ReflectionEmit.OpCode> emitOpCodes = typeof(ReflectionEmit.OpCodes).GetFields().Select(f => (ReflectionEmit.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        int index;
        List<ReflectionEmit.Label> marked = new();

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            for (var i = index; i + predicates.Length <= context.Instrs.Count; i++)
            {
                if (Enumerable.Range(0, predicates.Length).All(k => predicates[k](ToCecil(context.Instrs[i + k]))))
                {
                    index = moveType == MoveType.After ? i + predicates.Length : i;
                    return true;
                }
            }
            return false;
        }

        static Instruction ToCecil(CodeInstruction code)
        {
            var instruction = Instruction.Create(OpCodes.Nop);
            instruction.OpCode = cecilOpCodes[code.opcode.Value];
            instruction.Operand = code.operand;
            return instruction;
        }

        public ILLabel DefineLabel() => new(context.Generator.DefineLabel());
        /// <summary>
        /// The label is held back and attached to the next inserted instruction, while MonoMod's
        /// MarkLabel points it at the cursor's next instruction at once.
        /// </summary>
        public void MarkLabel(ILLabel label) => marked.Add(label.label);

        public void Emit(OpCode opCode, object operand = null)
        {
            var code = new CodeInstruction(emitOpCodes[opCode.Value], operand is ILLabel label ? label.label : operand);
            if (operand is int argument && code.opcode.OperandType == ReflectionEmit.OperandType.InlineVar)
                code.operand = (short)argument;
            Insert(code);
        }

        public void EmitDelegate<T>(T action) where T : Delegate => Insert(CodeInstruction.CallClosure(action));

        void Insert(CodeInstruction code)
        {
            code.labels.AddRange(marked);
            marked.Clear();
            context.Instrs.Insert(index++, code);
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchDup(this Instruction instr) => instr.OpCode == OpCodes.Dup;
        /// <summary>
        /// Matches only ldarg.0 to ldarg.3, while MonoMod's MatchLdarg also accepts the ldarg and
        /// ldarg.s forms and their operand.
        /// </summary>
        public static bool MatchLdarg(this Instruction instr, out int value) => (value = instr.OpCode.Code - Code.Ldarg_0) is >= 0 and <= 3;

        public static bool MatchCallvirt<T>(this Instruction instr, string name) =>
            instr.OpCode == OpCodes.Callvirt && instr.Operand is MethodBase method && method.DeclaringType == typeof(T) && method.Name == name;
    }
}
