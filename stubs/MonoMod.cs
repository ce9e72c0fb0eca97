// Replacement for MonoMod's Hook and ILHook (MonoMod.RuntimeDetour, MonoMod.Cil), which no
// registry serves: the members the plug-in calls, with the patching done by Lib.Harmony and the IL
// reading by Mono.Cecil.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour
{
    /// <summary>
    /// From its creation until Dispose, a call of the method runs the hook delegate, whose first
    /// argument is a delegate that runs the original body once.
    /// </summary>
    public class Hook : IDisposable
    {
        internal static readonly Harmony Patcher = new Harmony("MonoMod.RuntimeDetour");
        static readonly Dictionary<MethodBase, Hook> hooks = new Dictionary<MethodBase, Hook>();
        [ThreadStatic] static MethodBase bypass;
        readonly MethodBase method;
        readonly Delegate target;
        readonly Delegate original;
        readonly MethodInfo prefix;

        public Hook(MethodBase from, Delegate to)
        {
            method = from;
            target = to;
            original = MakeOriginal(to.Method.GetParameters()[0].ParameterType);
            bool isVoid = from is MethodInfo info && info.ReturnType == typeof(void);
            prefix = typeof(Hook).GetMethod(isVoid ? "PrefixVoid" : "Prefix",
                BindingFlags.Static | BindingFlags.NonPublic);
            // A second Hook on the same method replaces the first in this table, whereas MonoMod
            // stacks hooks so that each one's orig runs the next.
            hooks[from] = this;
            Patcher.Patch(from, prefix: new HarmonyMethod(prefix));
        }

        // Builds a delegate of the hook's first parameter type that packs its arguments, runs
        // CallOriginal and writes ref arguments and the result back.
        Delegate MakeOriginal(Type delegateType)
        {
            MethodInfo invoke = delegateType.GetMethod("Invoke");
            ParameterExpression[] parameters = invoke.GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            ParameterExpression all = Expression.Variable(typeof(object[]));
            ParameterExpression result = Expression.Variable(typeof(object));
            List<Expression> body = new List<Expression>();
            body.Add(Expression.Assign(all, Expression.NewArrayInit(typeof(object),
                parameters.Select(p => Expression.Convert(p, typeof(object))))));
            body.Add(Expression.Assign(result, Expression.Call(Expression.Constant(this),
                typeof(Hook).GetMethod("CallOriginal", BindingFlags.Instance |
                BindingFlags.NonPublic), all)));
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].IsByRef)
                    body.Add(Expression.Assign(parameters[i], Expression.Convert(
                        Expression.ArrayIndex(all, Expression.Constant(i)),
                        parameters[i].Type)));
            }
            if (invoke.ReturnType != typeof(void))
                body.Add(Expression.Convert(result, invoke.ReturnType));
            return Expression.Lambda(delegateType, Expression.Block(invoke.ReturnType,
                new[] { all, result }, body), parameters).Compile();
        }

        object CallOriginal(object[] all)
        {
            int offset = method.IsStatic ? 0 : 1;
            object[] arguments = all.Skip(offset).ToArray();
            bypass = method;
            try
            {
                return method.Invoke(method.IsStatic ? null : all[0],
                    BindingFlags.DoNotWrapExceptions, null, arguments, null);
            }
            finally
            {
                bypass = null;
                Array.Copy(arguments, 0, all, offset, arguments.Length);
            }
        }

        static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args,
            ref object __result)
        {
            if (bypass == __originalMethod)
            {
                bypass = null;
                return true;
            }
            __result = hooks[__originalMethod].Run(__instance, __args);
            return false;
        }

        static bool PrefixVoid(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object ignored = null;
            return Prefix(__originalMethod, __instance, __args, ref ignored);
        }

        object Run(object instance, object[] arguments)
        {
            List<object> all = new List<object> { original };
            if (!method.IsStatic) all.Add(instance);
            all.AddRange(arguments);
            object[] values = all.ToArray();
            object result = target.Method.Invoke(target.Target,
                BindingFlags.DoNotWrapExceptions, null, values, null);
            Array.Copy(values, values.Length - arguments.Length, arguments, 0, arguments.Length);
            return result;
        }

        public void Dispose()
        {
            if (hooks.TryGetValue(method, out Hook hook) && hook == this)
            {
                hooks.Remove(method);
                Patcher.Unpatch(method, prefix);
            }
        }
    }

    /// <summary>
    /// Runs the manipulator at once on the method's Cecil body, then makes the method run the
    /// edited body until Dispose.
    /// </summary>
    public class ILHook : IDisposable
    {
        static readonly Dictionary<MethodBase, ILHook> hooks = new Dictionary<MethodBase, ILHook>();
        static readonly MethodInfo transpiler = typeof(ILHook).GetMethod("Transpiler",
            BindingFlags.Static | BindingFlags.NonPublic);
        readonly MethodBase method;
        // Each entry is the index of an original instruction or an inserted CodeInstruction.
        readonly List<object> sequence = new List<object>();

        public ILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            method = from;
            using (ModuleDefinition module =
                ModuleDefinition.ReadModule(from.Module.Assembly.Location))
            {
                MethodDefinition definition =
                    (MethodDefinition)module.LookupToken(from.MetadataToken);
                List<Instruction> before = definition.Body.Instructions.ToList();
                ILContext context = new ILContext(definition);
                manipulator(context);
                foreach (Instruction instruction in definition.Body.Instructions)
                {
                    int index = before.IndexOf(instruction);
                    sequence.Add(index >= 0 ? index : context.Emitted[instruction]);
                }
            }
            hooks[from] = this;
            Hook.Patcher.Patch(from, transpiler: new HarmonyMethod(transpiler));
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
            MethodBase original)
        {
            List<CodeInstruction> codes = instructions.ToList();
            return hooks[original].sequence.Select(item => item is int index ?
                codes[index] : (CodeInstruction)item);
        }

        public void Dispose()
        {
            if (hooks.TryGetValue(method, out ILHook hook) && hook == this)
            {
                hooks.Remove(method);
                Hook.Patcher.Unpatch(method, transpiler);
            }
        }
    }
}

namespace MonoMod.Cil
{
    public enum MoveType
    {
        /// <summary>
        /// MonoMod's MoveType also has AfterLabel, which is missing here.
        /// </summary>
        Before,
        After
    }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public MethodDefinition Method { get; }
        // What each inserted Cecil instruction runs as in the patched method.
        internal readonly Dictionary<Instruction, CodeInstruction> Emitted =
            new Dictionary<Instruction, CodeInstruction>();

        internal ILContext(MethodDefinition method)
        {
            Method = method;
        }
    }

    public class ILCursor
    {
        static readonly Dictionary<string, System.Reflection.Emit.OpCode> opCodes =
            typeof(System.Reflection.Emit.OpCodes).GetFields()
            .Select(f => (System.Reflection.Emit.OpCode)f.GetValue(null))
            .ToDictionary(o => o.Name);
        readonly ILContext context;
        int index;

        public ILCursor(ILContext context)
        {
            this.context = context;
        }

        Mono.Collections.Generic.Collection<Instruction> Instructions
        {
            get { return context.Method.Body.Instructions; }
        }

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            for (int start = index; start + predicates.Length <= Instructions.Count; start++)
            {
                int matched = 0;
                while (matched < predicates.Length &&
                    predicates[matched](Instructions[start + matched]))
                    matched++;
                if (matched == predicates.Length)
                {
                    index = moveType == MoveType.After ? start + matched : start;
                    return true;
                }
            }
            return false;
        }

        public void Emit(OpCode opCode)
        {
            Insert(Instruction.Create(opCode), new CodeInstruction(opCodes[opCode.Name]));
        }

        public void EmitDelegate<T>(T callback) where T : Delegate
        {
            // The Cecil body gets a nop where MonoMod emits a call, so a later cursor search sees
            // a nop at this place; the patched method still runs the callback.
            Insert(Instruction.Create(OpCodes.Nop), CodeInstruction.CallClosure(callback));
        }

        void Insert(Instruction instruction, CodeInstruction code)
        {
            Instructions.Insert(index++, instruction);
            context.Emitted[instruction] = code;
        }
    }
}
