namespace Pancake.UI
{
    /// <summary>
    /// One row of the performance analyzer (see IFormPerformanceAnalyzer).
    /// </summary>
    public class PerformanceAnalyzerEntry
    {
    }
}
