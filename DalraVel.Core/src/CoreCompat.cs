/*
 * Compatibility helpers for older runtimes: a culture-aware string Contains, a char Split that can
 * trim and drop empty parts, a relative path built through Uri, and a null check that throws the
 * system exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DalraVel.Core
{
    // Small helpers that paper over API differences between .NET Framework 4.8 and modern .NET.

    internal static class FrameworkPolyfills
    {
        internal const StringSplitOptions TrimEntries = (StringSplitOptions)2;

        internal static bool Contains(this string value, string other, StringComparison comparison)
        {
            return value.IndexOf(other, comparison) >= 0;
        }

        internal static string[] Split(this string value, char separator, StringSplitOptions options)
        {
            bool trim = (options & TrimEntries) != 0;
            bool removeEmpty = (options & StringSplitOptions.RemoveEmptyEntries) != 0;
            string[] raw = value.Split(separator);
            var parts = new List<string>(raw.Length);
            foreach (string item in raw)
            {
                // Trimming comes before the empty check, so "a, ,b" split on ',' with both flags
                // gives "a" and "b".
                string part = trim ? item.Trim() : item;
                if (removeEmpty && part.Length == 0)
                {
                    continue;
                }

                parts.Add(part);
            }

            return parts.ToArray();
        }
    }

    internal static class FrameworkPath
    {
        internal static string GetRelativePath(string relativeTo, string path)
        {
            string basePath = Path.GetFullPath(relativeTo);
            // Without the trailing separator, MakeRelativeUri treats the last folder as a file
            // name and the result gains that folder's name.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath = basePath + Path.DirectorySeparatorChar;
            }

            Uri baseUri = new Uri(basePath);
            Uri fileUri = new Uri(Path.GetFullPath(path));
            if (baseUri.Scheme != fileUri.Scheme)
            {
                return path;
            }

            // MakeRelativeUri escapes characters such as spaces and uses forward slashes; both are
            // undone here.
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fileUri).ToString())
                .Replace('/', Path.DirectorySeparatorChar);
        }
    }

    /// <summary>
    /// Inside this namespace this class hides the system type of the same name, which is why the
    /// throw below names it in full.
    /// </summary>
    internal static class ArgumentNullException
    {
        internal static void ThrowIfNull(object? argument, string? paramName = null)
        {
            if (argument == null)
            {
                throw new System.ArgumentNullException(paramName);
            }
        }
    }
}
