namespace Pancake.Helper
{
    /// <summary>
    /// Imported with <c>using static</c> by the Export As component, which uses none of it yet.
    /// </summary>
    public static class FileFormatResolver
    {
    }
}
