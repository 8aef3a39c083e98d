using Rhino.Geometry;

using Grasshopper.Kernel;
using Grasshopper.GUI;

using Pancake.Interfaces;
using Pancake.Utility;

namespace Pancake.UI
{
    public enum GroupCriteria
    {
        ByComponent,
        ByGroup,
        ByCategory,
    }
    public enum SpecialEntryType
    {
        EmptyRow,       // The row that separates different entries
        MinorComponents,// The row `The other xx component(s)`
        Total,           // The row `Total: xx ms`
    }
    /// <summary>
    /// Entries are added between BeginVisualize and EndVisualize. AddEntryImage returns an index
    /// for the image that was added.
    /// </summary>
    public interface IFormPerformanceAnalyzer<TImage>
    {
        void BeginVisualize();
        void EndVisualize();
        bool FocusSelected { get; }
        GroupCriteria Grouping { get; }
        int AddEntryImage(TImage img);
        void AddEntry(PerformanceAnalyzerEntry entry);
        void AddSpecialEntry(SpecialEntryType type, PerformanceAnalyzerEntry entry);
    }
}
