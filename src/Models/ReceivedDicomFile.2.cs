using FellowOakDicom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace TelemedicineDicomListener.Models
{
    /// <summary>
    /// Represents a *.dcm File found in the configured folder for Storage or Storage-Groups
    /// </summary>
    public class ReceivedDicomFile
    {
        private ReceivedDicomFile()
        {
            // Prevent instantiation without factory method
        }

        /// <summary>
        /// The id is the SOP Instance UID, so two files holding the same instance share one id.
        /// </summary>
        public string Id { get { return this.SOPInstanceUID; } }
        public string Salt { get; set; }
        public DateTime ReceivedAt { get; set; }
        public DateTime StudyDate { get; set; }
        public string SOPInstanceUID { get; set; }
        public string StudyInstanceUid { get; set; }
        public string StudyDescription { get; set; }
        public string PatientName { get; set; }
        public DateTime PatientBirthDate { get; set; }
        public FileInfo FileReference { get; set; }
        public string FromAeTitle { get; set; }
        public FileActions Action { get; set; }
        public IEnumerable<Guid> ExchangeDestinations { get; set; }
        public string SendToEmail { get; set; }
        public bool PatientExists { get; set; }
        public bool SendToPatient { get; set; }
        public FileStates State { get; set; }
        public string StateDescription { get; set; }

        public static ReceivedDicomFile FromFile(String filePath)
        {
            return ReceivedDicomFile.FromFile(new FileInfo(filePath));
        }

        public static ReceivedDicomFile FromFile(FileInfo fileInfo)
        {
            if (fileInfo == null ||
                !fileInfo.Exists)
            {
                return null;
            }

            try
            {
                // Opening reads only the DICOM structure; the values below are taken from its
                // dataset.
                var dicomFile = DicomFile.Open(fileInfo.FullName);

                var result = new ReceivedDicomFile()
                {
                    FileReference = fileInfo,
                    SOPInstanceUID = dicomFile.Dataset.GetSingleValue<string>(DicomTag.SOPInstanceUID),
                    StudyInstanceUid = dicomFile.Dataset.GetSingleValue<string>(DicomTag.StudyInstanceUID),
                    StudyDescription = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.StudyDescription, string.Empty),
                    StudyDate = dicomFile.Dataset.GetSingleValueOrDefault<DateTime>(DicomTag.StudyDate, DateTime.MinValue),
                    PatientName = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.PatientName, "N/A"),
                    PatientBirthDate = dicomFile.Dataset.GetSingleValueOrDefault<DateTime>(DicomTag.PatientBirthDate, DateTime.MinValue),
                    ReceivedAt = DateTime.Now
                };

                return result;
            }
            catch (DicomFileException)
            {
                return null;
            }
            catch (DicomDataException ex)
            {
                System.Diagnostics.Log.WriteLineWithDate("ReceivedDicomFile.FromFile: DicomDataException \r\n" + ex);
                return null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Log.WriteLineWithDate("ReceivedDicomFile.FromFile: Exception \r\n" + ex);
                return null;
            }
        }

        public String StateToString()
        {
            if (StateDescription != null)
            {
                return $"{State}: {StateDescription} -> {Action}";
            }

            return $"{State} -> {Action}";
        }

        public override string ToString()
        {
            return $"{this.Id}; {this.StudyInstanceUid}; {this.PatientName}; {this.StateToString()}";
        }

        public enum FileActions
        {
            Storage,
            StorageGroup,
            Exchange,
            View
        }

        public enum FileStates
        {
            Received,
            Imported,
            Found,
            Uploading,
            Finished,
            Paused,
            Error
        }
    }
}
