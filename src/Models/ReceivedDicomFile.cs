/*
 * Describes one received DICOM file: header fields read once from disk, plus state for later
 * processing. FromFile opens the file, copies the identifying tags and stamps ReceivedAt with
 * local time. On a missing file or any read failure it returns null instead of throwing, and it
 * logs every failure except DicomFileException. State, Action and StateDescription are not set by
 * FromFile and are only rendered by StateToString and ToString.
 */
using FellowOakDicom;
using System;
using System.Collections.Generic;
using System.IO;

namespace TelemedicineDicomListener.Models;

public class ReceivedDicomFile
{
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

    public enum FileActions
    {
        Storage,
        StorageGroup,
        Exchange,
        View
    }

    /// <summary>
    /// Id is the SOP Instance UID, so two files holding the same instance share an Id.
    /// </summary>
    public string Id => SOPInstanceUID;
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

    /// <summary>
    /// Private, so instances come only from FromFile.
    /// </summary>
    private ReceivedDicomFile()
    {
    }

    public static ReceivedDicomFile FromFile(string filePath)
    {
        return FromFile(new FileInfo(filePath));
    }

    public static ReceivedDicomFile FromFile(FileInfo fileInfo)
    {
        // A null or nonexistent file gives null without an attempt to open it.
        if (fileInfo == null || !fileInfo.Exists)
            return null;

        try
        {
            // ReceivedAt is local time.
            var dicomFile = DicomFile.Open(fileInfo.FullName);

            // The two UIDs use GetSingleValue, which throws when the tag is missing, so a file
            // lacking either one lands in the catches and gives null. The other fields fall back
            // to defaults: an empty description, DateTime.MinValue for the dates, and "N/A" for
            // the name.
            return new ReceivedDicomFile
            {
                FileReference = fileInfo,
                SOPInstanceUID = dicomFile.Dataset.GetSingleValue<string>(DicomTag.SOPInstanceUID),
                StudyInstanceUid = dicomFile.Dataset.GetSingleValue<string>(DicomTag.StudyInstanceUID),
                StudyDescription = dicomFile.Dataset.GetSingleValueOrDefault(DicomTag.StudyDescription, string.Empty),
                StudyDate = dicomFile.Dataset.GetSingleValueOrDefault(DicomTag.StudyDate, DateTime.MinValue),
                PatientName = dicomFile.Dataset.GetSingleValueOrDefault(DicomTag.PatientName, "N/A"),
                PatientBirthDate = dicomFile.Dataset.GetSingleValueOrDefault(DicomTag.PatientBirthDate, DateTime.MinValue),
                ReceivedAt = DateTime.Now
            };
        }
        catch (DicomFileException) { }
        catch (DicomDataException e) { Log.WriteLineWithDate($"ReceivedDicomFile.FromFile: DicomDataException \r\n{e}"); }
        catch(Exception e) { Log.WriteLineWithDate($"ReceivedDicomFile.FromFile: Exception \r\n{e}"); }
        return null;
    }

    public string StateToString()
    {
        // For example, State Error with description "timeout" and Action Storage gives "Error:
        // timeout -> Storage".
        return StateDescription != null ? $"{State}: {StateDescription} -> {Action}" : $"{State} -> {Action}";
    }

    public override string ToString()
    {
        return $"{Id}; {StudyInstanceUid}; {PatientName}; {StateToString()}";
    }
}
