using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Pancake.Utility
{
    /// <summary>
    /// Reaches members by name, including non-public ones declared on base classes ("foreign"
    /// members of host types). A missing member gives null or false. A <c>publicOnly</c> flag
    /// limits the search to public members.
    /// </summary>
    internal static class ReflectionHelper
    {
        const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        static BindingFlags Flags(bool publicOnly) => publicOnly ? AnyMember & ~BindingFlags.NonPublic : AnyMember;

        static IEnumerable<Type> SelfAndBases(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
                yield return t;
        }

        /// <summary>
        /// With no parameter types given, the first method of that name is taken.
        /// </summary>
        public static MethodInfo GetForeignMethod(Type type, string name, bool publicOnly, params Type[] parameterTypes)
        {
            foreach (var t in SelfAndBases(type))
            {
                var method = parameterTypes.Length == 0
                    ? t.GetMethods(Flags(publicOnly)).FirstOrDefault(m => m.Name == name)
                    : t.GetMethod(name, Flags(publicOnly), null, parameterTypes, null);
                if (method != null) return method;
            }
            return null;
        }

        public static bool IsForeignMethodAvailable(Type type, string name, bool publicOnly)
            => GetForeignMethod(type, name, publicOnly) != null;

        public static PropertyInfo GetPropertyInternal(Type type, string name, bool publicOnly)
        {
            foreach (var t in SelfAndBases(type))
            {
                var property = t.GetProperty(name, Flags(publicOnly));
                if (property != null) return property;
            }
            return null;
        }

        public static object GetProperty(this object target, string name, bool publicOnly)
            => target == null ? null : GetPropertyInternal(target.GetType(), name, publicOnly)?.GetValue(target);

        public static object GetField(object target, string name)
        {
            if (target == null) return null;
            foreach (var t in SelfAndBases(target.GetType()))
            {
                var field = t.GetField(name, AnyMember);
                if (field != null) return field.GetValue(target);
            }
            return null;
        }

        /// <summary>
        /// Calls the method of that name taking as many arguments as given; a static method is
        /// called on the type of <paramref name="target"/>, or on <paramref name="target"/> itself
        /// when it is a <see cref="Type"/>. Null when there is no such method.
        /// </summary>
        public static object InvokeForeignMethod(object target, string name, object[] args, bool publicOnly = false, bool isStatic = false)
        {
            var type = isStatic && target is Type t ? t : target.GetType();
            var method = SelfAndBases(type)
                .SelectMany(x => x.GetMethods(Flags(publicOnly)))
                .FirstOrDefault(m => m.Name == name && m.IsStatic == isStatic && m.GetParameters().Length == args.Length);
            return method?.Invoke(isStatic ? null : target, args);
        }

        /// <summary>
        /// Whether <paramref name="toCheck"/> is, or derives from, <paramref name="generic"/>; an
        /// open generic type matches any of its constructions.
        /// </summary>
        public static bool IsSubclassOfRawGeneric(this Type generic, Type toCheck)
        {
            foreach (var t in SelfAndBases(toCheck))
            {
                var current = t.IsGenericType ? t.GetGenericTypeDefinition() : t;
                if (current == generic || t == generic) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the branch table inside a <see cref="GH_Structure{T}"/>; null when it cannot be
        /// found.
        /// </summary>
        public static Func<GH_Structure<T>, SortedList<GH_Path, List<T>>> BuildStructureInternalAccessor<T>() where T : IGH_Goo
        {
            var fields = typeof(GH_Structure<T>).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            var field = fields.FirstOrDefault(f => f.Name == "m_data" && f.FieldType == typeof(SortedList<GH_Path, List<T>>))
                        ?? fields.FirstOrDefault(f => f.FieldType == typeof(SortedList<GH_Path, List<T>>));
            if (field == null) return null;
            return structure => (SortedList<GH_Path, List<T>>)field.GetValue(structure);
        }
    }
}
