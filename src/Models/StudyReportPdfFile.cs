/*
 * Recognises report PDFs by their file name and extracts a patient id, and when the name carries
 * one, a study date. FromFile tries the name patterns in order and keeps the first that matches; a
 * name matching neither gives null. New instances start in Found, with FoundAt set to local time
 * and no StudyInstanceUid.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace TelemedicineDicomListener.Models;

public class StudyReportPdfFile
{
    public enum FileState
    {
        Found,
        Uploading,
        Finished,
        Paused,
        Error
    }

    /// <summary>
    /// The first pattern is Rep_&lt;id&gt;_&lt;rest&gt;.pdf. Its id group is greedy, so
    /// "Rep_123_A_B.pdf" yields the id "123_A", and it captures no date. The second pattern is an
    /// id of up to 64 characters without underscores, then letters or underscores, then 8–14 digits
    /// captured as a second group. Each match times out after one minute.
    /// </summary>
    private static readonly Regex[] _reportFileNameRegEx = new[]
    {
        new Regex(@"^Rep_(.{1,64})_(?:.+)\.pdf$", RegexOptions.Compiled | RegexOptions.IgnoreCase, TimeSpan.FromMinutes(1)),
        new Regex(@"^([^_]{1,64})[a-z_]+(\d{8,14})\.pdf$", RegexOptions.Compiled | RegexOptions.IgnoreCase, TimeSpan.FromMinutes(1))
    };

    public string Id { get; set; }
    public DateTime FoundAt { get; set; }
    public string StudyInstanceUid { get; set; }
    public string PatientId { get; set; }
    public DateTime? StudyDate { get; set; }
    public FileInfo FileReference { get; set; }
    public FileState State { get; set; }
    public string StateDescription { get; set; }

    public static StudyReportPdfFile FromFile(string filePath)
    {
        var fileName = Path.GetFileName(filePath);

        Match fileNameMatch = null;

        for (int i = 0; i < _reportFileNameRegEx.Length; i++)
        {
            var regEx = _reportFileNameRegEx[i];
            fileNameMatch = regEx.Match(fileName);
            if (fileNameMatch.Success == false || fileNameMatch.Groups.Count < 2)
            {
                // A failed match is reset to null, so the null check after the loop means that no
                // pattern matched.
                fileNameMatch = null;
                continue;
            }
            else
            {
                break;
            }
        }
        
        if (fileNameMatch == null)
            return null;

        DateTime? studyDate = null;
        // Only the second pattern has a second group, so names matching the first pattern get no
        // StudyDate.
        if (fileNameMatch.Groups.Count >= 3)
        {
            string dateStr = fileNameMatch.Groups[2].Value;
            if (dateStr.Length >= 8)
            {
                // The first eight digits are parsed as yyyyMMdd. Digits that do not form a valid
                // date make ParseExact throw a FormatException out of FromFile.
                studyDate = DateTime.ParseExact(dateStr.Substring(0, 8), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // The Id is the bare file name, not the full path.
        return new StudyReportPdfFile
        {
            Id = fileName,
            State = FileState.Found,
            PatientId = fileNameMatch.Groups[1].Value,
            StudyDate = studyDate,
            FileReference = new FileInfo(filePath),
            FoundAt = DateTime.Now
        };
    }

    public string StateToString()
    {
        return StateDescription != null ? $"{State}: {StateDescription}" : $"{State}";
    }

    public override string ToString()
    {
        return $"{Id}; {PatientId}; {StateToString()}";
    }
}
