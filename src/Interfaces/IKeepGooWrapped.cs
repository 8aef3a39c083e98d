namespace Pancake.Interfaces
{
    /// <summary>
    /// Goo that is handed on as it is, not as its ScriptVariable().
    /// </summary>
    public interface IKeepGooWrapped
    {
    }
}
