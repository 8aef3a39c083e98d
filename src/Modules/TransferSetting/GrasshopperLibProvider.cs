using System.IO;
using System.IO.Compression;
using System.Linq;
using Grasshopper;

namespace Pancake.Modules.TransferSetting
{
    /// <summary>
    /// The files of Grasshopper's libraries folder (with its subfolders), packed as a zip.
    /// </summary>
    public class GrasshopperLibProvider : Base
    {
        public override string Name => Strings.GHLibraries;

        public override byte[] SaveToByteArray()
        {
            var folder = Folders.DefaultAssemblyFolder;
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                    foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                        zip.CreateEntryFromFile(file, file.Substring(folder.Length).Replace(Path.DirectorySeparatorChar, '/'));
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Nothing is written when any of the files already exists in the libraries folder.
        /// </summary>
        public override void LoadFromByteArray(byte[] data)
        {
            var folder = Folders.DefaultAssemblyFolder;
            using (var zip = new ZipArchive(new MemoryStream(data)))
            {
                if (zip.Entries.Any(entry => File.Exists(Path.Combine(folder, entry.FullName))))
                    throw new IOException(Strings.GrasshopperLibProvider_LoadFromByteArray_CannotOverride);
                zip.ExtractToDirectory(folder);
            }
        }
    }
}
