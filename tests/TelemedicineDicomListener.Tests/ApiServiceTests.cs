using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Pacs;
using TelemedicineDicomListener.Services;
using TelemedicineDicomListener.Services.Models;

namespace TelemedicineDicomListener.Tests;

[Collection("cloud")]
public class ApiServiceTests(CloudFixture cloud)
{
    public static FileInfo SeedFile(string name) => new(Path.Combine(CloudFixture.RepoRoot, "stubs", "CloudStandIn", "seed", "dicom", name));

    public static string Sha256(FileInfo file)
    {
        using var sha = SHA256.Create();
        using var stream = file.OpenRead();
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    /// <summary>The stand-in's record of the last upload of a kind, as JSON.</summary>
    public JsonElement LastUpload(string kind)
        => JsonDocument.Parse(cloud.Get("admin/uploads")).RootElement.EnumerateArray().Last(u => u.GetProperty("kind").GetString() == kind);

    [Fact]
    public async Task UpdateToken_RefusesAWrongPasswordAndSignsInWithTheRightOne()
    {
        var refused = await ApiService.UpdateToken(CloudFixture.Email, "wrong");
        Assert.False(refused.Success);
        Assert.Null(ApiService.UserInfo);
        Assert.Contains("Invalid", refused.Message);

        await cloud.SignInAsync();
        Assert.Equal(CloudFixture.UserId, ApiService.UserInfo.Id);
        Assert.True(ApiService.AuthTokenExpiresAt > DateTime.UtcNow);
    }

    [Fact]
    public async Task Refreshes_ReadTheAccountsSettingsGroupsAndDestinations()
    {
        await cloud.SignInAsync();
        Assert.True((await ApiService.RefreshDoctorLightClientSettings()).Success);
        Assert.True(ApiService.LightClientSettings.IsModalityWorklistEnabled);

        var settings = (await ApiService.GetApplicationSettingsAsync()).GetData<ApplicationSettingResponse>();
        Assert.Equal("1.0.0", settings.Version.LatestVersion);
        Assert.Equal(ApplicationUpdateType.Patch, settings.Version.UpdateType);

        Assert.True((await ApiService.RefreshExchangeGroups()).Success);
        Assert.Equal(3, ApiService.ExchangeGroups.Count);
        Assert.Contains(ApiService.ExchangeGroups.Values, g => g.IsCorporate);

        Assert.True((await ApiService.RefreshDestinations()).Success);
        Assert.Equal(2, ApiService.Destinations.Count);
    }

    [Fact]
    public async Task Uploads_ReachTheStandInWithTheSameBytes()
    {
        await cloud.SignInAsync();
        var file = SeedFile("s1_1.dcm");
        Assert.True((await ApiService.UploadStudiesBatch([file, SeedFile("s1_2.dcm")])).Success);
        Assert.Equal(Sha256(file), LastUpload("personal").GetProperty("files")[0].GetProperty("sha256").GetString(), ignoreCase: true);

        var group = ApiService.ExchangeGroups.Keys.Count > 1 ? ApiService.ExchangeGroups.Keys.First(k => k != Guid.Empty) : Guid.Empty;
        Assert.True((await ApiService.UploadStudyToExchangeGroup(file, group)).Success);
        Assert.Equal("exchange", LastUpload("exchange").GetProperty("kind").GetString());

        await ApiService.RefreshDestinations();
        var sent = await ApiService.UploadExchangeStudiesBatch([file], ApiService.Destinations.Keys);
        Assert.True(sent.Success, sent.Message);
        Assert.Contains(ApiService.Destinations.Keys.First().ToString(), LastUpload("cloudexchangesends").GetProperty("body").ToString());

        var view = await ApiService.UploadStudyForView(file, Guid.NewGuid().ToString());
        Assert.True(view.Success);
        Assert.True((await ApiService.LoadStudiesForView(view.GetData<ApiUploadedStudy[]>())).Success);
    }

    [Fact]
    public async Task UploadStudyPdfReport_KnowsTheStudyOnlyForAKnownPatient()
    {
        await cloud.SignInAsync();
        var pdf = new FileInfo(Path.GetTempFileName());
        File.WriteAllText(pdf.FullName, "%PDF-1.4");
        var found = await ApiService.UploadStudyPdfReport(pdf, "PID001", new DateTime(2024, 3, 15));
        Assert.True(found.Success);
        Assert.Equal("2.25.180390130404947896868665674720502637356", ((StudyPdfReportUploadResponse)found.Data).StudyInstanceUid);
        Assert.Equal(404, (await ApiService.UploadStudyPdfReport(pdf, "NOBODY", null)).StatusCode);
    }

    [Fact]
    public async Task GetStudiesForPacs_FiltersByWildcardAndDate()
    {
        await cloud.SignInAsync();
        var byName = await ApiService.GetStudiesForPacs(new DicomFindQueryModel { PatientName = "DOE*" });
        Assert.Equal("PID001", Assert.Single(byName.Items).PatientId);
        var byDate = await ApiService.GetStudiesForPacs(new DicomFindQueryModel { StudyDate = "20240601-20240630" });
        Assert.Equal("PID002", Assert.Single(byDate.Items).PatientId);
    }

    [Fact]
    public async Task DownloadJob_EndsInAnArchiveOfTheStudysFiles()
    {
        await cloud.SignInAsync();
        var job = (JobResultMessage)(await ApiService.RequestDownloadJob("a7c10000-0000-4000-8000-000000000301")).Data;
        string token = null;
        for (int i = 0; i < 40 && token == null; i++)
        {
            var status = (JobResponseSpecific)(await ApiService.CheckDownloadJobStatus(job.Result.Result.JobId)).Data;
            if (status.JobItems[0].Value.Status == "Done")
                token = status.JobItems[0].Value.DownloadToken;
            else
                await Task.Delay(250);
        }
        var zip = Path.GetTempFileName();
        Assert.True((await ApiService.DownloadStudyZip(token, zip)).Success);
        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal(2, archive.Entries.Count);
    }

    [Fact]
    public async Task SignalrConnect_MapsTheProgramForItsUser()
    {
        await cloud.SignInAsync();
        await SignalrPacsClient.Connect(ApiService.GetHttpClientBaseAddress(), ApiService.UserInfo.Id);
        try
        {
            Assert.True(CloudFixture.WaitFor(() => JsonDocument.Parse(cloud.Get("webui/connections")).RootElement.EnumerateArray()
                .Any(c => c.GetProperty("userId").GetString() == CloudFixture.UserId.ToString() && c.GetProperty("mapped").GetBoolean())));
        }
        finally
        {
            await SignalrPacsClient.StopAsync();
        }
    }
}
