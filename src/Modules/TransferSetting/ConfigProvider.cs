/*
 * Copies Pancake's settings file into a transfer bundle as raw bytes and writes such bytes back,
 * then has Config read the file again.
 */
using System.IO;
using Pancake.Dataset;

namespace Pancake.Modules.TransferSetting
{
    /// <summary>
    /// Pancake's own settings: its settings file, read again once loaded.
    /// </summary>
    public class ConfigProvider : Base
    {
        public override string Name => Strings.PancakeConfig;

        public override bool NeedRestart => false;

        /// <summary>
        /// A missing file gives an empty array, so saving still succeeds on a machine without
        /// settings.
        /// </summary>
        public override byte[] SaveToByteArray()
            => File.Exists(Config.SettingsFilePath) ? File.ReadAllBytes(Config.SettingsFilePath) : new byte[0];

        public override void LoadFromByteArray(byte[] data)
        {
            // The settings folder may not exist yet, and WriteAllBytes throws when the folder is
            // absent.
            Directory.CreateDirectory(Path.GetDirectoryName(Config.SettingsFilePath));
            File.WriteAllBytes(Config.SettingsFilePath, data);
            Config.Reload();
        }
    }
}
