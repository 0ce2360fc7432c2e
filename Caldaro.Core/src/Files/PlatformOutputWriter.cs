/*
 * Both lanes first build one ordered list of name-and-bytes pairs, then either check that list
 * against the folder or write it. Prepare only reads, so a caller can learn of a conflict before
 * it records any state change. Publish repeats the same byte check for each file as it writes, so
 * a conflicting file that appears between the two calls is still caught. A missing folder and a
 * cancellation request are thrown as exceptions and never returned as outcomes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Caldaro.Core.Jobs;
using Caldaro.Core.Security;

namespace Caldaro.Core.Files
{
    /// <summary>
    /// Publishes a job's outcome into its frozen output folder. A result publishes the entries of
    /// its bundle ("JOB.lds" last, so a reader waiting for it finds the others in place); a
    /// terminal failure publishes "JOB.err", a short text naming the job and the platform's error.
    /// Each file is written under a temporary name and then moved to its final name, which is never
    /// overwritten. A final file that already holds exactly the bytes this job would write is its
    /// own earlier output, so publishing again after a crash completes the rest; any other file in
    /// the way sends the job to review. Shares are reached through NetworkWorkAccess.
    /// </summary>
    public sealed class PlatformOutputWriter
    {
        /// <summary>
        /// Reads and checks the spool, then compares each bundle entry with the folder without
        /// writing anything.
        /// </summary>
        public OutputPreparationResult PrepareResult(JobRecord record, string resultSpoolPath, string destinationDirectory, CancellationToken cancellationToken)
        {
            return Prepare(ResultFiles(record, resultSpoolPath), destinationDirectory, cancellationToken);
        }

        public OutputPreparationResult PrepareTerminalFailure(JobRecord record, string destinationDirectory, CancellationToken cancellationToken)
        {
            return Prepare(TerminalFiles(record), destinationDirectory, cancellationToken);
        }

        /// <summary>
        /// May be called again after an interrupted run: entries already present with the same
        /// bytes pass, and only the missing ones are written.
        /// </summary>
        public PublicationResult PublishResultOrRecover(JobRecord record, string resultSpoolPath, string destinationDirectory, CancellationToken cancellationToken)
        {
            return Publish(record, ResultFiles(record, resultSpoolPath), destinationDirectory, cancellationToken);
        }

        public PublicationResult PublishTerminalFailureOrRecover(JobRecord record, string destinationDirectory, CancellationToken cancellationToken)
        {
            return Publish(record, TerminalFiles(record), destinationDirectory, cancellationToken);
        }

        /// <summary>The spool must still hash to the recorded result and hold a valid bundle.</summary>
        private static IList<KeyValuePair<string, byte[]>> ResultFiles(JobRecord record, string resultSpoolPath)
        {
            // FileShare.Read lets other readers open the spool but keeps writers out while it is
            // hashed and read.
            using (var spool = new FileStream(resultSpoolPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // ComputeSha256Hex yields lower-case hex, so this ordinal match succeeds only if
                // the recorded value is lower-case too.
                if (!string.Equals(SourceIdentity.ComputeSha256Hex(spool), record.ResultSha256, StringComparison.Ordinal))
                    throw new InvalidDataException("The result spool does not match its recorded checksum.");
                // Hashing read the stream to its end, so it is rewound before the bundle is read
                // from the first byte.
                spool.Position = 0;
                string stem = LdsOutputBundle.StemName(record);
                // OrderBy is stable, so the entries keep their bundle order and only the .lds
                // entry moves: A.dat, JOB.lds, B.dat becomes A.dat, B.dat, JOB.lds.
                return LdsOutputBundle.ReadEntries(spool, stem).OrderBy(entry => entry.Key == stem + ".lds" ? 1 : 0).ToList();
            }
        }

        private static IList<KeyValuePair<string, byte[]>> TerminalFiles(JobRecord record)
        {
            string stem = LdsOutputBundle.StemName(record);
            // Line breaks in the message become spaces so that MESSAGE stays on one
            // CRLF-terminated line; a null message gives an empty MESSAGE.
            string text = "JOB=" + stem + "\r\nERROR=" + record.ErrorCode + "\r\nMESSAGE=" + (record.ErrorMessage ?? "").Replace('\r', ' ').Replace('\n', ' ') + "\r\n";
            // UTF-8 without a byte order mark gives the same bytes on every call for the same
            // record, so a retry matches its earlier file.
            return new[] { new KeyValuePair<string, byte[]>(stem + ".err", new UTF8Encoding(false).GetBytes(text)) };
        }

        private static OutputPreparationResult Prepare(IList<KeyValuePair<string, byte[]>> files, string destinationDirectory, CancellationToken cancellationToken)
        {
            return NetworkWorkAccess.Run(destinationDirectory, () =>
            {
                // A missing folder throws instead of being created, so output only goes into a
                // folder that already exists.
                RequireDirectory(destinationDirectory);
                foreach (var file in files)
                {
                    NetworkWorkAccess.ThrowIfCancellationRequested(cancellationToken);
                    string path = Path.Combine(destinationDirectory, file.Key);
                    // A file that already holds identical bytes counts as this job's own output;
                    // the first file that differs stops the check.
                    if (File.Exists(path) && !SameBytes(path, file.Value))
                        return new OutputPreparationResult(OutputPreparationOutcome.NeedsReview, "output_conflict", ConflictMessage(file.Key));
                }
                return new OutputPreparationResult(OutputPreparationOutcome.Ready, null, null);
            }, cancellationToken);
        }

        private static PublicationResult Publish(JobRecord record, IList<KeyValuePair<string, byte[]>> files, string destinationDirectory, CancellationToken cancellationToken)
        {
            return NetworkWorkAccess.Run(destinationDirectory, () =>
            {
                RequireDirectory(destinationDirectory);
                foreach (var file in files)
                {
                    NetworkWorkAccess.ThrowIfCancellationRequested(cancellationToken);
                    string path = Path.Combine(destinationDirectory, file.Key);
                    if (!File.Exists(path))
                    {
                        // The temporary name carries the job id, so two jobs writing the same
                        // final name do not share a temporary file.
                        string temporary = LdsOutputBundle.TemporaryPath(path, record.JobId);
                        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            stream.Write(file.Value, 0, file.Value.Length);
                            // Flush(true) pushes the bytes to disk before the move, so the data is
                            // stored before the final name appears.
                            stream.Flush(true);
                        }
                        // File.Move does not overwrite. If it succeeds, the entry is done. If
                        // another file took the name first, the temporary file is removed and the
                        // existing file goes on to the byte check below.
                        try { File.Move(temporary, path); continue; }
                        catch (IOException) when (File.Exists(path)) { File.Delete(temporary); }
                    }
                    // Reached when the file was already there, or when the move lost to another
                    // file; only identical bytes let publication go on.
                    if (!SameBytes(path, file.Value))
                        return new PublicationResult(PublicationOutcome.NeedsReview, "output_conflict", ConflictMessage(file.Key));
                }
                return new PublicationResult(PublicationOutcome.Published, null, null);
            }, cancellationToken);
        }

        private static void RequireDirectory(string directory)
        {
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("The output folder is unavailable.");
        }

        private static bool SameBytes(string path, byte[] expected)
        {
            // Comparing the lengths first avoids reading a file whose size already differs.
            return new FileInfo(path).Length == expected.Length && File.ReadAllBytes(path).SequenceEqual(expected);
        }

        private static string ConflictMessage(string name)
        {
            return "The output folder already holds a different " + name + ". This job's output was not published and is kept for review.";
        }
    }

    public enum OutputPreparationOutcome { Ready, NeedsReview }

    /// <summary>
    /// Result of a check made before any write; ErrorCode and ErrorMessage are null when the
    /// outcome is Ready.
    /// </summary>
    public sealed class OutputPreparationResult
    {
        internal OutputPreparationResult(OutputPreparationOutcome outcome, string errorCode, string errorMessage)
        {
            Outcome = outcome; ErrorCode = errorCode; ErrorMessage = errorMessage;
        }
        public OutputPreparationOutcome Outcome { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
    }

    public enum PublicationOutcome { Published, NeedsReview }

    /// <summary>
    /// In this file, ErrorCode and ErrorMessage are set only together with NeedsReview.
    /// </summary>
    public sealed class PublicationResult
    {
        internal PublicationResult(PublicationOutcome outcome, string errorCode, string errorMessage)
        {
            Outcome = outcome; ErrorCode = errorCode; ErrorMessage = errorMessage;
        }
        public PublicationOutcome Outcome { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
    }
}
