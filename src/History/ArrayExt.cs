/*
 * Finds where one array first appears as a contiguous run inside another, comparing elements with
 * CompareTo, and returns that start index or -1; it is used to find byte markers in raw data.
 */
using System;

namespace Client.History
{
    internal static class ArrayExt
    {
        public static long IndexOf<T>(this T[] obj, T[] seq)
            where T : IComparable
        {	
            int i = 0, m=0, n = 0;

            while (i < obj.Length)
            {
                m = i;
                for (; i < obj.Length && n < seq.Length && obj[i].CompareTo(seq[n]) == 0; i++, n++);
                if (n == seq.Length)
                {
                    return m;
                }
                else
                {
                    // Restart one past the last start so that overlapping candidates are still
                    // tried.
                    i = m + 1;
                    n = 0;
                }
            }

            return -1;
        }
    }
}
