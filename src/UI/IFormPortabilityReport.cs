/*
 * Contract for the portability report window: the ids of the selected objects, the current
 * results, and a refresh after results change.
 */
using System;
using System.Collections.Generic;

using Pancake.Modules.PortabilityChecker;

namespace Pancake.UI
{
    public interface IFormPortabilityReport
    {
        IEnumerable<Guid> SelectedObjects { get; }
        void RefreshContent();
        ResultEntry[] Results { get; }
    }
}
