/*
 * Keeps a durable activity log split by day under a logs subfolder of the given data directory.
 * Writers build each entry as five tab-separated fields, sanitized to fixed length limits, and
 * append it to the file for the entry's UTC date. Readers and the pruner walk the files in name
 * order through Visit, which accepts a line only if it parses and its timestamp falls on the date
 * in the file name. ReadPage counts and then pages the entries newer than a 24-hour cutoff, and
 * TryPrune rewrites or deletes older files. One lock serializes all of these within an instance,
 * and file and encoding failures become return values rather than thrown exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Caldaro.Core.Runtime
{
    /// <summary>
    /// Appends tab-separated lines to one file per UTC day, named caldaro-yyyyMMdd.log, and reads
    /// back only entries from the last 24 hours.
    /// </summary>
    public sealed class ActivityLog
    {
        /// <summary>
        /// Upper bound on characters kept per line when reading, also used as the buffer size for
        /// the reader, writer and append stream. Written lines stay well below it: a 28-character
        /// round-trip timestamp, four tabs and fields capped at 32+36+64+512 give at most 676
        /// characters.
        /// </summary>
        private const int MaximumLineCharacters = 4096;
        /// <summary>
        /// No byte-order mark is written, and throwOnInvalidBytes is true. Malformed bytes on read
        /// raise DecoderFallbackException and unpaired surrogates on write raise
        /// EncoderFallbackException, and both are caught as file failures.
        /// </summary>
        private static readonly UTF8Encoding Utf8WithoutBom = new UTF8Encoding(false, true);
        private readonly string logsDirectory;
        private readonly IClock clock;
        /// <summary>
        /// Serializes writes, reads and pruning on this instance, so a page is never counted and
        /// collected while a line is being appended or a file replaced.
        /// </summary>
        private readonly object gate = new object();

        public ActivityLog(string localDataDirectory)
            : this(localDataDirectory, new SystemClock())
        {
        }

        /// <summary>
        /// The clock is checked before the directory. The directory is made absolute once, against
        /// the working directory at construction, and the logs subfolder is only created on the
        /// first write.
        /// </summary>
        internal ActivityLog(string localDataDirectory, IClock clock)
        {
            this.clock = clock ?? throw new ArgumentNullException("clock");
            if (string.IsNullOrWhiteSpace(localDataDirectory)) throw new ArgumentException("A local data directory is required.", "localDataDirectory");
            logsDirectory = Path.Combine(Path.GetFullPath(localDataDirectory), "logs");
        }

        /// <summary>
        /// A missing job ID becomes an empty field, and a present one is written in the hyphenated
        /// D form, whose 36 characters exactly fill the job field's limit. I/O, access or encoding
        /// failures return false with a message, but a null activity still throws.
        /// </summary>
        public bool TryWrite(ActivityEventArgs activity, out string failureMessage)
        {
            if (activity == null) throw new ArgumentNullException("activity");
            return TryWriteLine(activity.TimestampUtc, activity.Severity.ToString(),
                activity.JobId.HasValue ? activity.JobId.Value.ToString("D") : string.Empty,
                activity.Status, activity.Message, out failureMessage);
        }

        /// <summary>
        /// Records a status change as an Information entry with no job ID and the state name in the
        /// status field, so it reads back as an ordinary activity entry. The timestamp is passed in
        /// because StatusChangedEventArgs carries none.
        /// </summary>
        public bool TryWrite(StatusChangedEventArgs status, DateTime timestampUtc, out string failureMessage)
        {
            if (status == null) throw new ArgumentNullException("status");
            return TryWriteLine(timestampUtc, "Information", string.Empty, status.State.ToString(), status.Message, out failureMessage);
        }

        /// <summary>
        /// Returns up to maximumEntries of the newest entries from the last 24 hours, oldest first:
        /// ReadPage at offset 0 yields the newest page newest-first, and this reverses it. The
        /// page's Unavailable flag is not passed on, so a read failure shows up only as fewer or no
        /// entries.
        /// </summary>
        public IReadOnlyList<ActivityEventArgs> ReadRecent(int maximumEntries)
        {
            if (maximumEntries < 1 || maximumEntries > 200) throw new ArgumentOutOfRangeException("maximumEntries");
            return ReadPage(0, maximumEntries).Entries.Reverse().ToArray();
        }

        /// <summary>
        /// Pages from the newest end: offset 0 is the newest pageSize entries, listed newest first.
        /// Two passes run under the lock, one counting in-window entries and one collecting the
        /// slice, so both see the same files. Any rejected line or file failure sets Unavailable,
        /// and a failure part-way leaves Entries empty.
        /// </summary>
        internal ActivityPage ReadPage(int offset, int pageSize)
        {
            if (offset < 0 || pageSize < 1 || pageSize > 200) throw new ArgumentOutOfRangeException("offset");
            lock (gate)
            {
                ActivityPage result = new ActivityPage();
                try
                {
                    DateTime now = clock.UtcNow;
                    // Entries older than exactly 24 hours before now are excluded, even when they
                    // share a file with newer ones.
                    DateTime cutoff = now.AddHours(-24);
                    // Only files dated on or after the cutoff's calendar day can hold entries
                    // newer than the cutoff. Names sort ordinally, and the yyyyMMdd form makes
                    // that order oldest day first.
                    string[] paths = LogPaths()
                        .Where(path => { DateTime? date = FileDate(path); return date.HasValue && date.Value >= cutoff.Date; })
                        .ToArray();
                    foreach (string path in paths)
                    {
                        Visit(path, (line, item) =>
                        {
                            if (item.TimestampUtc >= cutoff) result.Total++;
                        }, () => result.Unavailable = true);
                    }
                    // Clamps the offset to the start of the last page. Example: Total 45 and
                    // pageSize 20 give a last page start of (44 / 20) * 20 = 40, so an offset of
                    // 100 becomes 40.
                    result.Offset = result.Total == 0 ? 0 : Math.Min(offset, ((result.Total - 1) / pageSize) * pageSize);
                    // from and until are indexes of in-window entries in file order, oldest first.
                    // With Total 45 and pageSize 20, offset 0 gives 25 to 45 (the newest 20), and
                    // offset 40 gives 0 to 5.
                    int from = Math.Max(0, result.Total - result.Offset - pageSize);
                    int until = result.Total - result.Offset;
                    List<ActivityEventArgs> entries = new List<ActivityEventArgs>(pageSize);
                    int index = 0;
                    foreach (string path in paths)
                    {
                        Visit(path, (line, item) =>
                        {
                            // Entries outside the window get no index, matching how the first pass
                            // counted them.
                            if (item.TimestampUtc < cutoff) return;
                            if (index >= from && index < until) entries.Add(item);
                            index++;
                        }, () => result.Unavailable = true);
                    }
                    // File order is oldest first, so reversing puts the newest entry at index 0.
                    entries.Reverse();
                    result.Entries = entries.ToArray();
                }
                catch (Exception exception) when (IsFileFailure(exception))
                {
                    result.Unavailable = true;
                }
                return result;
            }
        }

        /// <summary>
        /// Result of ReadPage. Total counts in-window entries across all files, and Offset is the
        /// clamped offset actually used. Entries starts empty so that a failed read still returns a
        /// usable page.
        /// </summary>
        internal sealed class ActivityPage
        {
            public ActivityEventArgs[] Entries { get; set; }
            public int Total { get; set; }
            public int Offset { get; set; }
            public bool Unavailable { get; set; }

            public ActivityPage()
            {
                Entries = new ActivityEventArgs[0];
            }
        }

        /// <summary>
        /// Removes lines older than 24 hours from files dated up to the cutoff's day, and returns
        /// false if any file could not be fully processed. Each file is copied to a uniquely named
        /// temp file holding only its retained lines. The original is then deleted if nothing
        /// remains, replaced if something expired, or otherwise left as it is. Example: with now at
        /// 09:00, the cutoff is 09:00 the previous day, so that day's file keeps its lines from
        /// 09:00 on, and earlier files, whose valid lines are all expired, are deleted.
        /// </summary>
        internal bool TryPrune()
        {
            lock (gate)
            {
                bool complete = true;
                try
                {
                    DateTime cutoff = clock.UtcNow.AddHours(-24);
                    // Files dated after the cutoff's day hold only newer lines, so they are not
                    // opened.
                    foreach (string path in LogPaths().Where(path => { DateTime? date = FileDate(path); return date.HasValue && date.Value <= cutoff.Date; }))
                    {
                        string temp = null;
                        try
                        {
                            bool valid = true;
                            int expired = 0;
                            int retained = 0;
                            // CreateNew with a fresh GUID in the name fails instead of reusing any
                            // leftover temp file.
                            temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            using (StreamWriter writer = new StreamWriter(output, Utf8WithoutBom, MaximumLineCharacters, leaveOpen: true))
                            {
                                Visit(path, (line, item) =>
                                {
                                    if (item.TimestampUtc < cutoff) { expired++; return; }
                                    writer.WriteLine(line);
                                    retained++;
                                }, () => valid = false);
                                // Both flushes finish before File.Replace, so the replacement
                                // content is already on disk when it takes the original's place.
                                writer.Flush();
                                output.Flush(true);
                            }
                            // Rejected lines are never copied to the temp file, so a file that
                            // contains one is left untouched rather than rewritten without it.
                            if (!valid) { complete = false; continue; }
                            // When some lines expired, the temp file takes the original's place.
                            // When none expired, the original is kept and its unchanged copy is
                            // removed in finally.
                            if (retained == 0) File.Delete(path);
                            else if (expired != 0) File.Replace(temp, path, null);
                        }
                        catch (Exception exception) when (IsFileFailure(exception))
                        {
                            complete = false;
                        }
                        finally
                        {
                            // Removes the temp file after a skip, a deletion of the original, or a
                            // failure; after File.Replace it no longer exists.
                            try { if (temp != null && File.Exists(temp)) File.Delete(temp); }
                            catch (Exception exception) when (IsFileFailure(exception)) { complete = false; }
                        }
                    }
                }
                catch (Exception exception) when (IsFileFailure(exception))
                {
                    complete = false;
                }
                return complete;
            }
        }

        /// <summary>
        /// Returns full paths of files named exactly in the caldaro-yyyyMMdd.log form, in ordinal
        /// order, which is date order, and none if the directory is missing. The glob also matches
        /// looser names, which the FileDate check filters out.
        /// </summary>
        private IEnumerable<string> LogPaths()
        {
            if (!Directory.Exists(logsDirectory)) return new string[0];
            return Directory.GetFiles(logsDirectory, "caldaro-*.log", SearchOption.TopDirectoryOnly)
                .Where(path => FileDate(path).HasValue)
                .OrderBy(path => path, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// The parsed date is midnight with kind Utc, so it compares directly with UTC timestamps
        /// and with cutoff.Date.
        /// </summary>
        private static DateTime? FileDate(string path)
        {
            string name = Path.GetFileName(path);
            DateTime parsed;
            // The name is exactly "caldaro-" plus eight digits plus ".log", which is 20
            // characters, with the date at index 8.
            if (name.Length != 20 || !name.StartsWith("caldaro-", StringComparison.Ordinal) || !name.EndsWith(".log", StringComparison.Ordinal) ||
                !DateTime.TryParseExact(name.Substring(8, 8), "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)) return null;
            return parsed;
        }

        /// <summary>
        /// DecoderFallbackException comes from the strict UTF-8 reader meeting malformed bytes.
        /// </summary>
        private static bool IsFileFailure(Exception exception)
        {
            return exception is IOException || exception is UnauthorizedAccessException || exception is DecoderFallbackException;
        }

        /// <summary>
        /// Reads one character at a time, splitting on LF and trimming trailing CR characters, so
        /// both LF and CRLF endings work. A line reaches accept, with its raw text and parsed
        /// entry, only if it fit within MaximumLineCharacters, parsed, and has a timestamp on the
        /// file name's date; otherwise invalid is called once for it. Characters past the limit are
        /// dropped but still consumed up to the newline, so an overlong line does not spill into
        /// the next one.
        /// </summary>
        private static void Visit(string path, Action<string, ActivityEventArgs> accept, Action invalid)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader reader = new StreamReader(stream, Utf8WithoutBom, false, MaximumLineCharacters))
            {
                StringBuilder line = new StringBuilder();
                bool tooLong = false;
                int value;
                while ((value = reader.Read()) != -1)
                {
                    if (value == '\n')
                    {
                        ActivityEventArgs parsed;
                        string text = line.ToString().TrimEnd('\r');
                        bool expectedDate = FileDate(path).HasValue;
                        if (!tooLong && TryParse(text, out parsed) &&
                            expectedDate && parsed.TimestampUtc.Date == FileDate(path).Value)
                        {
                            accept(text, parsed);
                        }
                        else invalid();
                        line.Clear();
                        tooLong = false;
                    }
                    else if (line.Length < MaximumLineCharacters) line.Append((char)value);
                    else tooLong = true;
                }
                // Text after the last newline counts as an incomplete line and is reported invalid
                // rather than parsed.
                if (line.Length != 0 || tooLong) invalid();
            }
        }

        /// <summary>
        /// Builds the whole line including the newline, encodes it once, and appends it in a single
        /// write with write-through and a flush to disk. The file is chosen by the entry's own UTC
        /// date, not today's date, which keeps every line on its file's date as Visit requires.
        /// </summary>
        private bool TryWriteLine(DateTime timestampUtc, string severity, string jobId, string status, string message, out string failureMessage)
        {
            try
            {
                lock (gate)
                {
                    // The folder is created on every write, so logging continues if the logs
                    // folder is removed while running.
                    Directory.CreateDirectory(logsDirectory);
                    // A Local or Unspecified timestamp is converted to UTC here, so the file name
                    // and the first field share the same UTC date. The "o" format then adds the Z
                    // suffix that TryParse needs to read the kind as Utc.
                    DateTime utc = timestampUtc.ToUniversalTime();
                    string path = Path.Combine(logsDirectory, "caldaro-" + utc.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                    // Sanitize keeps each field free of tabs and line breaks and within the limits
                    // TryParse checks, so a line written here reads back as exactly five fields.
                    string escapedLine = string.Join("\t", new[]
                    {
                        utc.ToString("o", CultureInfo.InvariantCulture),
                        Sanitize(severity, 32),
                        Sanitize(jobId, 36),
                        Sanitize(status, 64),
                        Sanitize(message, 512)
                    }) + Environment.NewLine;
                    byte[] bytes = Utf8WithoutBom.GetBytes(escapedLine);
                    using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, MaximumLineCharacters, FileOptions.WriteThrough))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush(true);
                    }
                }
                failureMessage = null;
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is EncoderFallbackException)
            {
                // The message is fixed and carries no exception detail.
                failureMessage = "Activity logging is unavailable; processing state remains durable.";
                return false;
            }
        }

        /// <summary>
        /// Trims the value, turns CR, LF and tab into spaces, and cuts it to maximumLength
        /// characters. Null or whitespace-only input becomes empty, which in the job field reads
        /// back as no job ID.
        /// </summary>
        private static string Sanitize(string value, int maximumLength)
        {
            string sanitized = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            sanitized = sanitized.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            return sanitized.Length <= maximumLength ? sanitized : sanitized.Substring(0, maximumLength);
        }

        /// <summary>
        /// Accepts exactly five fields within the write limits: a round-trip timestamp that parses
        /// with kind Utc, a case-sensitive severity name, and an empty or GUID job field; status
        /// and message are taken as they are. Enum.IsDefined rejects numeric severity strings that
        /// name no defined member, which Enum.TryParse alone would accept.
        /// </summary>
        private static bool TryParse(string line, out ActivityEventArgs activity)
        {
            activity = null;
            string[] fields = (line ?? string.Empty).Split('\t');
            DateTime timestamp;
            ActivitySeverity severity;
            Guid jobId = Guid.Empty;
            if (fields.Length != 5 || fields[1].Length > 32 || fields[2].Length > 36 || fields[3].Length > 64 || fields[4].Length > 512 ||
                !DateTime.TryParseExact(fields[0], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out timestamp) ||
                timestamp.Kind != DateTimeKind.Utc || !Enum.TryParse(fields[1], false, out severity) || !Enum.IsDefined(typeof(ActivitySeverity), severity) ||
                (fields[2].Length != 0 && !Guid.TryParse(fields[2], out jobId)))
            {
                return false;
            }
            activity = new ActivityEventArgs(timestamp, fields[2].Length == 0 ? (Guid?)null : jobId, fields[3], fields[4], severity);
            return true;
        }
    }
}
