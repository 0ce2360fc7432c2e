/*
 * Makes the queue recoverable after a crash. New jobs are committed through an intake journal: a
 * transaction file holding the record and the input is written first, then the request spool and
 * queue record, and the journal is deleted last. InspectRecovery reads the whole data directory
 * without changing it and checks records, journals, interrupted atomic writes and spool files
 * against each other. From that it builds a RecoveryPlan of moves, writes and deletions that
 * finish or set aside interrupted work. Anything ambiguous throws a RecoveryError and leaves the
 * bytes in place, and partial writes that match their owner are moved into the residue directory
 * instead of being deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Xml;
using Caldaro.Core.Files;

namespace Caldaro.Core.Jobs
{
    public sealed partial class JobStore
    {
        /// <summary>Validate an initialized queue without modifying anything.</summary>
        internal IReadOnlyList<JobRecord> ValidateExistingState(CancellationToken cancellationToken)
        {
            // Runs the same inspection as initialization but drops the plan, so nothing on disk
            // changes.
            return InspectRecovery(cancellationToken).Records;
        }
        string IntakeDirectory => Path.Combine(LocalDataDirectory, "intake");
        string ResidueDirectory => Path.Combine(LocalDataDirectory, "recovery-residue");

        /// <summary>Metadata-only count of preserved crash residue.</summary>
        public int RecoveryResidueCount
        {
            // Counts only top-level files in the residue directory; a missing directory counts as
            // zero.
            get { return Directory.Exists(ResidueDirectory) ? Directory.GetFiles(ResidueDirectory).Length : 0; }
        }

        /// <summary>True if any retained bytes exist eligible for retention pruning.</summary>
        internal bool HasRetainedRecoveryData =>
            new[] { IntakeDirectory, ResidueDirectory }
                .Any(directory => Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any());

        /// <summary>
        /// Optional hooks, called with an intake_, spool_ or record_ prefix each time AtomicFile
        /// reports a step during CommitIntake; RecoveryCheckpoint does the same for spool rewrites
        /// during recovery.
        /// </summary>
        internal Action<string> IntakeCheckpoint { get; set; }
        internal Action<string> RecoveryCheckpoint { get; set; }

        /// <summary>
        /// A crash after the journal is written but before it is deleted leaves a transaction that
        /// InspectRecovery uses to write any missing spool or record before removing it. A crash
        /// during the journal write leaves a truncated temporary file, which becomes residue when
        /// no other file names the job.
        /// </summary>
        private void CommitIntake(JobRecord record, JobState state, byte[] input)
        {
            string intake = Path.Combine(IntakeDirectory, GetRecordFileName(record.JobId));
            IntakeTransaction transaction = new IntakeTransaction
            {
                SchemaVersion = 1,
                State = GetDirectoryName(state),
                RecordJson = Encoding.UTF8.GetString(Serialization.ToJsonBytes(record)),
                InputBase64 = input == null ? null : Convert.ToBase64String(input)
            };
            AtomicFile.WriteNew(intake, Serialization.ToJsonBytes(transaction),
                point => IntakeCheckpoint?.Invoke("intake_" + point));
            if (input != null)
            {
                AtomicFile.WriteNew(GetRequestSpoolPath(record.RequestSpoolFile), input,
                    point => IntakeCheckpoint?.Invoke("spool_" + point));
            }
            AtomicFile.WriteNew(GetRecordPath(state, record.JobId), Serialization.ToJsonBytes(record),
                point => IntakeCheckpoint?.Invoke("record_" + point));
            // Deleting the journal completes the intake; from then on the job is known only from
            // its queue record.
            File.Delete(intake);
        }

        /// <summary>
        /// Order matters. Redirected directories are refused first, then journals are read, each
        /// state directory is scanned, and interrupted writes, journals, retry links and spool
        /// ownership are checked. Actions run in the order they are queued, so a temporary record
        /// is renamed into place before its move to an interrupted destination, which is queued at
        /// the very end.
        /// </summary>
        private RecoveryPlan InspectRecovery(CancellationToken token)
        {
            foreach (string directory in new[] { JobsDirectory, RequestSpoolDirectory, ResultSpoolDirectory, IntakeDirectory, ResidueDirectory })
            {
                RejectRedirectedRecoveryTree(directory, token);
            }

            var plan = new RecoveryPlan();
            Dictionary<Guid, IntakeEntry> intakes = ReadIntakes(plan, token);
            var records = new Dictionary<Guid, JobRecord>();
            var sources = new HashSet<SourceIdentity>();
            var queuePaths = new Dictionary<Guid, string>();
            var finalDestinations = new Dictionary<Guid, string>();
            var interruptedTransitions = new List<KeyValuePair<string, JobState>>();

            if (Directory.Exists(JobsDirectory))
            {
                // Only the eight state directories may exist under the jobs directory, with no
                // loose files.
                var known = new HashSet<string>(AllStates.Select(GetStateDirectory), StringComparer.OrdinalIgnoreCase);
                if (Directory.EnumerateFiles(JobsDirectory).Any()
                        || Directory.EnumerateDirectories(JobsDirectory).Any(p => !known.Contains(p)))
                {
                    throw RecoveryError("The queue contains an unrecognized entry.");
                }
            }

            foreach (JobState state in AllStates)
            {
                string directory = GetStateDirectory(state);
                if (!Directory.Exists(directory))
                {
                    continue;
                }
                if (Directory.EnumerateDirectories(directory).Any())
                {
                    throw RecoveryError("The queue contains an unrecognized directory.");
                }

                foreach (string path in Directory.GetFiles(directory))
                {
                    token.ThrowIfCancellationRequested();
                    string atomicTarget;
                    // Temporary files from interrupted atomic writes are collected here and judged
                    // later, once all committed records are known.
                    if (AtomicFile.TryGetTemporaryTarget(path, out atomicTarget))
                    {
                        interruptedTransitions.Add(new KeyValuePair<string, JobState>(path, state));
                        continue;
                    }
                    if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        throw RecoveryError("The queue contains an unrecognized file.");
                    }
                    JobRecord record = ReadRecoveryRecord(path);
                    // A record whose stage belongs to a later state is validated as that state and
                    // scheduled to move there.
                    JobState? interruptedDestination = GetInterruptedTransitionDestination(state, record);
                    JobState statePosition = interruptedDestination ?? state;
                    ValidateRecord(record, statePosition, path);
                    RequireRecordName(path, record.JobId);
                    AddRecoveryIdentity(plan, records, sources, record);
                    queuePaths.Add(record.JobId, path);
                    if (statePosition != state)
                    {
                        finalDestinations.Add(record.JobId, GetRecordPath(statePosition, record.JobId));
                    }
                }
            }

            // Temporaries are grouped by the record they target; two for the same target cannot be
            // ordered and are refused.
            foreach (var group in interruptedTransitions.GroupBy(
                pair => TemporaryTarget(pair.Key) ?? pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (group.Count() != 1)
                {
                    throw RecoveryError("Several interrupted writes target the same queue record.");
                }

                var marker = group.Single();
                string path = group.Key;
                Guid jobId = RecordIdFromPath(path);
                JobRecord committed;
                bool hasCommitted = records.TryGetValue(jobId, out committed);
                // A temporary must sit in the same state directory as the committed record it
                // targets.
                if (hasCommitted && !string.Equals(queuePaths[jobId], path, StringComparison.OrdinalIgnoreCase))
                {
                    throw RecoveryError("An interrupted queue write conflicts with a different state.");
                }

                IntakeEntry intake;
                bool hasIntake = intakes.TryGetValue(jobId, out intake);
                JobRecord preserved;
                // An unreadable temporary is accepted only if it is a truncated prefix of a
                // current-format record, a committed record or journal owns the job, and its bytes
                // agree with that owner; it is then set aside as residue. Any other read failure
                // propagates.
                try { preserved = ReadRecoveryRecord(marker.Key); }
                catch (JobStoreException) when ((hasCommitted || hasIntake)
                                                && CurrentWritePrefix.IsTruncated<JobRecord>(marker.Key, JobRecord.CurrentSchemaVersion, null))
                {
                    if (!CurrentWritePrefix.IsTruncated<JobRecord>(marker.Key, JobRecord.CurrentSchemaVersion,
                            hasCommitted ? committed : intake.Record))
                    {
                        throw RecoveryError("An interrupted write conflicts with the committed job identity.");
                    }
                    PreserveResidue(plan, marker.Key);
                    continue;
                }
                RequireRecordName(path, preserved.JobId);
                JobState? preservedDestination =
                    GetInterruptedTransitionDestination(marker.Value, preserved);
                JobState preservedState = preservedDestination ?? marker.Value;
                ValidateRecord(preserved, preservedState, path,
                    hasIntake ? intake.Input : null, hasIntake && !hasCommitted);

                // With a committed record present, the temporary may differ in progress fields
                // only; identity fields must match, and the committed file is kept.
                if (hasCommitted)
                {
                    if (!SameFrozenIdentity(committed, preserved)) { throw RecoveryError("An interrupted write conflicts with the committed identity."); }
                    PreserveResidue(plan, marker.Key);
                    continue;
                }

                // A journaled intake must have written exactly the journaled record; replay
                // rewrites it, so the temporary is set aside.
                if (hasIntake)
                {
                    RequireIdenticalRecord(intake.Record, preserved);
                    PreserveResidue(plan, marker.Key);
                    continue;
                }

                // A complete temporary with no committed record or journal is adopted: it is
                // renamed over its target and moved on if its stage names a later state.
                AddRecoveryIdentity(plan, records, sources, preserved);
                queuePaths.Add(preserved.JobId, path);
                if (preservedState != marker.Value)
                {
                    finalDestinations.Add(preserved.JobId, GetRecordPath(preservedState, preserved.JobId));
                }
                plan.Actions.Add(() => File.Move(marker.Key, path));
            }

            var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each journal either confirms an identical committed record in the same state or
            // supplies one. Its spool is checked if present, and temporary spool writes must be
            // prefixes of its input and become residue. Missing spool and record writes are queued
            // before the journal delete, in the same order as CommitIntake.
            foreach (IntakeEntry intake in intakes.Values)
            {
                token.ThrowIfCancellationRequested();
                JobRecord existing;
                if (records.TryGetValue(intake.Record.JobId, out existing))
                {
                    RequireIdenticalRecord(existing, intake.Record);
                }
                else
                {
                    AddRecoveryIdentity(plan, records, sources, intake.Record);
                }
                string queuePath = GetRecordPath(intake.State, intake.Record.JobId);
                if (existing != null && !string.Equals(queuePaths[intake.Record.JobId], queuePath, StringComparison.OrdinalIgnoreCase))
                {
                    throw RecoveryError("The intake transaction conflicts with a committed state.");
                }

                if (intake.Input != null)
                {
                    string spool = GetRequestSpoolPath(intake.Record.RequestSpoolFile);
                    owned.Add(spool);
                    if (File.Exists(spool))
                    {
                        RequireMatchingInput(spool, intake.Record);
                    }
                    string[] markers = Directory.Exists(RequestSpoolDirectory)
                        ? Directory.GetFiles(RequestSpoolDirectory)
                            .Where(path => TemporaryTarget(path) == spool).ToArray()
                        : new string[0];
                    if (markers.Length > 1)
                    {
                        throw RecoveryError("Several interrupted writes target the same request spool.");
                    }
                    foreach (string marker in markers)
                    {
                        owned.Add(marker);
                        RequireBytePrefix(marker, intake.Input);
                        PreserveResidue(plan, marker);
                    }
                    if (!File.Exists(spool))
                    {
                        plan.Actions.Add(() => AtomicFile.WriteNew(spool, intake.Input,
                            fault => RecoveryCheckpoint?.Invoke("spool_" + fault)));
                    }
                }

                if (existing == null)
                {
                    plan.Actions.Add(() => AtomicFile.WriteNew(queuePath, Serialization.ToJsonBytes(intake.Record), null));
                }
                plan.Actions.Add(() => File.Delete(intake.Path));
            }

            // Retry links are checked over the full recovered set, including records supplied only
            // by journals.
            ValidateRetryRelationships(records);
            // Every spool file must belong to a recovered job or journal: each job owns its
            // request spool, its result file and the .part download name. Any other file, or any
            // subdirectory, in the spool directories stops recovery.
            foreach (JobRecord record in plan.Records)
            {
                if (record.RequestSpoolFile != null)
                {
                    owned.Add(GetRequestSpoolPath(record.RequestSpoolFile));
                }
                owned.Add(GetResultSpoolPath(record.JobId));
                owned.Add(GetResultTemporaryPath(record.JobId));
            }
            foreach (string directory in new[] { RequestSpoolDirectory, ResultSpoolDirectory })
            {
                if (Directory.Exists(directory) && (Directory.EnumerateDirectories(directory).Any()
                        || Directory.EnumerateFiles(directory).Any(path => !owned.Contains(path))))
                {
                    throw RecoveryError("A retained spool has no validated owning job or intake transaction.");
                }
            }

            // Moves to interrupted destinations are queued last. The destination directory is
            // created on demand because initialization creates the state directories only after
            // the plan runs.
            foreach (var move in finalDestinations)
            {
                string source = queuePaths[move.Key];
                string destination = move.Value;
                plan.Actions.Add(() =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Move(source, destination);
                });
            }
            return plan;
        }

        /// <summary>
        /// Groups journal files by target, tolerating at most one temporary per target. A lone
        /// temporary that fails to parse, or is empty, becomes residue only if it is a truncated
        /// transaction prefix and no queue or spool file names the job, since then the intake never
        /// got past its first step. A lone temporary that reads fully serves as the journal, and
        /// its file is deleted after replay.
        /// </summary>
        private Dictionary<Guid, IntakeEntry> ReadIntakes(RecoveryPlan plan, CancellationToken token)
        {
            var result = new Dictionary<Guid, IntakeEntry>();
            if (!Directory.Exists(IntakeDirectory))
            {
                return result;
            }
            if (Directory.EnumerateDirectories(IntakeDirectory).Any())
            {
                throw RecoveryError("The intake journal contains an unknown directory.");
            }

            foreach (var group in Directory.GetFiles(IntakeDirectory)
                .GroupBy(p => TemporaryTarget(p) ?? p, StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                string target = group.Key;
                Guid id = RecordIdFromPath(target);
                string committed = group.SingleOrDefault(p => p == target);
                string[] markers = group.Where(p => p != target).ToArray();
                if (markers.Length > 1)
                {
                    throw RecoveryError("Several interrupted writes target the same intake transaction.");
                }
                // With no committed file, the group holds exactly the one temporary.
                string source = committed ?? group.Single();
                IntakeEntry entry;
                try { entry = ReadIntake(source, id); }
                catch (Exception exception) when (committed == null && (IsJsonReadFailure(exception) || new FileInfo(source).Length == 0L)
                                               && CurrentWritePrefix.IsTruncated<IntakeTransaction>(source, 1, null) && !HasIntakeCompanion(id))
                {
                    PreserveResidue(plan, source);
                    continue;
                }
                catch (Exception exception) when (IsJsonReadFailure(exception) || exception is FormatException)
                {
                    throw RecoveryError("A retained intake transaction is incomplete or malformed.");
                }
                // A committed journal with a temporary sibling keeps the committed one, provided
                // the sibling is a truncated transaction and a byte prefix of it.
                if (committed != null && markers.Length > 0)
                {
                    if (!CurrentWritePrefix.IsTruncated<IntakeTransaction>(markers[0], 1, null))
                    {
                        throw RecoveryError("The intake transaction has an ambiguous sibling write.");
                    }
                    RequireBytePrefix(markers[0], File.ReadAllBytes(committed));
                    PreserveResidue(plan, markers[0]);
                }
                result.Add(id, entry);
            }
            return result;
        }

        /// <summary>
        /// The journal may be up to 64 MiB (67,108,864 bytes) and its embedded record up to 32 MiB.
        /// The record must look freshly accepted: retry count 0, and no server acceptance,
        /// schedule, archive path or acknowledgement. A Pending one must still be
        /// awaiting_submission. It is then validated in intake mode against the decoded input.
        /// Invalid base64 throws FormatException, which ReadIntakes turns into a recovery error.
        /// </summary>
        private IntakeEntry ReadIntake(string path, Guid id)
        {
            long length = new FileInfo(path).Length;
            if (length < 1L || length > 64L * 1024L * 1024L)
            {
                throw RecoveryError("The intake transaction size is invalid.");
            }
            byte[] data = File.ReadAllBytes(path);
            Serialization.ValidateExactTopLevelObjectKeys<IntakeTransaction>(data);
            IntakeTransaction transaction = Serialization.FromJsonBytes<IntakeTransaction>(data);
            if (transaction.SchemaVersion != 1 || transaction.RecordJson == null
                || (transaction.State != "pending" && transaction.State != "failed"))
            {
                throw RecoveryError("The intake transaction format is invalid.");
            }
            byte[] recordBytes = Encoding.UTF8.GetBytes(transaction.RecordJson);
            if (recordBytes.Length > MaximumJobRecordBytes)
            {
                throw RecoveryError("The intake record exceeds its size bound.");
            }
            Serialization.ValidateExactTopLevelObjectKeys<JobRecord>(recordBytes);
            JobRecord record = Serialization.FromJsonBytes<JobRecord>(recordBytes);
            JobState state = transaction.State == "pending" ? JobState.Pending : JobState.Failed;
            byte[] input = transaction.InputBase64 == null ? null : Convert.FromBase64String(transaction.InputBase64);
            if (record.JobId != id || (input != null && input.Length > InputParser.MaximumInputBytes)
                || record.RetryCount != 0 || record.ServerAcceptedAtUtc.HasValue || record.NextAttemptUtc.HasValue
                || record.ArchivePath != null || record.AcknowledgedAtUtc.HasValue
                || (state == JobState.Pending && record.DeliveryStage != "awaiting_submission"))
            {
                throw RecoveryError("The intake transaction identity or initial state is invalid.");
            }
            ValidateRecord(record, state, GetRecordPath(state, id), input, true);
            return new IntakeEntry { Path = path, Record = record, State = state, Input = input };
        }

        /// <summary>
        /// True when any state or spool directory holds a file named after the job id with any
        /// extension.
        /// </summary>
        private bool HasIntakeCompanion(Guid id)
        {
            return AllStates.Any(state => Directory.Exists(GetStateDirectory(state))
                && Directory.EnumerateFiles(GetStateDirectory(state), id.ToString("D") + ".*").Any())
                || new[] { RequestSpoolDirectory, ResultSpoolDirectory }.Any(directory =>
                Directory.Exists(directory) && Directory.EnumerateFiles(directory, id.ToString("D") + ".*").Any());
        }

        /// <summary>
        /// Registers a record once. A second record with the same id, or an original whose source
        /// was already seen, is a conflict; retries are exempt from the source check.
        /// </summary>
        private static void AddRecoveryIdentity(
            RecoveryPlan plan, Dictionary<Guid, JobRecord> records, HashSet<SourceIdentity> sources, JobRecord record)
        {
            if (records.ContainsKey(record.JobId)
                || (record.RetryOfJobId == null && !sources.Add(record.GetSourceIdentity())))
            {
                throw RecoveryError("The retained queue has a conflicting job or source identity.");
            }
            records.Add(record.JobId, record);
            plan.Records.Add(record);
        }

        /// <summary>
        /// Compares only fields fixed at intake, so a rewrite that changed progress fields such as
        /// stage or status still matches.
        /// </summary>
        private static bool SameFrozenIdentity(JobRecord left, JobRecord right)
        {
            return left.JobId == right.JobId
                && left.InstallationId == right.InstallationId
                && left.RetryOfJobId == right.RetryOfJobId
                && left.AcceptedAtUtc == right.AcceptedAtUtc
                && left.GetSourceIdentity().Equals(right.GetSourceIdentity())
                && left.CanonicalRequest == right.CanonicalRequest
                && left.RequestSpoolFile == right.RequestSpoolFile
                && left.Operation == right.Operation
                && left.CalculationContract == right.CalculationContract
                && left.CalculationVersion == right.CalculationVersion
                && left.TransportGeneration == right.TransportGeneration;
        }

        /// <summary>
        /// Compares the serialized bytes, so any field difference counts.
        /// </summary>
        private static void RequireIdenticalRecord(JobRecord left, JobRecord right)
        {
            if (!Serialization.ToJsonBytes(left).SequenceEqual(Serialization.ToJsonBytes(right)))
            {
                throw RecoveryError("The intake transaction conflicts with its queue record.");
            }
        }

        private static void RequireMatchingInput(string path, JobRecord record)
        {
            if (new FileInfo(path).Length != record.SourceLength)
            {
                throw RecoveryError("The intake spool length conflicts with its transaction.");
            }
            using (FileStream stream = File.OpenRead(path))
            {
                if (SourceIdentity.ComputeSha256Hex(stream) != record.SourceSha256)
                {
                    throw RecoveryError("The intake spool checksum conflicts with its transaction.");
                }
            }
        }

        /// <summary>
        /// The file must not be longer than expected and must equal its first bytes. For a 10-byte
        /// owner, a 4-byte marker matching bytes 0-3 passes, while a 12-byte marker fails.
        /// </summary>
        private static void RequireBytePrefix(string path, byte[] expected)
        {
            long length = new FileInfo(path).Length;
            if (length > expected.Length || !File.ReadAllBytes(path).SequenceEqual(expected.Take((int)length)))
            {
                throw RecoveryError("An interrupted write conflicts with its validated owner.");
            }
        }

        /// <summary>
        /// Queued, not immediate. The residue name appends a random 32-hex-digit GUID and .residue,
        /// so repeated crashes on the same file never collide.
        /// </summary>
        private void PreserveResidue(RecoveryPlan plan, string path)
        {
            plan.Actions.Add(() =>
            {
                Directory.CreateDirectory(ResidueDirectory);
                File.Move(path, Path.Combine(ResidueDirectory, Path.GetFileName(path) + "."
                    + Guid.NewGuid().ToString("N") + ".residue"));
            });
        }

        private static string TemporaryTarget(string path)
        {
            string target;
            return AtomicFile.TryGetTemporaryTarget(path, out target) ? target : null;
        }

        /// <summary>
        /// The .json suffix must match exactly (ordinal), and the name must be a non-empty D-format
        /// GUID.
        /// </summary>
        private static Guid RecordIdFromPath(string path)
        {
            Guid id;
            if (!path.EndsWith(".json", StringComparison.Ordinal)
                || !Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out id)
                || id == Guid.Empty)
            {
                throw RecoveryError("An interrupted write has an unrecognized destination.");
            }
            return id;
        }

        private static void RequireRecordName(string path, Guid id)
        {
            if (!string.Equals(Path.GetFileName(path), GetRecordFileName(id), StringComparison.OrdinalIgnoreCase))
            {
                throw RecoveryError("The record filename conflicts with its job identity.");
            }
        }

        /// <summary>
        /// Turns a deserialization failure into a RecoveryError; size failures from ReadRecord are
        /// already JobStoreException.
        /// </summary>
        private static JobRecord ReadRecoveryRecord(string path)
        {
            try { return ReadRecord(path); }
            catch (Exception exception) when (IsJsonReadFailure(exception))
            {
                throw RecoveryError("A retained queue record is incomplete or malformed.");
            }
        }

        private static bool IsJsonReadFailure(Exception exception)
        {
            return exception is SerializationException || exception is XmlException;
        }

        /// <summary>
        /// Every recovery failure carries the same guidance sentence after its specific message.
        /// </summary>
        private static JobStoreException RecoveryError(string message)
        {
            return new JobStoreException(message + " Retained bytes were preserved; resolve the interrupted state before retrying.");
        }

        /// <summary>
        /// A missing path passes. An existing root must be a real directory, and no entry at any
        /// depth may be a reparse point such as a symbolic link or junction, so recovery never
        /// follows links out of the data directory.
        /// </summary>
        private static void RejectRedirectedRecoveryTree(string path, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!Directory.Exists(path) && !File.Exists(path))
            {
                return;
            }
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) == 0)
            {
                throw RecoveryError("The recovery directory is redirected or invalid.");
            }
            foreach (FileSystemInfo item in new DirectoryInfo(path).EnumerateFileSystemInfos())
            {
                token.ThrowIfCancellationRequested();
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw RecoveryError("A recovery entry is redirected.");
                }
                if (item is DirectoryInfo)
                {
                    RejectRedirectedRecoveryTree(item.FullName, token);
                }
            }
        }

        /// <summary>
        /// Actions run in insertion order with a cancellation check between them. A throw or
        /// cancellation stops partway and leaves the rest undone for the next inspection.
        /// </summary>
        sealed class RecoveryPlan
        {
            internal void Apply(CancellationToken token)
            {
                foreach (Action operation in Actions)
                {
                    token.ThrowIfCancellationRequested();
                    operation();
                }
            }

            internal readonly List<JobRecord> Records = new List<JobRecord>();
            internal readonly List<Action> Actions = new List<Action>();
        }

        /// <summary>
        /// All four members must be present in the JSON. State holds a state directory name, of
        /// which ReadIntake accepts only pending or failed, and InputBase64 is null when the job
        /// had no captured input.
        /// </summary>
        [DataContract]
        internal sealed class IntakeTransaction
        {
            [DataMember(Name = "schema_version", IsRequired = true)] public int SchemaVersion { get; set; }
            [DataMember(Name = "state", IsRequired = true)] public string State { get; set; }
            [DataMember(Name = "record_json", IsRequired = true)] public string RecordJson { get; set; }
            [DataMember(Name = "input_base64", IsRequired = true)] public string InputBase64 { get; set; }
        }

        /// <summary>
        /// A journal read back by ReadIntake, together with the file path that is deleted after
        /// replay.
        /// </summary>
        sealed class IntakeEntry
        {
            internal string Path;
            internal JobRecord Record;
            internal JobState State;
            internal byte[] Input;
        }
    }
}
