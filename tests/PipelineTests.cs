/*
 * Tests the pipeline on real temporary folders: scanning an input folder into jobs in a JobStore,
 * checking and publishing a zipped result bundle, archiving finished inputs, and recognising a
 * half-written job record. Each test creates its own TempFolder, which is disposed at the end, so
 * files and store data don't carry over between tests.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core;
using Caldaro.Core.Files;
using Caldaro.Core.Jobs;
using Caldaro.Core.Runtime;
using Xunit;

namespace Caldaro.Tests
{
    public class PipelineTests
    {
        /// <summary>
        /// Used only by the scan test's FileReadinessChecker. Its short time spans keep the test's
        /// few 20 ms passes enough for files to be judged stable.
        /// </summary>
        private static readonly ProcessingPolicy FastPolicy = new ProcessingPolicy(TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(1), 2,
            TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(1), 2, TimeSpan.FromSeconds(60));

        /// <summary>
        /// Builds an in-memory zip holding a single entry with the given name and UTF-8 text,
        /// matching the result bundles the writer expects.
        /// </summary>
        internal static byte[] Bundle(string entryName, string lds)
        {
            using (var buffer = new MemoryStream())
            {
                // leaveOpen is true so the buffer outlives the archive. The archive must be
                // disposed before ToArray, because that is when ZipArchive writes its central
                // directory.
                using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                using (var entry = archive.CreateEntry(entryName).Open())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(lds);
                    entry.Write(bytes, 0, bytes.Length);
                }
                return buffer.ToArray();
            }
        }

        private static async Task<JobStore> StoreAsync(TempFolder folder)
        {
            // The store keeps its data in a "data" subfolder, away from the in and out folders,
            // and must be initialized before use.
            var store = new JobStore(folder.Sub("data"));
            await store.InitializeAsync(CancellationToken.None);
            return store;
        }

        /// <summary>
        /// Runs three passes 20 ms apart, which is enough for a file seen unchanged on one pass to
        /// be captured on a later one.
        /// </summary>
        private static async Task ScanAsync(InputScanner scanner)
        {
            // A file is captured on the pass after the one that first saw it unchanged.
            for (int pass = 0; pass < 3; pass++) { await scanner.ScanAsync(CancellationToken.None); await Task.Delay(20); }
        }

        [Fact]
        public async Task StableInputsBecomeOnePendingJobEachOrAFailedJobWithoutAUsableJob()
        {
            using (var folder = new TempFolder())
            {
                string input = folder.Sub("in"), output = folder.Sub("out");
                // The upper-case extension is still taken as an .lds input, and the job name A1
                // comes from the JOB line, not from the file name.
                File.WriteAllText(Path.Combine(input, "a.LDS"), "JOB=A1\r\nSPH=-1.00;-1.25\r\n");
                // Without a JOB line this file becomes a failed job with missing_job_name instead
                // of a pending one.
                File.WriteAllText(Path.Combine(input, "b.lds"), "SPH=-1.00;-1.25\r\n");
                // Not an .lds file, so no job is made from it even though it has a JOB line.
                File.WriteAllText(Path.Combine(input, "notes.txt"), "JOB=IGNORED\r\n");
                // Sorted after the two taken files, so a later pass reaches them after this failure.
                File.WriteAllText(Path.Combine(input, "bad\u0001name.lds"), "JOB=B1\r\n");
                var store = await StoreAsync(folder);
                var scanner = new InputScanner(input, new FileReadinessChecker(FastPolicy), new InputParser(), store, new SystemClock(), Guid.NewGuid(), output);

                // Scanning twice lets the files reached after the blocked one also settle and be
                // captured.
                await ScanAsync(scanner);
                await ScanAsync(scanner);

                var jobs = await store.GetJobsAsync(null, CancellationToken.None);
                // Two jobs means neither notes.txt nor the file with a control character in its
                // name produced a job.
                Assert.Equal(2, jobs.Count);
                var pending = jobs.Single(job => job.State == JobState.Pending);
                Assert.Equal("A1", pending.Record.JobName);
                // The output stem is the output folder joined with the job name, so the result for
                // A1 goes to out/A1.
                Assert.Equal(Path.Combine(output, "A1"), LdsOutputBundle.ReadInput(pending.Record).OutputStem);
                var failed = jobs.Single(job => job.State == JobState.Failed);
                Assert.Equal("missing_job_name", failed.Record.ErrorCode);
                // The file with the bad name is counted as blocked and not recorded as a job.
                Assert.Equal(1, scanner.BlockedInputCount);
            }
        }

        [Fact]
        public void ResultBundleIsRefusedUnlessItsLdsBelongsToTheJob()
        {
            // The expected job name is A1. Each case below breaks one rule: the entry name, the
            // JOB value, the entry sitting at the root, or the data being a zip at all.
            Action<byte[]> validate = bytes => LdsOutputBundle.Validate(new MemoryStream(bytes), "A1");

            // The one accepted shape is a root entry named after the job whose JOB line matches
            // it.
            validate(Bundle("A1.lds", "JOB=A1\r\nSPH=-1.00\r\n"));
            Assert.Throws<InvalidDataException>(() => validate(Bundle("B7.lds", "JOB=B7\r\n")));
            Assert.Throws<InvalidDataException>(() => validate(Bundle("A1.lds", "JOB=B7\r\n")));
            Assert.Throws<InvalidDataException>(() => validate(Bundle("sub/A1.lds", "JOB=A1\r\n")));
            Assert.Throws<InvalidDataException>(() => validate(Encoding.UTF8.GetBytes("not a zip")));
        }

        [Fact]
        public async Task ResultIsPublishedUnderTheJobNameOnceAndAnotherFileInTheWayIsKeptForReview()
        {
            using (var folder = new TempFolder())
            {
                string output = folder.Sub("out");
                var store = await StoreAsync(folder);
                byte[] lds = Encoding.UTF8.GetBytes("JOB=A1\r\nSPH=-1.00\r\n");
                // Creates a pending job for A1 straight from contents, without scanning, to give
                // the writer a record to publish.
                var job = (await store.AcceptPlatformPendingAsync(SourceIdentity.FromContents(Path.Combine(folder.Path, "a.lds"), DateTime.UtcNow, lds), lds,
                    output, DateTime.UtcNow, Guid.NewGuid(), Guid.NewGuid(), CancellationToken.None)).Job.Record;
                byte[] bundle = Bundle("A1.lds", "JOB=A1\r\nRESULT=1\r\n");
                string spool = Path.Combine(folder.Path, "spool.result");
                File.WriteAllBytes(spool, bundle);
                // Recording the bundle's SHA-256 lets PrepareResult confirm that the spool still
                // holds this exact result.
                job.ResultSha256 = SourceIdentity.ComputeSha256Hex(new MemoryStream(bundle));
                var writer = new PlatformOutputWriter();

                Assert.Equal(OutputPreparationOutcome.Ready, writer.PrepareResult(job, spool, output, CancellationToken.None).Outcome);
                Assert.Equal(PublicationOutcome.Published, writer.PublishResultOrRecover(job, spool, output, CancellationToken.None).Outcome);
                // The published file holds the bundle entry's text, not the zip itself.
                Assert.Equal("JOB=A1\r\nRESULT=1\r\n", File.ReadAllText(Path.Combine(output, "A1.lds")));
                // Publishing again after a crash recognises its own output.
                Assert.Equal(PublicationOutcome.Published, writer.PublishResultOrRecover(job, spool, output, CancellationToken.None).Outcome);
                // Publishing again leaves a single file, so recovery neither duplicated the output
                // nor renamed it.
                Assert.Single(Directory.GetFiles(output));

                // Overwriting A1.lds with different content stands in for output from another job
                // at the same name.
                File.WriteAllText(Path.Combine(output, "A1.lds"), "JOB=A1\r\nFROM=another job\r\n");
                var conflict = writer.PublishResultOrRecover(job, spool, output, CancellationToken.None);
                Assert.Equal(PublicationOutcome.NeedsReview, conflict.Outcome);
                Assert.Equal("output_conflict", conflict.ErrorCode);
                // Preparation also refuses once the destination holds foreign content, so a retry
                // can't overwrite it.
                Assert.Equal(OutputPreparationOutcome.NeedsReview, writer.PrepareResult(job, spool, output, CancellationToken.None).Outcome);

                // A spool that no longer matches its recorded checksum is invalid data, not a folder problem.
                File.WriteAllBytes(spool, Bundle("A1.lds", "JOB=A1\r\nRESULT=2\r\n"));
                Assert.Throws<InvalidDataException>(() => writer.PrepareResult(job, spool, output, CancellationToken.None));
            }
        }

        [Fact]
        public void FinishedInputMovesToTheArchiveOnceAndAChangedInputStays()
        {
            using (var folder = new TempFolder())
            {
                string input = folder.Sub("in"), source = Path.Combine(input, "a.lds");
                File.WriteAllText(source, "JOB=A1\r\n");
                // The identity records the source's path, length, write time and hash, and the
                // archiver later checks these against the file on disk.
                var identity = SourceIdentity.FromContents(source, File.GetLastWriteTimeUtc(source), File.ReadAllBytes(source));
                var record = new JobRecord { JobId = Guid.NewGuid(), SourcePath = identity.NormalizedPath, SourceLength = identity.Length,
                    SourceLastWriteUtc = identity.LastWriteUtc, SourceSha256 = identity.Sha256 };
                record.ArchivePath = InputArchiver.PathFor(record, JobState.Completed, false);
                // A completed job goes into an archive folder beside the input, and a failed one
                // into its failed subfolder.
                Assert.Equal(Path.Combine(input, "archive", "a.lds"), record.ArchivePath);
                Assert.Equal(Path.Combine(input, "archive", "failed", "a.lds"), InputArchiver.PathFor(record, JobState.Failed, false));
                Assert.True(InputArchiver.Eligible(JobState.Completed, record));
                Assert.False(InputArchiver.Eligible(JobState.Pending, record));

                // A null return means success: the source is moved and no error code is given.
                Assert.Null(new InputArchiver().MoveOrRecover(record, CancellationToken.None));
                Assert.False(File.Exists(source));
                Assert.True(File.Exists(record.ArchivePath));
                // A repeated attempt finds the input already archived.
                Assert.Null(new InputArchiver().MoveOrRecover(record, CancellationToken.None));

                // A new file under the same name is not this job's input and takes an alternate name later.
                File.WriteAllText(source, "JOB=A2\r\n");
                // The archive path already holds this job's input, so moving the new file there
                // would collide.
                Assert.Equal("archive_destination_conflict", new InputArchiver().MoveOrRecover(record, CancellationToken.None));
                // With true, PathFor gives an alternate name. The move is still refused, because
                // the source no longer matches the recorded identity, and the new file stays in
                // place.
                record.ArchivePath = InputArchiver.PathFor(record, JobState.Completed, true);
                Assert.Equal("archive_source_changed", new InputArchiver().MoveOrRecover(record, CancellationToken.None));
                Assert.True(File.Exists(source));
            }
        }

        [Fact]
        public void TornWriteIsRecognisedOnlyAsTheStartOfWhatTheCurrentWriterWrites()
        {
            using (var folder = new TempFolder())
            {
                var record = new JobRecord { JobId = Guid.NewGuid(), SourcePath = "/in/a.lds", Operation = "lds", AcceptedAtUtc = DateTime.UtcNow };
                byte[] full = Serialization.ToJsonBytes(record);
                string path = Path.Combine(folder.Path, "record.tmp");
                // Writes the bytes to a temp file and asks whether they are a truncated form of
                // the serialized record, optionally tied to an expected record.
                Func<byte[], JobRecord, bool> torn = (bytes, expected) => { File.WriteAllBytes(path, bytes); return CurrentWritePrefix.IsTruncated(path, 6, expected); };

                // Half of a real serialization counts as torn, whether no record or the matching
                // record is expected.
                Assert.True(torn(full.Take(full.Length / 2).ToArray(), null));
                Assert.True(torn(full.Take(full.Length / 2).ToArray(), record));
                // An empty file counts as torn, since nothing had been written yet.
                Assert.True(torn(new byte[0], null));
                // A complete serialization is not torn.
                Assert.False(torn(full, null));
                // A prefix checked against a record with a different JobId is not counted as that
                // record's torn write.
                Assert.False(torn(full.Take(full.Length / 2).ToArray(), new JobRecord { JobId = Guid.NewGuid() }));
                // A prefix with schema_version 5, and one with its fields in another order, are
                // both refused, because neither starts the bytes the current serializer produces.
                Assert.False(torn(Encoding.UTF8.GetBytes("{\"schema_version\":5,\"job_id\":\""), null));
                Assert.False(torn(Encoding.UTF8.GetBytes("{\"job_id\":\"x\",\"schema_version\":6"), null));
            }
        }
    }
}
