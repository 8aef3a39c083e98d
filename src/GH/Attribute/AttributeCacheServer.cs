using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pancake.Interfaces;

namespace Pancake.GH.Attribute
{
    /// <summary>
    /// Pools attributes so one name, or one definition, always gives the same attribute object
    /// (and with it the index it resolved in the current export context).
    /// </summary>
    public static class AttributeCacheServer<TAttr, TVirt>
        where TAttr : LazyAttribute<TVirt>, new()
        where TVirt : class, IVirtualDefinition
    {
        private static readonly Dictionary<string, TAttr> ByName = new Dictionary<string, TAttr>();
        private static readonly ConditionalWeakTable<TVirt, TAttr> ByValue = new ConditionalWeakTable<TVirt, TAttr>();

        public static TAttr FromName(string name)
        {
            lock (ByName)
            {
                if (!ByName.TryGetValue(name, out var attr))
                {
                    attr = new TAttr { ReferenceIdentifier = name };
                    ByName[name] = attr;
                }

                return attr;
            }
        }

        public static TAttr FromValue(TVirt value)
        {
            return ByValue.GetValue(value, v => new TAttr { Value = v });
        }
    }
}
