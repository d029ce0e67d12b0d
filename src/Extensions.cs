/*
 * Adds a Replace overload for strings that swaps every occurrence of a value, matched with a
 * chosen StringComparison such as case-insensitive matching.
 */
using System;

namespace CoreUpdater
{
    public static class Extensions
    {
        public static string Replace(this string originalString, string oldValue, string newValue, StringComparison comparisonType)
        {
            var startIndex = 0;
            while (true)
            {
                startIndex = originalString.IndexOf(oldValue, startIndex, comparisonType);
                if (startIndex == -1)
                    break;

                originalString = originalString.Substring(0, startIndex) + newValue + originalString.Substring(startIndex + oldValue.Length);

                // Searching resumes after the inserted text, so text that contains oldValue is not
                // matched again: replacing "a" with "aa" in "a" gives "aa" and stops.
                startIndex += newValue.Length;
            }

            return originalString;
        }
    }
}
