/*
 * Turns the identifier dataset of an incoming C-FIND, C-GET or C-MOVE request into flat, trimmed
 * strings and provides matching helpers. All three FromRequest overloads go through FromDataset,
 * which reads each key through GetStringValue, so absent or unreadable elements become null. The
 * Has* properties tell which keys carry a real filter; for most keys an empty value or a lone "*"
 * counts as no filter. ToString uses them to summarise the query. MatchesDicomPattern and
 * MatchesDateRange compare a stored value against a query key that may use * and ? wildcards or a
 * start-end range.
 */
using FellowOakDicom.Network;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelemedicineDicomListener.Models;

public class DicomFindQueryModel
{
    public string PatientName { get; set; }
    public string PatientID { get; set; }
    public string PatientBirthDate { get; set; }
    public string PatientSex { get; set; }
    public string StudyInstanceUID { get; set; }
    public string StudyDate { get; set; }
    public string StudyTime { get; set; }
    public string AccessionNumber { get; set; }
    public string StudyID { get; set; }
    public string StudyDescription { get; set; }
    public string ReferringPhysicianName { get; set; }
    public string SeriesInstanceUID { get; set; }
    public string SeriesNumber { get; set; }
    public string SeriesDescription { get; set; }
    public string Modality { get; set; }
    public string BodyPartExamined { get; set; }
    public string SOPInstanceUID { get; set; }
    public string InstanceNumber { get; set; }
    public string QueryRetrieveLevel { get; set; }

    public static DicomFindQueryModel FromRequest(DicomCFindRequest request)
    {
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

    private static DicomFindQueryModel FromDataset(FellowOakDicom.DicomDataset dataset)
    {
        var model = new DicomFindQueryModel
        {
            QueryRetrieveLevel = dataset.GetSingleValueOrDefault(FellowOakDicom.DicomTag.QueryRetrieveLevel, "STUDY"),
            PatientName = GetStringValue(dataset, FellowOakDicom.DicomTag.PatientName),
            PatientID = GetStringValue(dataset, FellowOakDicom.DicomTag.PatientID),
            PatientBirthDate = GetStringValue(dataset, FellowOakDicom.DicomTag.PatientBirthDate),
            PatientSex = GetStringValue(dataset, FellowOakDicom.DicomTag.PatientSex),
            StudyInstanceUID = GetStringValue(dataset, FellowOakDicom.DicomTag.StudyInstanceUID),
            StudyDate = GetStringValue(dataset, FellowOakDicom.DicomTag.StudyDate),
            StudyTime = GetStringValue(dataset, FellowOakDicom.DicomTag.StudyTime),
            AccessionNumber = GetStringValue(dataset, FellowOakDicom.DicomTag.AccessionNumber),
            StudyID = GetStringValue(dataset, FellowOakDicom.DicomTag.StudyID),
            StudyDescription = GetStringValue(dataset, FellowOakDicom.DicomTag.StudyDescription),
            ReferringPhysicianName = GetStringValue(dataset, FellowOakDicom.DicomTag.ReferringPhysicianName),
            SeriesInstanceUID = GetStringValue(dataset, FellowOakDicom.DicomTag.SeriesInstanceUID),
            SeriesNumber = GetStringValue(dataset, FellowOakDicom.DicomTag.SeriesNumber),
            SeriesDescription = GetStringValue(dataset, FellowOakDicom.DicomTag.SeriesDescription),
            Modality = GetStringValue(dataset, FellowOakDicom.DicomTag.Modality),
            BodyPartExamined = GetStringValue(dataset, FellowOakDicom.DicomTag.BodyPartExamined),
            SOPInstanceUID = GetStringValue(dataset, FellowOakDicom.DicomTag.SOPInstanceUID),
            InstanceNumber = GetStringValue(dataset, FellowOakDicom.DicomTag.InstanceNumber)
        };

        return model;
    }

    public bool HasPatientName => !string.IsNullOrEmpty(PatientName) && PatientName != "*";
    public bool HasPatientID => !string.IsNullOrEmpty(PatientID) && PatientID != "*";
    /// <summary>
    /// Unlike the keys above, the UID keys only need to be non-empty, so a lone "*" still counts as
    /// set.
    /// </summary>
    public bool HasStudyInstanceUID => !string.IsNullOrEmpty(StudyInstanceUID);
    public bool HasSeriesInstanceUID => !string.IsNullOrEmpty(SeriesInstanceUID);
    public bool HasSOPInstanceUID => !string.IsNullOrEmpty(SOPInstanceUID);
    public bool HasStudyDate => !string.IsNullOrEmpty(StudyDate) && StudyDate != "*";
    public bool HasModality => !string.IsNullOrEmpty(Modality) && Modality != "*";
    public bool HasAccessionNumber => !string.IsNullOrEmpty(AccessionNumber) && AccessionNumber != "*";

    private static string GetStringValue(FellowOakDicom.DicomDataset dataset, FellowOakDicom.DicomTag tag)
    {
        // An absent tag gives null, and a present element that throws while being read as one
        // string also gives null.
        if (!dataset.Contains(tag))
            return null;

        try
        {
            var value = dataset.GetSingleValueOrDefault<string>(tag, string.Empty);
            return value?.Trim();
        }
        catch
        {
            return null;
        }
    }

    public static bool MatchesDicomPattern(string value, string pattern)
    {
        // An empty or "*" pattern matches every value, including a null one.
        if (string.IsNullOrEmpty(pattern) || pattern == "*")
            return true;

        if (string.IsNullOrEmpty(value))
            return false;

        // Escapes the pattern, then turns the escaped * and ? back into regex wildcards and
        // anchors both ends so the whole value must match. For example, "SMITH^J*" becomes
        // ^SMITH\^J.*$, which matches "smith^john" because case is ignored.
        string regexPattern = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(value, regexPattern, RegexOptions.IgnoreCase);
    }

    public static bool MatchesDateRange(string value, string pattern)
    {
        if (string.IsNullOrEmpty(pattern) || pattern == "*")
            return true;

        if (string.IsNullOrEmpty(value))
            return false;

        // A hyphen marks a range in which either bound may be left empty. Bounds are compared
        // ordinally as strings, which matches numeric order only for strings of equal length. For
        // example, "15" passes "10-20" and "15-", but fails "-12".
        if (pattern.Contains("-"))
        {
            var parts = pattern.Split('-');
            string startDate = parts[0];
            // Only the first two parts are used. A lone "-" leaves both bounds empty and so
            // matches any non-empty value.
            string endDate = parts.Length > 1 ? parts[1] : string.Empty;

            if (!string.IsNullOrEmpty(startDate) && string.Compare(value, startDate, StringComparison.Ordinal) < 0)
                return false;

            if (!string.IsNullOrEmpty(endDate) && string.Compare(value, endDate, StringComparison.Ordinal) > 0)
                return false;

            return true;
        }
        else
        {
            // Without a hyphen the key is treated as a wildcard pattern, so a plain date must
            // equal the value, ignoring case.
            return MatchesDicomPattern(value, pattern);
        }
    }

    public override string ToString()
    {
        var info = new[]
        {
            HasPatientName ? $"Patient: {PatientName}" : null,
            HasPatientID ? $"ID: {PatientID}" : null,
            HasStudyInstanceUID ? $"Study: {StudyInstanceUID}" : null,
            HasStudyDate ? $"Date: {StudyDate}" : null,
            HasModality ? $"Modality: {Modality}" : null,
            HasAccessionNumber ? $"Accession: {AccessionNumber}" : null
        };

        // Only keys that are set appear. For example, with only an ID of 123 and modality CT set,
        // the result is "DICOM Query [STUDY]: ID: 123, Modality: CT". With no keys set, the result
        // ends at ": ".
        return $"DICOM Query [{QueryRetrieveLevel}]: {string.Join(", ", info.Where(p => p != null))}";
    }
}
