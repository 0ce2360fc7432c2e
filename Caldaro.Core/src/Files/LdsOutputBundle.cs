using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Caldaro.Core.Jobs;
using Caldaro.Core.Network;

namespace Caldaro.Core.Files
{
    /// <summary>
    /// The frozen request of an LDS job and the layout of its result bundle.
    ///
    /// Result bundle (application/zip): 1 to 16 top-level entries, no folders, each named
    /// "JOB.format" where JOB is the job's stem and format is 1 to 16 lower-case ASCII letters or
    /// digits. One entry is "JOB.lds": the calculated LDS, UTF-8 text whose JOB record names the
    /// same job. All entries together hold at most 64 MiB. Every entry is published into the output
    /// folder under its own name.
    /// </summary>
    internal static class LdsOutputBundle
    {
        internal const int MaximumEntries = 16;
        internal const long MaximumBundleBytes = 64L * 1024 * 1024;

        /// <summary>Reads the record's canonical request back; only the exact members are accepted.</summary>
        internal static PlatformLdsInput ReadInput(JobRecord record)
        {
            if (record == null || string.IsNullOrEmpty(record.CanonicalRequest)) throw new InvalidDataException("The job has no frozen request.");
            byte[] bytes = Encoding.UTF8.GetBytes(record.CanonicalRequest);
            Serialization.ValidateExactTopLevelObjectKeys<PlatformLdsInput>(bytes);
            PlatformLdsInput input = Serialization.FromJsonBytes<PlatformLdsInput>(bytes);
            if (string.IsNullOrEmpty(input.Lds) || string.IsNullOrEmpty(input.OutputStem)) throw new InvalidDataException("The frozen request is incomplete.");
            return input;
        }

        /// <summary>
        /// The stem is a full output path ending in a portable JOB name; on Windows its folder must
        /// pass the output folder rules and its longest delivery file, the temporary one, must fit
        /// under MAX_PATH.
        /// </summary>
        internal static void ValidateOutputStem(string outputStem, Guid jobId)
        {
            if (jobId == Guid.Empty || string.IsNullOrEmpty(outputStem) || !Path.IsPathRooted(outputStem)
                || !string.Equals(Path.GetFullPath(outputStem), outputStem, StringComparison.Ordinal)
                || !LdsJobName.IsPortableStem(Path.GetFileName(outputStem)) || string.IsNullOrEmpty(Path.GetDirectoryName(outputStem)))
                throw new InvalidDataException("The output stem cannot form a delivery path.");
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                WorkPathPolicy.ValidateWindowsFolderPath(Path.GetDirectoryName(outputStem), true);
                if (TemporaryPath(outputStem + "." + new string('x', 16), jobId).Length > WorkPathPolicy.MaximumPathLength)
                    throw new InvalidDataException("The output stem leaves no room for delivery files.");
            }
        }

        /// <summary>Where a delivery file is written before it is moved to its final name.</summary>
        internal static string TemporaryPath(string finalPath, Guid jobId)
        {
            return finalPath + "." + jobId.ToString("N") + ".tmp";
        }

        internal static string StemName(JobRecord record)
        {
            return Path.GetFileName(ReadInput(record).OutputStem);
        }

        internal static void Validate(Stream bundle, string stemName)
        {
            ReadEntries(bundle, stemName);
        }

        /// <summary>Checks the bundle against the layout above and returns its entries by name.</summary>
        internal static IList<KeyValuePair<string, byte[]>> ReadEntries(Stream bundle, string stemName)
        {
            if (bundle == null || !LdsJobName.IsPortableStem(stemName)) throw new InvalidDataException("The result bundle has no job stem.");
            var entries = new List<KeyValuePair<string, byte[]>>();
            long total = 0;
            using (var archive = new ZipArchive(bundle, ZipArchiveMode.Read, true))
            {
                if (archive.Entries.Count < 1 || archive.Entries.Count > MaximumEntries) throw new InvalidDataException("The result bundle must hold 1 to 16 files.");
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string format = entry.FullName.StartsWith(stemName + ".", StringComparison.Ordinal) ? entry.FullName.Substring(stemName.Length + 1) : "";
                    if (format.Length < 1 || format.Length > 16 || !format.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                        || entries.Any(item => string.Equals(item.Key, entry.FullName, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidDataException("The result bundle holds a file that does not belong to this job.");
                    using (Stream content = entry.Open())
                    using (var copy = new MemoryStream())
                    {
                        // The declared size is not trusted: reading stops as soon as the bundle
                        // grows past its limit.
                        var buffer = new byte[81920];
                        int read;
                        while ((read = content.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            total += read;
                            if (total > MaximumBundleBytes) throw new InvalidDataException("The result bundle is too large.");
                            copy.Write(buffer, 0, read);
                        }
                        entries.Add(new KeyValuePair<string, byte[]>(entry.FullName, copy.ToArray()));
                    }
                }
            }
            byte[] lds = entries.Where(item => item.Key == stemName + ".lds").Select(item => item.Value).SingleOrDefault();
            InputParseResult parsed = lds == null ? null : new InputParser().Parse(lds);
            string ignored;
            if (parsed == null || !parsed.Success || LdsJobName.Read(parsed.Text, out ignored) != stemName)
                throw new InvalidDataException("The result bundle has no LDS for this job.");
            return entries;
        }
    }
}
