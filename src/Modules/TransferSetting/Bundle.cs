using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Pancake.Modules.TransferSetting
{
    /// <summary>
    /// A settings bundle: a zip file with one entry per provider, named by the provider's type, holding its data.
    /// </summary>
    internal static class Bundle
    {
        public static void Save(string path, IEnumerable<Base> providers)
        {
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                foreach (var provider in providers)
                {
                    var data = provider.SaveToByteArray();
                    using (var stream = zip.CreateEntry(provider.GetType().FullName).Open())
                        stream.Write(data, 0, data.Length);
                }
        }

        /// <summary>
        /// Loads each provider's entry found in the bundle. Returns true when Rhino and Grasshopper must restart
        /// to apply what was loaded.
        /// </summary>
        public static bool Load(string path, IEnumerable<Base> providers)
        {
            var restart = false;
            using (var zip = ZipFile.OpenRead(path))
                foreach (var provider in providers)
                {
                    var entry = zip.GetEntry(provider.GetType().FullName);
                    if (entry == null) continue;
                    using (var stream = entry.Open())
                    using (var data = new MemoryStream())
                    {
                        stream.CopyTo(data);
                        provider.LoadFromByteArray(data.ToArray());
                    }
                    restart |= provider.NeedRestart;
                }
            return restart;
        }
    }
}
