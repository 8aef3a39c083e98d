namespace Pancake.Modules.TransferSetting
{
    /// <summary>
    /// A group of settings that can be saved to and loaded from a settings bundle.
    /// </summary>
    public abstract class Base
    {
        public abstract string Name { get; }
    }
}
