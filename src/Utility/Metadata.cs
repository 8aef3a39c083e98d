/*
 * Creates the type-based "metadata" module manager on first access, then reuses it.
 */
using Pancake.Modules;
using Pancake.Modules.MetadataStorage;

namespace Pancake.Utility
{
    public static class Metadata
    {
        private static ModuleManagerTypeBased<Base> _manager;
        public static ModuleManagerTypeBased<Base> Manager => _manager ?? (_manager = ModuleUtility.GetManagerTypeBased<Base>("metadata"));
    }
}
