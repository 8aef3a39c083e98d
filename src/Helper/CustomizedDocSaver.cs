using GH_IO.Serialization;
using Grasshopper.Kernel;

namespace Pancake.Helper
{
    internal static class CustomizedDocSaver
    {
        /// <summary>
        /// Last-resort save: writes the document into an archive by itself, without GH_DocumentIO.
        /// </summary>
        public static void CatastrophicSave(GH_Document doc, string path)
        {
            var archive = new GH_Archive();
            if (!doc.Write(archive.CreateTopLevelNode("Definition"))) return;
            archive.WriteToFile(path, true, false);
        }
    }
}
