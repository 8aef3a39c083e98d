namespace Pancake.PancakeMgr
{
    /// <summary>
    /// Keeps the Pancake extensions; created once the editor is up.
    /// </summary>
    internal class ExtensionManager
    {
        internal static ExtensionManager Default { get; private set; }

        public static void EnsureDefaultManager()
        {
            if (Default == null)
                Default = new ExtensionManager();
        }
    }
}
