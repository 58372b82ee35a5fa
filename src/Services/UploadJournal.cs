using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TelemedicineDicomListener.Models;

namespace TelemedicineDicomListener.Services
{
    /// <summary>
    /// Tracks the files that need to go out to the server on a journal folder:
    /// one small JSON file per file in the send queue. A file stays there until
    /// its entry is removed, so it is not lost when the app crashes, and the
    /// journal decides what is treated as an upload that stopped the whole app
    /// (and must not be retried any more).
    /// </summary>
    public static class UploadJournal
    {
        /// <summary>
        /// How many times an upload in progress may be interrupted before that
        /// file is considered an upload that stops the whole app and is not
        /// retried any more.
        /// </summary>
        public const int CrashLimit = 2;

        /// <summary>
        /// The message shown to the operator for a file that is not being
        /// retried any more because of the reason above.
        /// </summary>
        public const string CrashLimitMessage = "Upload stopped the app repeatedly";

        /// <summary>
        /// Records and their .tmp files share this folder, so the Move below stays inside one
        /// folder.
        /// </summary>
        private static DirectoryInfo Directory => Program.QueueDirectoryInfo;

        /// <summary>The per-file context the journal keeps between saves.</summary>
        private sealed class Entry
        {
            /// <summary>
            /// The record file's name without ".json". Keeping it for the same object means every
            /// save overwrites the same record.
            /// </summary>
            public string Id { get; init; }
            public int CrashCount { get; set; }
        }

        /// <summary>
        /// Entries are keyed by object identity, not by path. A new ReceivedDicomFile for the same
        /// path gets a new Id and so a second record file.
        /// </summary>
        private static readonly ConditionalWeakTable<ReceivedDicomFile, Entry> Entries =
            new ConditionalWeakTable<ReceivedDicomFile, Entry>();

        private static readonly object SyncRoot = new object();

        #region Journal records

        /// <summary>
        /// Serialized by property name with System.Text.Json. Renaming a property makes existing
        /// records read back with that value empty.
        /// </summary>
        private sealed class Record
        {
            /// <summary>The server request for the file was in progress when the record was written.</summary>
            public bool InFlight { get; set; }
            public int CrashCount { get; set; }
            public string FilePath { get; set; }
            public ReceivedDicomFile.FileStates State { get; set; }
            public string StateDescription { get; set; }
            public ReceivedDicomFile.FileActions Action { get; set; }
            public string FromAeTitle { get; set; }
            public List<Guid> ExchangeDestinations { get; set; }
            public string SendToEmail { get; set; }
            public bool PatientExists { get; set; }
            public bool SendToPatient { get; set; }
            public string Salt { get; set; }
        }

        #endregion

        #region Save, mark and remove

        /// <summary>
        /// Writes the file's current state to the journal. Called every time that
        /// state changes, so that after a crash the app can decide what to redo.
        /// </summary>
        public static void Save(ReceivedDicomFile file) => Write(file, inFlight: false);

        /// <summary>
        /// Marks the given files as the ones the app is working on right now
        /// (the server request about to be made): after a crash they are the
        /// prime suspects of having stopped the app.
        /// </summary>
        public static void MarkInFlight(IEnumerable<ReceivedDicomFile> files)
        {
            // Each file is written separately. A crash part way through leaves only the earlier
            // files marked.
            foreach (var file in files)
            {
                Write(file, inFlight: true);
            }
        }

        /// <summary>
        /// Whether the file was being worked on when the app stopped before - the
        /// app is about to redo it from zero, which a file that already stops the
        /// app shouldn't do over and over.
        /// </summary>
        public static bool IsSuspect(ReceivedDicomFile file)
        {
            // CrashCount is raised only in Restore, so only files restored after an interrupted
            // upload can be suspects.
            return file != null && Entries.TryGetValue(file, out var entry) && entry.CrashCount > 0;
        }

        private static void Write(ReceivedDicomFile file, bool inFlight)
        {
            // Files without a FileReference are never journaled.
            if (file?.FileReference == null)
            {
                return;
            }

            var entry = GetEntry(file);
            // A Paused file is stored as Imported so it is picked up again after a restart.
            // StateDescription is kept only for the Error state.
            var record = new Record
            {
                InFlight = inFlight,
                CrashCount = entry.CrashCount,
                FilePath = file.FileReference.FullName,
                State = file.State == ReceivedDicomFile.FileStates.Paused ? ReceivedDicomFile.FileStates.Imported : file.State,
                StateDescription = file.State == ReceivedDicomFile.FileStates.Error ? file.StateDescription : null,
                Action = file.Action,
                FromAeTitle = file.FromAeTitle,
                ExchangeDestinations = file.ExchangeDestinations?.ToList(),
                SendToEmail = file.SendToEmail,
                PatientExists = file.PatientExists,
                SendToPatient = file.SendToPatient,
                Salt = file.Salt
            };

            try
            {
                var path = GetRecordPath(entry);
                var tempPath = path + ".tmp";
                lock (SyncRoot)
                {
                    // Writing to the .tmp first and then replacing means a crash mid-write leaves
                    // the previous record whole. Restore deletes the leftover .tmp.
                    File.WriteAllText(tempPath, JsonSerializer.Serialize(record));
                    File.Move(tempPath, path, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                // A failed write is only logged, so the record on disk keeps its previous content.
                Log.WriteLineWithDate("UploadJournal.Save failed for " + file.FileReference.FullName + ": " + ex.Message);
            }
        }

        /// <summary>The file's entry in the journal is not needed any more.</summary>
        public static void Remove(ReceivedDicomFile file)
        {
            // A file that was never saved has no entry and no record, so there is nothing to
            // delete.
            if (file == null || !Entries.TryGetValue(file, out var entry))
            {
                return;
            }

            try
            {
                lock (SyncRoot)
                {
                    File.Delete(GetRecordPath(entry));
                }
                // The entry is dropped only after the delete succeeded, so a failed delete can be
                // retried with the same Id.
                Entries.Remove(file);
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate("UploadJournal.Remove failed for " + file.FileReference?.FullName + ": " + ex.Message);
            }
        }

        #endregion

        #region Restore

        /// <summary>
        /// Reads the journal folder: its one file for each file that the app had
        /// not finished, so it is re-checked and sent again (the returned files
        /// have to be put back into the send queue).
        /// Files with too many interrupted uploads are returned in the error state.
        /// An entry whose DICOM file is gone is removed; an entry that can not be
        /// read is skipped. The others are not affected because of it.
        /// </summary>
        public static List<ReceivedDicomFile> Restore()
        {
            var files = new List<ReceivedDicomFile>();
            foreach (var recordFile in Directory.EnumerateFiles("*.json"))
            {
                try
                {
                    var record = JsonSerializer.Deserialize<Record>(File.ReadAllText(recordFile.FullName));
                    var dicomFile = record?.FilePath == null ? null : ReceivedDicomFile.FromFile(record.FilePath);
                    if (dicomFile == null)
                    {
                        Log.WriteLineWithDate("UploadJournal.Restore: " + record?.FilePath + " is missing or unreadable, dropping it");
                        // This also removes a record that reads back as null or has no path. A
                        // record whose JSON can not be read throws instead, and is left on disk.
                        recordFile.Delete();
                        continue;
                    }

                    dicomFile.State = record.State;
                    dicomFile.StateDescription = record.StateDescription;
                    dicomFile.Action = record.Action;
                    dicomFile.FromAeTitle = record.FromAeTitle;
                    dicomFile.ExchangeDestinations = record.ExchangeDestinations;
                    dicomFile.SendToEmail = record.SendToEmail;
                    dicomFile.PatientExists = record.PatientExists;
                    dicomFile.SendToPatient = record.SendToPatient;
                    dicomFile.Salt = record.Salt;

                    // An upload that was in flight when the app stopped counts as one more crash.
                    var entry = new Entry
                    {
                        Id = Path.GetFileNameWithoutExtension(recordFile.Name),
                        CrashCount = record.InFlight ? record.CrashCount + 1 : record.CrashCount
                    };
                    // Reattaching the record's own Id makes the Write below overwrite this record
                    // instead of creating a second one.
                    Entries.AddOrUpdate(dicomFile, entry);
                    if (record.InFlight)
                    {
                        Log.WriteLineWithDate($"UploadJournal.Restore: the app stopped while uploading {record.FilePath} ({entry.CrashCount}/{CrashLimit})");
                    }

                    // From now on this file is no longer checked or sent to the server again.
                    if (entry.CrashCount >= CrashLimit && dicomFile.State != ReceivedDicomFile.FileStates.Error)
                    {
                        // With CrashLimit 2, the first interrupted upload gives count 1 and the
                        // file is retried. The second gives 2 and it stops here. A file already in
                        // Error keeps its own description.
                        dicomFile.State = ReceivedDicomFile.FileStates.Error;
                        dicomFile.StateDescription = CrashLimitMessage;
                    }

                    // The raised count is stored with InFlight false. For example, a record with
                    // InFlight true and count 1 is written back with count 2. A crash before the
                    // next MarkInFlight therefore does not count again.
                    Write(dicomFile, inFlight: false);
                    files.Add(dicomFile);
                }
                catch (Exception ex)
                {
                    Log.WriteLineWithDate("UploadJournal.Restore failed for " + recordFile.Name + ": " + ex.Message);
                }
            }

            // Leftovers of writes that the app stopped before they could end.
            foreach (var tempFile in Directory.EnumerateFiles("*.tmp"))
            {
                // This runs after the .json pass, so only abandoned temp writes are removed.
                tempFile.Delete();
            }

            return files;
        }

        /// <summary>
        /// Gets the file path (compared without regard to case) of every file recorded in the journal folder.
        /// </summary>
        public static HashSet<string> GetPendingFilePaths()
        {
            // Case-insensitive to match Windows paths. Records pointing at the same file collapse
            // into one entry.
            var filePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var recordFile in Directory.EnumerateFiles("*.json"))
            {
                try
                {
                    var record = JsonSerializer.Deserialize<Record>(File.ReadAllText(recordFile.FullName));
                    if (record?.FilePath != null)
                    {
                        filePaths.Add(record.FilePath);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLineWithDate("UploadJournal.GetPendingFilePaths failed for " + recordFile.Name + ": " + ex.Message);
                }
            }
            return filePaths;
        }

        #endregion

        private static Entry GetEntry(ReceivedDicomFile file) => Entries.GetValue(file, _ => new Entry { Id = Guid.NewGuid().ToString("N") });

        private static string GetRecordPath(Entry entry) => Path.Combine(Directory.FullName, entry.Id + ".json");
    }
}
