/*
 * Unit checks for the update version rule, the download progress maths and report file name
 * parsing, with no fixture needed.
 */
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Services.UpdateService;
using TelemedicineDicomListener.Utils;

namespace TelemedicineDicomListener.Tests;

public class UpdateRulesTests
{
    /// <summary>
    /// Only a three-part version counts: 9999.0.0 is newer, 0.0.0 is not, and a two-part string, a
    /// negative part or null all give false.
    /// </summary>
    [Theory]
    [InlineData("9999.0.0", true)]
    [InlineData("0.0.0", false)]
    [InlineData("9999.1", false)]
    [InlineData("-1.0.0", false)]
    [InlineData(null, false)]
    public void IsUpdateAvailable_NeedsANewerThreePartVersion(string latest, bool expected)
        => Assert.Equal(expected, ApplicationUpdateChecker.IsUpdateAvailable(latest));

    /// <summary>
    /// A total of -1 means the length is unknown, and the percentage must then be 0 rather than a
    /// negative number.
    /// </summary>
    [Fact]
    public void DownloadProgress_WithoutAContentLength_IsNeverNegative()
        => Assert.Equal(0, new DownloadFileProgressChangedEventArgs(4096, -1).ProgressPercentage);
}

public class StudyReportPdfFileTests
{
    [Fact]
    public void FromFile_ReadsPatientIdAndDateFromADatedName()
    {
        // The patient ID is the text before the first underscore, and the 14-digit timestamp
        // yields 2024-01-31 with its time of day dropped.
        var dated = StudyReportPdfFile.FromFile("/scan/P123_report_20240131120000.pdf");
        Assert.Equal("P123", dated.PatientId);
        Assert.Equal(new DateTime(2024, 1, 31), dated.StudyDate);
    }
}
