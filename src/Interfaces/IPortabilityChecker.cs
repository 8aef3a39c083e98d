/*
 * Declares two contracts for the portability checker. One is a named configuration that lists its
 * checkers and can be hidden. The other is an ordered button action with enabling rules, run
 * against the report form and the selected entry.
 */
using System.Collections.Generic;

using Rhino;
using Rhino.Geometry;

using Grasshopper.Kernel;

using Pancake.Modules.PortabilityChecker;
using Pancake.UI;
using Pancake.Utility;

namespace Pancake.Interfaces
{
    public interface IPortabilityCheckerConfiguration
    {
        string Name { get; }
        IEnumerable<Base> Checkers { get; }
        bool Hidden { get; }
    }

}
namespace Pancake.Modules.PortabilityCheckerActions
{
    public interface IPortabilityCheckerAction
    {
        int Order { get; }
        /// <summary>
        /// Decides from the whole result set, while the next member decides from the one selected
        /// entry.
        /// </summary>
        bool ShouldEnable(ResultEntry[] entries);
        bool ShouldEnableOnSelection(ResultEntry entry);
        bool SelectionNotRequired { get; }
        void DoAction(Pancake.UI.IFormPortabilityReport form, ResultEntry selectedEntry);
        string ButtonText { get; }
    }

}
