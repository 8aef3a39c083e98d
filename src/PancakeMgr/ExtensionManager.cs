using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Pancake.PancakeMgr
{
    /// <summary>
    /// Keeps the Pancake extensions: the loaded assemblies that reference this one.
    /// </summary>
    internal class ExtensionManager
    {
        internal static ExtensionManager Default { get; private set; }

        internal List<Assembly> Extensions { get; }

        private ExtensionManager()
        {
            var own = typeof(ExtensionManager).Assembly;
            var ownName = own.GetName().Name;
            Extensions = System.AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a != own && a.GetReferencedAssemblies().Any(n => n.Name == ownName))
                .ToList();
        }

        public static void EnsureDefaultManager()
        {
            if (Default == null)
                Default = new ExtensionManager();
        }
    }
}
