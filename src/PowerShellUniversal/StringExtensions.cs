/*
 * Small string helpers for ordinal case-insensitive comparison and a non-empty check.
 */
using System;

namespace PowerShellUniversal
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoreCase(this string value, string other)
        {
            // Two null strings compare equal; null against any text gives false.
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsNotNullOrEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}
