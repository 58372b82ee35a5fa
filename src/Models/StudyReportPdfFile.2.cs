using FellowOakDicom;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TelemedicineDicomListener.Models
{
    /// <summary>
    /// Represents a study report *.pdf File recognised by its file name
    /// </summary>
    public class StudyReportPdfFile
    {
        private static Regex[] _reportFileNameRegEx;

        static StudyReportPdfFile()
        {
            _reportFileNameRegEx = new Regex[] {
                // Pattern 1: Rep_<patient id>_<anything>.pdf
                new Regex(@"^Rep_(.{1,64})_(?:.+)\.pdf$", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromMinutes(1)),

                // Pattern 2: <patient id><letters or underscores><date digits>.pdf
                new Regex(@"^([^_]{1,64})[a-z_]+(\d{8,14})\.pdf$", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromMinutes(1))
            };
        }

        public StudyReportPdfFile()
        {
        }

        public string Id { get; set; }
        public DateTime FoundAt { get; set; }
        public string StudyInstanceUid { get; set; }
        public string PatientId { get; set; }
        public DateTime? StudyDate { get; set; }
        public FileInfo FileReference { get; set; }
        public FileState State { get; set; }
        public string StateDescription { get; set; }

        public static StudyReportPdfFile FromFile(String filePath)
        {
            // The regexes see only the file name, so directory names never affect recognition and
            // the name also serves as Id.
            var fileInfo = Path.GetFileName(filePath);

            Match match = null;
            // Patterns are tried in order and the first match wins, so Rep_ names are never read
            // as pattern 2.
            foreach (var regEx in _reportFileNameRegEx)
            {
                match = regEx.Match(fileInfo);
                if (match.Success && match.Groups.Count >= 2)
                {
                    break;
                }

                // Reset match if the current regex didn't match
                match = null;
            }

            if (match == null)
            {
                return null;
            }

            DateTime? pdfStudyDate = null;
            // Only pattern 2 captures a date; for Rep_ names group 2 is non-capturing and
            // StudyDate stays null.
            if (match.Groups.Count >= 3)
            {
                var pdfDateString = match.Groups[2].Value;
                if (pdfDateString.Length >= 8)
                {
                    // Parse the first 8 chars (yyyyMMdd)
                    pdfStudyDate = DateTime.ParseExact(pdfDateString.Substring(0, 8), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            var result = new StudyReportPdfFile
            {
                Id = fileInfo,
                State = FileState.Found,
                PatientId = match.Groups[1].Value,
                StudyDate = pdfStudyDate,
                FileReference = new FileInfo(filePath),
                FoundAt = DateTime.Now
            };

            return result;
        }

        public String StateToString()
        {
            if (StateDescription != null)
            {
                return $"{State}: {StateDescription}";
            }

            return State.ToString();
        }

        public override string ToString()
        {
            return $"{this.Id}; {this.PatientId}; {this.StateToString()}";
        }

        public enum FileState
        {
            Found,
            Uploading,
            Finished,
            Paused,
            Error
        }
    }
}
