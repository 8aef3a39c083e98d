/*
 * Maps a parameter name to its index and reports how many parameters exist.
 */
namespace Pancake.Interfaces
{
    public interface IMappedIndex
    {
        int ExistingParamCount { get; }
        int GetIndexByName(string name);
    }
}
