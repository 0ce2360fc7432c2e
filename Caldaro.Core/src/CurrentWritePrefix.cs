using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace Caldaro.Core
{
    /// <summary>
    /// Recognises a torn AtomicFile write: a file that holds only the beginning of a document that
    /// the current serializer writes for T. Used by recovery to set interrupted temporary files
    /// aside instead of treating them as conflicting data.
    /// </summary>
    internal static class CurrentWritePrefix
    {
        /// <summary>
        /// With expected, the bytes must be a proper prefix of expected's serialized form. Without
        /// it, they must be the start of a compact JSON object whose members follow T's serialized
        /// order, whose schema_version (when complete) is schemaVersion, and which ends before its
        /// closing brace. An empty file is the shortest prefix.
        /// </summary>
        internal static bool IsTruncated<T>(string path, int schemaVersion, T expected)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (expected != null)
            {
                byte[] full = Serialization.ToJsonBytes(expected);
                return bytes.Length < full.Length && bytes.SequenceEqual(full.Take(bytes.Length));
            }
            if (bytes.Length == 0) return true;
            if (bytes[0] != '{') return false;
            string[] order = MemberOrder(typeof(T));
            int index = 1, member = -1;
            while (true)
            {
                if (index == bytes.Length) return true;
                if (index > 1)
                {
                    // After a member comes a comma, or the closing brace of a complete document.
                    if (bytes[index] != ',') return false;
                    if (++index == bytes.Length) return true;
                }
                string key;
                Scan keyScan = ScanString(bytes, ref index, out key);
                if (keyScan != Scan.Complete) return keyScan == Scan.Truncated;
                int position = Array.IndexOf(order, key, member + 1);
                if (position < 0) return false;
                member = position;
                if (index == bytes.Length) return true;
                if (bytes[index++] != ':') return false;
                int valueStart = index;
                Scan value = ScanValue(bytes, ref index);
                if (value != Scan.Complete) return value == Scan.Truncated;
                if (key == "schema_version" && Encoding.ASCII.GetString(bytes, valueStart, index - valueStart) != schemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)) return false;
            }
        }

        private enum Scan { Complete, Truncated, Invalid }

        /// <summary>
        /// DataContract order: members without an explicit Order first, then by Order; ties by
        /// name.
        /// </summary>
        private static string[] MemberOrder(Type type)
        {
            return type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(member => member.GetCustomAttributes(typeof(DataMemberAttribute), false).OfType<DataMemberAttribute>().SingleOrDefault())
                .Where(attribute => attribute != null)
                .OrderBy(attribute => attribute.Order).ThenBy(attribute => attribute.Name, StringComparer.Ordinal)
                .Select(attribute => attribute.Name).ToArray();
        }

        private static Scan ScanString(byte[] bytes, ref int index, out string value)
        {
            value = null;
            if (bytes[index] != '"') return Scan.Invalid;
            int start = ++index;
            while (index < bytes.Length)
            {
                if (bytes[index] == '\\') { index += 2; continue; }
                if (bytes[index] == '"')
                {
                    value = Encoding.UTF8.GetString(bytes, start, index - start);
                    index++;
                    return Scan.Complete;
                }
                index++;
            }
            return Scan.Truncated;
        }

        /// <summary>Skips one JSON value: a string, an object or array (nested), or a number or literal.</summary>
        private static Scan ScanValue(byte[] bytes, ref int index)
        {
            if (index == bytes.Length) return Scan.Truncated;
            byte first = bytes[index];
            if (first == '"') { string ignored; return ScanString(bytes, ref index, out ignored); }
            if (first == '{' || first == '[')
            {
                var closers = new Stack<byte>();
                while (index < bytes.Length)
                {
                    byte current = bytes[index];
                    if (current == '"') { string ignored; if (ScanString(bytes, ref index, out ignored) != Scan.Complete) return Scan.Truncated; continue; }
                    if (current == '{') closers.Push((byte)'}');
                    else if (current == '[') closers.Push((byte)']');
                    else if (current == '}' || current == ']')
                    {
                        if (closers.Count == 0 || closers.Pop() != current) return Scan.Invalid;
                        if (closers.Count == 0) { index++; return Scan.Complete; }
                    }
                    index++;
                }
                return Scan.Truncated;
            }
            int start = index;
            while (index < bytes.Length && bytes[index] != ',' && bytes[index] != '}') index++;
            if (index == start) return Scan.Invalid;
            // A number or literal runs to the next separator; one cut off by the end is a prefix.
            return index == bytes.Length ? Scan.Truncated : Scan.Complete;
        }
    }
}
