/*
 * Provides a first-match search over any sequence, used by the main window to find the player
 * executable. A null source or predicate, or no match, yields the element type's default.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Updater.Extensions
{
    internal static class AsyncEnumerableEx
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static T FirstOrDefaultEnumerable<T>(this IEnumerable<T> source,
            Func<T, bool> predicate)
        {
            if (source == null || predicate == null)
                return default;

            foreach (var item in source)
            {
                if (predicate(item))
                    return item;
            }

            return default;
        }
    }
}
