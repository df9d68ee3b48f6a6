/*
 * Extends lists with IsNullOrEmpty, which is true for null or a zero Count; the attribute tells
 * nullable analysis that a false result means the list is non-null.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server
{
    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T>? collection)
        {
            return collection == null || collection.Count == 0;
        }
    }
}
