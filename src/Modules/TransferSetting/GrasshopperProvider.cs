using System.IO;
using Grasshopper;

namespace Pancake.Modules.TransferSetting
{
    /// <summary>
    /// Grasshopper's settings: its kernel settings file, which Grasshopper reads when it starts.
    /// </summary>
    public class GrasshopperProvider : Base
    {
        private static string SettingsFile => Path.Combine(Folders.SettingsFolder, "grasshopper_kernel.xml");

        public override string Name => Strings.GHSettings;

        public override byte[] SaveToByteArray() => File.Exists(SettingsFile) ? File.ReadAllBytes(SettingsFile) : new byte[0];

        public override void LoadFromByteArray(byte[] data) => File.WriteAllBytes(SettingsFile, data);
    }
}
