using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;

namespace Pancake.Helper
{
    /// <summary>
    /// Components and their older equivalents. The rules are the upgraders of this assembly read
    /// backwards: an upgrader's target goes back to what it upgrades from.
    /// </summary>
    internal static class DowngradeTable
    {
        private static Dictionary<Guid, Guid> _rules;

        private static Dictionary<Guid, Guid> Rules
        {
            get
            {
                if (_rules != null) return _rules;
                _rules = new Dictionary<Guid, Guid>();
                foreach (var type in typeof(DowngradeTable).Assembly.GetTypes()
                             .Where(t => !t.IsAbstract && typeof(IGH_UpgradeObject).IsAssignableFrom(t)))
                {
                    var upgrader = (IGH_UpgradeObject)Activator.CreateInstance(type);
                    _rules[upgrader.UpgradeTo] = upgrader.UpgradeFrom;
                }
                return _rules;
            }
        }

        /// <summary>
        /// Guid.Empty when the component has no older equivalent.
        /// </summary>
        public static Guid QueryRule(Guid componentGuid)
        {
            return Rules.TryGetValue(componentGuid, out var target) ? target : Guid.Empty;
        }

        /// <summary>
        /// Components that need more than a swap; no such rule is known, so always null.
        /// </summary>
        public static Func<IGH_ActiveObject, IGH_DocumentObject> QuerySpecialRule(Guid componentGuid)
        {
            return null;
        }
    }
}
