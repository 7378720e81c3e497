// Stand-in for MonoMod.Cil (IL editing), built on Harmony's transpilers: a manipulator edits the
// instruction list of the method being patched through an ILCursor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SreOpCode = System.Reflection.Emit.OpCode;
using SreOpCodes = System.Reflection.Emit.OpCodes;

namespace MonoMod.Cil
{
    public enum MoveType
    {
        Before,
        After
    }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        /// <summary>
        /// Holds a Harmony instruction list, unlike MonoMod, whose context wraps the Cecil method
        /// body being edited.
        /// </summary>
        public readonly List<CodeInstruction> Instrs;

        public ILContext(List<CodeInstruction> instrs)
        {
            Instrs = instrs;
        }
    }

    public class ILCursor
    {
        // Cecil and System.Reflection.Emit give each opcode the same value.
        private static readonly Dictionary<short, SreOpCode> opCodes = typeof(SreOpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => (SreOpCode)field.GetValue(null))
            .ToDictionary(opCode => opCode.Value);

        private readonly ILContext context;

        public int Index { get; set; }

        public ILCursor(ILContext context)
        {
            this.context = context;
        }

        public bool TryGotoNext(MoveType moveType, params Func<CodeInstruction, bool>[] predicates)
        {
            List<CodeInstruction> instrs = context.Instrs;
            for (int start = Index; start + predicates.Length <= instrs.Count; start++)
            {
                if (predicates.Select((predicate, offset) => predicate(instrs[start + offset])).All(matched => matched))
                {
                    Index = moveType == MoveType.After ? start + predicates.Length : start;
                    return true;
                }
            }
            return false;
        }

        public void Emit(Mono.Cecil.Cil.OpCode opCode)
        {
            context.Instrs.Insert(Index++, new CodeInstruction(opCodes[opCode.Value]));
        }

        // Calls the delegate's method: the callers hand in static methods.
        public void EmitDelegate<T>(T callback) where T : Delegate
        {
            // The delegate's Target is dropped, unlike MonoMod, which also carries an instance or
            // closure target into the patched method.
            context.Instrs.Insert(Index++, new CodeInstruction(SreOpCodes.Call, callback.Method));
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdarg(this CodeInstruction instr, int index) => instr.IsLdarg(index);

        public static bool MatchLdcR4(this CodeInstruction instr, float value)
        {
            return instr.opcode == SreOpCodes.Ldc_R4 && (float)instr.operand == value;
        }

        public static bool MatchLdsfld(this CodeInstruction instr, Type type, string name)
        {
            return instr.opcode == SreOpCodes.Ldsfld && instr.operand is FieldInfo field && field.DeclaringType == type && field.Name == name;
        }

        public static bool MatchCallvirt(this CodeInstruction instr, Type type, string name)
        {
            return instr.opcode == SreOpCodes.Callvirt && Calls(instr, type, name);
        }

        public static bool MatchCallOrCallvirt<T>(this CodeInstruction instr, string name)
        {
            return (instr.opcode == SreOpCodes.Call || instr.opcode == SreOpCodes.Callvirt) && Calls(instr, typeof(T), name);
        }

        private static bool Calls(CodeInstruction instr, Type type, string name)
        {
            return instr.operand is MethodBase method && method.DeclaringType == type && method.Name == name;
        }
    }
}
