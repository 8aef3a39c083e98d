namespace Pancake.Utility
{
    public static class StringUtility
    {
        /// <summary>
        /// Characters that can be part of a (negative or decimal) number.
        /// </summary>
        public static bool IsNumericAndNegative(char c)
        {
            return char.IsDigit(c) || c == '-' || c == '.';
        }
    }
}
