/*
 * Holds one finding, made only through the static factories, whose private setters leave it
 * unchanged afterwards; FromDesc entries carry no object and no file.
 */
using System;
using System.IO;
using Grasshopper.Kernel;

namespace Pancake.Modules.PortabilityChecker
{
    /// <summary>
    /// One line of the portability report: a document object, a described item or a file.
    /// </summary>
    public class ResultEntry
    {
        public string Section { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public IGH_DocumentObject Object { get; private set; }
        public string FilePath { get; private set; }

        /// <summary>
        /// Guid.Empty for entries made by FromDesc or FromFile.
        /// </summary>
        public Guid ObjectId => Object?.InstanceGuid ?? Guid.Empty;

        /// <summary>
        /// Reads obj.Name, so obj must not be null here.
        /// </summary>
        public static ResultEntry FromObject(string section, IGH_DocumentObject obj, string description = null)
            => FromObject(section, obj.Name, obj, description);

        public static ResultEntry FromObject(string section, string name, IGH_DocumentObject obj, string description)
            => new ResultEntry { Section = section, Name = name, Object = obj, Description = description ?? "" };

        /// <summary>
        /// A null description becomes "", as in FromObject.
        /// </summary>
        public static ResultEntry FromDesc(string section, string name, string description)
            => new ResultEntry { Section = section, Name = name, Description = description ?? "" };

        /// <summary>
        /// The name is the file name and the description the full path: a path ending in
        /// "lib\a.dll" gives the name "a.dll".
        /// </summary>
        public static ResultEntry FromFile(string section, string path)
            => new ResultEntry { Section = section, Name = Path.GetFileName(path), Description = path, FilePath = path };
    }
}
