/*
 * Recognizes IL instructions that read the haunt cooldown, by calling
 * HexHauntingBehaviour.GetCooldownValue or loading its baseHauntCooldown field.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MoonsHaunted
{
    internal static class HauntTiming
    {
        internal static bool IsCooldownRead(Instruction instruction)
        {
            MethodReference method=instruction.Operand as MethodReference;
            FieldReference field=instruction.Operand as FieldReference;
            // Matching checks only type and member names, so every overload of GetCooldownValue
            // matches.
            return(method!=null&&method.DeclaringType.FullName=="RoR2.Items.HexHauntingBehaviour"&&method.Name=="GetCooldownValue")||
                   (field!=null&&field.DeclaringType.FullName=="RoR2.Items.HexHauntingBehaviour"&&field.Name=="baseHauntCooldown");
        }
    }
}
