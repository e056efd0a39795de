// Stand-in for MonoMod: ModInterop, DynamicData, and a Hook that hands its detour on to Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.ModInterop
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ModExportNameAttribute : Attribute
    {
        public string Name;

        public ModExportNameAttribute(string name)
        {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ModImportNameAttribute : Attribute
    {
        public string Name;

        public ModImportNameAttribute(string name)
        {
            Name = name;
        }
    }

    public static class ModInteropManager
    {
        private static readonly Dictionary<string, MethodInfo> exports = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// An export type registers its public static methods under its name; an import type gets
        /// each public static delegate field set to the registered method of the same name, or null.
        /// </summary>
        public static void ModInterop(this Type type)
        {
            string exportName = type.GetCustomAttribute<ModExportNameAttribute>()?.Name;
            string importName = type.GetCustomAttribute<ModImportNameAttribute>()?.Name;
            foreach (MethodInfo method in exportName == null ? new MethodInfo[0] : type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                exports[exportName + "." + method.Name] = method;
            }
            foreach (FieldInfo field in importName == null ? new FieldInfo[0] : type.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                field.SetValue(null, exports.TryGetValue(importName + "." + field.Name, out MethodInfo method) ? method.CreateDelegate(field.FieldType) : null);
            }
        }
    }
}

namespace MonoMod.Utils
{
    /// <summary>
    /// Reaches the fields, properties and methods, public or not, of an object's type and bases.
    /// </summary>
    public class DynamicData
    {
        private readonly object target;

        private DynamicData(object target)
        {
            this.target = target;
        }

        public static DynamicData For(object obj) => new DynamicData(obj);

        private MemberInfo Find(string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MemberInfo[] members = type.GetMember(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (members.Length > 0)
                {
                    return members[0];
                }
            }
            // An unknown name throws in this stub. MonoMod's DynamicData instead keeps values set
            // under names the type lacks in its own table.
            throw new MissingMemberException(target.GetType().Name, name);
        }

        public T Get<T>(string name)
        {
            MemberInfo member = Find(name);
            return (T)(member is FieldInfo field ? field.GetValue(target) : ((PropertyInfo)member).GetValue(target));
        }

        public void Set(string name, object value)
        {
            MemberInfo member = Find(name);
            if (member is FieldInfo field)
            {
                field.SetValue(target, value);
            }
            else
            {
                ((PropertyInfo)member).SetValue(target, value);
            }
        }

        public object Invoke(string name, params object[] args) => ((MethodInfo)Find(name)).Invoke(target, args);
    }
}

namespace MonoMod.RuntimeDetour
{
    public interface IDetour : IDisposable
    {
    }

    /// <summary>
    /// Every call of `from` goes to `to`, with an orig delegate (the type of to's first parameter)
    /// that runs the original, then the instance, then the arguments.
    /// </summary>
    public class Hook : IDetour
    {
        private static readonly Dictionary<MethodBase, Hook> hooks = new Dictionary<MethodBase, Hook>();
        private readonly Harmony harmony = new Harmony("Hook." + Guid.NewGuid());
        private readonly MethodBase from;
        private readonly MethodInfo to;
        private readonly Delegate orig;
        private bool runningOrig;

        public Hook(MethodBase from, MethodInfo to)
        {
            this.from = from;
            this.to = to;
            Type origType = to.GetParameters()[0].ParameterType;
            ParameterExpression[] args = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            MethodInfo runOrig = typeof(Hook).GetMethod(nameof(RunOrig), BindingFlags.NonPublic | BindingFlags.Instance);
            orig = Expression.Lambda(origType, Expression.Call(Expression.Constant(this), runOrig,
                Expression.NewArrayInit(typeof(object), args.Select(a => Expression.Convert(a, typeof(object))))), args).Compile();
            // A second Hook on the same method replaces this entry in the table; MonoMod chains
            // several hooks on one method so that each runs.
            hooks[from] = this;
            harmony.Patch(from, prefix: new HarmonyMethod(typeof(Hook).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private object RunOrig(object[] args)
        {
            runningOrig = true;
            try
            {
                return from.Invoke(args[0], args.Skip(1).ToArray());
            }
            finally
            {
                runningOrig = false;
            }
        }

        // Harmony's prefix for every hooked method: false skips the original.
        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            Hook hook = hooks[__originalMethod];
            if (hook.runningOrig)
            {
                return true;
            }
            // The value returned by to is dropped and __result is not set, so a hooked method with
            // a return value gives its default. MonoMod's Hook returns what to returns.
            hook.to.Invoke(null, new[] { hook.orig, __instance }.Concat(__args).ToArray());
            return false;
        }

        public void Dispose()
        {
            harmony.Unpatch(from, HarmonyPatchType.All, harmony.Id);
            hooks.Remove(from);
        }
    }
}
