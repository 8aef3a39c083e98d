namespace Pancake.Modules.TransferSetting
{
    /// <summary>
    /// A group of settings that can be saved to and loaded from a settings bundle.
    /// </summary>
    public abstract class Base
    {
        public abstract string Name { get; }

        public abstract byte[] SaveToByteArray();

        public abstract void LoadFromByteArray(byte[] data);

        /// <summary>
        /// Loaded data take effect when Rhino and Grasshopper restart, unless a provider applies them at once.
        /// </summary>
        public virtual bool NeedRestart => true;
    }
}
