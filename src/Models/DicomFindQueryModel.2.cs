using FellowOakDicom;
using FellowOakDicom.Network;
using System;
using System.Linq;

namespace TelemedicineDicomListener.Models
{
    /// <summary>
    /// Represents parsed query parameters from a DICOM Find request
    /// </summary>
    public class DicomFindQueryModel
    {
        // Patient level
        public string PatientName { get; set; }
        public string PatientID { get; set; }
        public string PatientBirthDate { get; set; }
        public string PatientSex { get; set; }

        // Study level
        public string StudyInstanceUID { get; set; }
        public string StudyDate { get; set; }
        public string StudyTime { get; set; }
        public string AccessionNumber { get; set; }
        public string StudyID { get; set; }
        public string StudyDescription { get; set; }
        public string ReferringPhysicianName { get; set; }

        // Series level
        public string SeriesInstanceUID { get; set; }
        public string SeriesNumber { get; set; }
        public string SeriesDescription { get; set; }
        public string Modality { get; set; }
        public string BodyPartExamined { get; set; }

        // Instance level
        public string SOPInstanceUID { get; set; }
        public string InstanceNumber { get; set; }

        // Query information
        public string QueryRetrieveLevel { get; set; }

        /// <summary>
        /// Parse a DICOM Find request into a structured query model
        /// </summary>
        public static DicomFindQueryModel FromRequest(DicomCFindRequest request)
        {
            // C-FIND, C-GET and C-MOVE all carry their identifier in Dataset, so the three
            // overloads share one parser and yield the same model.
            return FromDataset(request.Dataset);
        }

        public static DicomFindQueryModel FromRequest(DicomCGetRequest request)
        {
            return FromDataset(request.Dataset);
        }

        public static DicomFindQueryModel FromRequest(DicomCMoveRequest request)
        {
            return FromDataset(request.Dataset);
        }

        /// <summary>
        /// A tag that is absent stays null while a tag that is present but empty becomes an empty
        /// string, yet the Has* checks treat both as "no filter".
        /// </summary>
        private static DicomFindQueryModel FromDataset(DicomDataset dataset)
        {
            // QueryRetrieveLevel defaults to "STUDY" when the request omits it; every other field
            // is read through GetStringValue and never throws.
            var query = new DicomFindQueryModel
            {
                QueryRetrieveLevel = dataset.GetSingleValueOrDefault(DicomTag.QueryRetrieveLevel, "STUDY"),

                // Patient tags
                PatientName = GetStringValue(dataset, DicomTag.PatientName),
                PatientID = GetStringValue(dataset, DicomTag.PatientID),
                PatientBirthDate = GetStringValue(dataset, DicomTag.PatientBirthDate),
                PatientSex = GetStringValue(dataset, DicomTag.PatientSex),

                // Study tags
                StudyInstanceUID = GetStringValue(dataset, DicomTag.StudyInstanceUID),
                StudyDate = GetStringValue(dataset, DicomTag.StudyDate),
                StudyTime = GetStringValue(dataset, DicomTag.StudyTime),
                AccessionNumber = GetStringValue(dataset, DicomTag.AccessionNumber),
                StudyID = GetStringValue(dataset, DicomTag.StudyID),
                StudyDescription = GetStringValue(dataset, DicomTag.StudyDescription),
                ReferringPhysicianName = GetStringValue(dataset, DicomTag.ReferringPhysicianName),

                // Series tags
                SeriesInstanceUID = GetStringValue(dataset, DicomTag.SeriesInstanceUID),
                SeriesNumber = GetStringValue(dataset, DicomTag.SeriesNumber),
                SeriesDescription = GetStringValue(dataset, DicomTag.SeriesDescription),
                Modality = GetStringValue(dataset, DicomTag.Modality),
                BodyPartExamined = GetStringValue(dataset, DicomTag.BodyPartExamined),

                // Instance tags
                SOPInstanceUID = GetStringValue(dataset, DicomTag.SOPInstanceUID),
                InstanceNumber = GetStringValue(dataset, DicomTag.InstanceNumber)
            };

            return query;
        }

        /// <summary>
        /// Helper method to safely extract string values from dataset
        /// </summary>
        private static string GetStringValue(DicomDataset dataset, DicomTag tag)
        {
            // Checking Contains first keeps "tag not sent" (null) apart from "tag sent empty",
            // which GetSingleValueOrDefault would turn into an empty string.
            if (!dataset.Contains(tag))
                return null;

            try
            {
                // Any read failure, such as a value the tag's type cannot convert to a string, is
                // swallowed and reported as null, the same as a missing tag.
                return dataset.GetSingleValueOrDefault<string>(tag, string.Empty)?.Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Check if this query contains patient-level filters
        /// </summary>
        public bool HasPatientName => !string.IsNullOrEmpty(PatientName) && PatientName != "*";
        /// <summary>
        /// A lone "*" means match everything, so it counts as no filter; the UID checks below do
        /// not exclude "*".
        /// </summary>
        public bool HasPatientID => !string.IsNullOrEmpty(PatientID) && PatientID != "*";
        public bool HasStudyInstanceUID => !string.IsNullOrEmpty(StudyInstanceUID);
        public bool HasSeriesInstanceUID => !string.IsNullOrEmpty(SeriesInstanceUID);
        public bool HasSOPInstanceUID => !string.IsNullOrEmpty(SOPInstanceUID);
        public bool HasStudyDate => !string.IsNullOrEmpty(StudyDate) && StudyDate != "*";
        public bool HasModality => !string.IsNullOrEmpty(Modality) && Modality != "*";
        public bool HasAccessionNumber => !string.IsNullOrEmpty(AccessionNumber) && AccessionNumber != "*";

        /// <summary>
        /// Match a value against a DICOM pattern (supports * and ? wildcards)
        /// </summary>
        public static bool MatchesDicomPattern(string value, string pattern)
        {
            // Empty or "*" patterns match every value, including null; otherwise a null or empty
            // value never matches.
            if (string.IsNullOrEmpty(pattern) || pattern == "*")
                return true;

            if (string.IsNullOrEmpty(value))
                return false;

            // Convert DICOM wildcard pattern to regex
            // DICOM uses ? for single char and * for multiple chars
            var regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                                        .Replace("\\*", ".*")
                                        .Replace("\\?", ".") + "$";

            // The pattern is escaped before the wildcards are restored, so other regex characters
            // match literally; "SMITH*" becomes ^SMITH.*$, and the match ignores case.
            return System.Text.RegularExpressions.Regex.IsMatch(value, regexPattern,
                                                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Match a DICOM date range (supports YYYYMMDD-YYYYMMDD format)
        /// </summary>
        public static bool MatchesDateRange(string value, string pattern)
        {
            // Bounds are compared as ordinal strings, which orders fixed-width YYYYMMDD correctly,
            // e.g. "20230115" lies within "20230101-20230131".
            if (string.IsNullOrEmpty(pattern) || pattern == "*")
                return true;

            if (string.IsNullOrEmpty(value))
                return false;

            // Check if it's a range
            if (pattern.Contains("-"))
            {
                // Either bound may be empty: "20230101-" has no upper limit and "-20230131" has no
                // lower one; anything after a second '-' is ignored.
                var parts = pattern.Split('-');
                var startDate = parts[0];
                var endDate = parts.Length > 1 ? parts[1] : string.Empty;

                if (!string.IsNullOrEmpty(startDate) && string.Compare(value, startDate, StringComparison.Ordinal) < 0)
                    return false;

                if (!string.IsNullOrEmpty(endDate) && string.Compare(value, endDate, StringComparison.Ordinal) > 0)
                    return false;

                return true;
            }

            // Single date or wildcard match
            return MatchesDicomPattern(value, pattern);
        }

        public override string ToString()
        {
            var parts = new[]
            {
                HasPatientName ? $"Patient: {PatientName}" : null,
                HasPatientID ? $"ID: {PatientID}" : null,
                HasStudyInstanceUID ? $"Study: {StudyInstanceUID}" : null,
                HasStudyDate ? $"Date: {StudyDate}" : null,
                HasModality ? $"Modality: {Modality}" : null,
                HasAccessionNumber ? $"Accession: {AccessionNumber}" : null
            }.Where(p => p != null);

            // Only active filters are listed, so a request with no filters prints just the level.
            return $"DICOM Query [{QueryRetrieveLevel}]: {string.Join(", ", parts)}";
        }
    }
}
