using System.Collections.Generic;
using Grasshopper.Kernel;

namespace Pancake.Modules.PortabilityChecker
{
    /// <summary>
    /// A portability checker: looks through a document and returns what may not work elsewhere.
    /// </summary>
    public abstract class Base
    {
        public abstract string Name { get; }

        public virtual bool InternalModule => false;

        public abstract string GetSectionName();

        public abstract IEnumerable<ResultEntry> AnalyzeDocument(GH_Document doc);
    }
}
