using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Caldaro.Core.Files
{
    /// <summary>
    /// Identity of one captured input: its full path, length, last write time and the lower-case
    /// hex SHA-256 of its bytes. Two identities are equal when all four agree (the path without
    /// regard to case, as on Windows), so the store can key jobs by the file they came from.
    /// </summary>
    public sealed class SourceIdentity : IEquatable<SourceIdentity>
    {
        public SourceIdentity(string path, long length, DateTime lastWriteUtc, string sha256)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A source path is required.", "path");
            NormalizedPath = Path.GetFullPath(path);
            Length = length;
            LastWriteUtc = lastWriteUtc;
            Sha256 = sha256;
        }

        public string NormalizedPath { get; private set; }
        public long Length { get; private set; }
        public DateTime LastWriteUtc { get; private set; }
        public string Sha256 { get; private set; }

        public static SourceIdentity FromContents(string path, DateTime lastWriteUtc, byte[] contents)
        {
            if (contents == null) throw new ArgumentNullException("contents");
            using (var stream = new MemoryStream(contents, false))
            {
                return new SourceIdentity(path, contents.Length, lastWriteUtc, ComputeSha256Hex(stream));
            }
        }

        public static string ComputeSha256Hex(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            using (var hash = SHA256.Create())
            {
                var builder = new StringBuilder(64);
                foreach (byte value in hash.ComputeHash(stream)) builder.Append(value.ToString("x2"));
                return builder.ToString();
            }
        }

        public bool Equals(SourceIdentity other)
        {
            // Write times are compared by ticks, so the same instant read back with another Kind
            // still matches.
            return other != null && Length == other.Length && LastWriteUtc.Ticks == other.LastWriteUtc.Ticks
                && string.Equals(NormalizedPath, other.NormalizedPath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Sha256, other.Sha256, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) { return Equals(obj as SourceIdentity); }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(NormalizedPath) ^ LastWriteUtc.Ticks.GetHashCode()
                ^ (Sha256 == null ? 0 : StringComparer.Ordinal.GetHashCode(Sha256));
        }
    }
}
