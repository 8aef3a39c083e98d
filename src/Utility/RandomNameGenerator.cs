/*
 * Joins two Random.Next values into a 64-bit id, high word then low, and formats it as 16
 * lowercase hex digits.
 */
using System;
using System.Globalization;

namespace Pancake.Utility
{
    internal static class RandomNameGenerator
    {
        private static readonly Random Rng = new Random();

        public static string Generate16() => GenerateUniqueRuntimeId().ToString("x16", CultureInfo.InvariantCulture);

        public static ulong GenerateUniqueRuntimeId()
            => (((ulong)(uint)Rng.Next()) << 32) | ((uint)Rng.Next());
    }
}
