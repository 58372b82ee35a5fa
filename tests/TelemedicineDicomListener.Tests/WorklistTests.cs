/*
 * Drives the modality worklist side of the program through three routes. The main worklist form is
 * reached by reflection on its private controls. The LKCloud sync goes through its menu item. The
 * DICOM worklist server is queried with the external findscu tool and sent MPPS N-CREATE and N-SET
 * requests by an fo-dicom client. Each test reads results back through a fresh AppDbContext, so
 * outcomes are checked in storage and not only on screen. UI work runs on the fixture's UI thread
 * and waits by pumping the message loop, because the forms only update while messages are
 * processed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelemedicineDicomListener.DAL;
using TelemedicineDicomListener.Forms;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Server;
using TelemedicineDicomListener.Services.LKCloud;

namespace TelemedicineDicomListener.Tests;

[Collection("cloud")]
public class WorklistTests
{
    [Fact]
    public void AddedWorklistItem_IsSavedWithItsPatientAndListedUnderItsDay()
    {
        // A random MRN makes both the row and the stored patient unique, even when the database
        // still holds rows from earlier runs.
        var mrn = "MRN-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var start = DateTime.Today.AddDays(2).AddHours(10).AddMinutes(30);
        OnUiThread(() =>
        {
            // Cloud sync is turned off so only the locally added item is involved, and the form is
            // given a port nothing else holds.
            Settings.Default.LKCloud_Enabled = false;
            Settings.Default.WML_DicomListener_Port = CloudFixture.FreePort();
            using var form = new MWL_MainForm();
            form.Show();
            // The filler is registered on Application.Idle before the click, so it runs from the
            // message loop once the dialog is visible, even while the click is still inside the
            // dialog.
            WhenShown<MWL_WorklistItemForm>(dialog =>
            {
                Field<TextBox>(dialog, "txtFirstName").Text = "Dana";
                Field<TextBox>(dialog, "txtLastName").Text = "Lee";
                Field<TextBox>(dialog, "txtMRN").Text = mrn;
                Field<ComboBox>(dialog, "cmbSex").Text = "F";
                Field<DateTimePicker>(dialog, "dtpBirthDate").Value = new DateTime(1980, 5, 6);
                Field<DateTimePicker>(dialog, "dtpStart").Value = start;
                Field<TextBox>(dialog, "txtType").Text = "Knee MR";
                Field<Button>(dialog, "btnSave").PerformClick();
            });
            Field<ToolStripMenuItem>(form, "tsmiAddWorklistItem").PerformClick();

            var list = Field<ListView>(form, "listWorklist");
            // The assertions rely on column 2 holding the MRN, column 3 the name and sex, and
            // column 6 the state.
            PumpUntil(() => list.Items.Cast<ListViewItem>().Any(i => i.SubItems[2].Text == mrn));
            var row = list.Items.Cast<ListViewItem>().Single(i => i.SubItems[2].Text == mrn);
            Assert.Equal(start.ToShortDateString(), row.Group.Header);
            Assert.Equal("Dana Lee F", row.SubItems[3].Text);
            Assert.Equal("Pending", row.SubItems[6].Text);
        });

        using var db = new AppDbContext();
        // Include loads the patient so that its birth date and MRN can be compared.
        var appointment = db.Appointments.Include(x => x.Patient).Single(x => x.Patient.MRN == mrn);
        Assert.Equal(start, appointment.StartsAt);
        Assert.Equal(new DateTime(1980, 5, 6), appointment.Patient.DateOfBirth);
        Assert.False(string.IsNullOrEmpty(appointment.StudyInstanceUid));
    }

    [Fact]
    public void LKCloudUpdate_AddsTheCloudAppointmentsAndPatientsOnce_AndShowsARefusedKey()
    {
        OnUiThread(() =>
        {
            Settings.Default.LKCloud_Enabled = true;
            Settings.Default.LKCloud_SubscriberKey = "sub-key-123";
            Settings.Default.LKCloud_SiteServiceKey = "site-key-456";
            Settings.Default.WML_DicomListener_Port = CloudFixture.FreePort();
            using var form = new MWL_MainForm();
            var menu = Field<ToolStripMenuItem>(form, "tsmiLKCloudUpdate");
            var list = Field<ListView>(form, "listWorklist");
            form.Show();
            // The menu is disabled while a sync runs, so an enabled menu plus APT-3 in the list
            // means the first sync after opening has ended.
            PumpUntil(() => menu.Enabled && list.Items.ContainsKey("APT-3"));
            // Syncing the same cloud data a second time must add no rows, which the database
            // counts after the UI block confirm.
            menu.PerformClick();
            PumpUntil(() => menu.Enabled);
            Assert.StartsWith("LKCloud: Last sync", menu.Text);
            Assert.All(new[] { "APT-1", "APT-2", "APT-3" }, id => Assert.Equal(0, list.Items[id].ImageIndex));

            // Changing the service credentials directly makes the next sync be refused without
            // reopening the form.
            LKCloudService.SetAuth("wrong", "keys");
            menu.PerformClick();
            PumpUntil(() => menu.Enabled);
            Assert.Equal("LKCloud sync error", menu.Text);

            // A window opened with refused keys still lists the stored appointments.
            Settings.Default.LKCloud_SubscriberKey = "wrong";
            using var refused = new MWL_MainForm();
            var refusedMenu = Field<ToolStripMenuItem>(refused, "tsmiLKCloudUpdate");
            refused.Show();
            PumpUntil(() => refusedMenu.Enabled);
            Assert.Equal("LKCloud sync error", refusedMenu.Text);
            PumpUntil(() => Field<ListView>(refused, "listWorklist").Items.ContainsKey("APT-3"));
        });

        using var db = new AppDbContext();
        // Three cloud appointments map to only two cloud patients, so a shared patient is stored
        // once and repeated syncs add nothing.
        Assert.Equal(3, db.Appointments.Count(x => x.Source == EntitySource.LKCloud));
        Assert.Equal(new[] { "LK-1", "LK-2" }, db.Patients.Where(x => x.Source == EntitySource.LKCloud).Select(x => x.Id).OrderBy(x => x).ToArray());
        Assert.Equal("CH-0001", db.Patients.Find("LK-1").MRN);
    }

    [Fact]
    public void WorklistQuery_ReturnsThePendingAppointmentsOfTheDay_AndRefusesAWrongCalledAe()
    {
        var port = StartWorklistServer();
        var day = DateTime.Today.AddDays(40);
        // Only this appointment should match: the completed one on the same day and the pending
        // one on the next day are controls.
        var wanted = AddAppointment(day.AddHours(9), AppointmentState.Pending, "Findme");
        AddAppointment(day.AddHours(11), AppointmentState.Completed, "Done");
        AddAppointment(day.AddDays(1).AddHours(9), AppointmentState.Pending, "Tomorrow");

        // The accession number is the appointment id, which findscu prints in brackets in its
        // verbose output.
        var (code, output) = FindScu(Settings.Default.WML_DicomListener_AeTitle, port, day);
        Assert.Equal(0, code);
        Assert.Contains($"[{wanted}]", output);
        Assert.Contains("[Patient^Findme]", output);
        Assert.DoesNotContain("Patient^Done", output);
        Assert.DoesNotContain("Patient^Tomorrow", output);

        (code, output) = FindScu("WRONG_AE", port, day);
        Assert.NotEqual(0, code);
        Assert.Contains("Called AE Title Not Recognized", output);
    }

    [Fact]
    public async Task Mpps_NCreateStartsTheAppointment_NSetCompletesIt_AndAnUnknownStatusIsRefused()
    {
        var port = StartWorklistServer();
        var id = AddAppointment(DateTime.Today.AddDays(1).AddHours(8), AppointmentState.Pending, "Mpps");
        // The same SOP instance UID ties the later N-SET requests to the step created here.
        var sopInstanceUid = DicomUIDGenerator.GenerateDerivedFromUUID();

        // The accession number inside the scheduled step attributes links the new procedure step
        // to the appointment id.
        var create = new DicomNCreateRequest(DicomUID.ModalityPerformedProcedureStep, sopInstanceUid)
        {
            Dataset = new DicomDataset { new DicomSequence(DicomTag.ScheduledStepAttributesSequence, new DicomDataset { { DicomTag.AccessionNumber, id } }) },
        };
        Assert.Equal(DicomStatus.Success, (await Send(port, create)).Status);
        Assert.Equal(AppointmentState.InProgress, StateOf(id));

        // An unknown status is refused with InvalidAttributeValue and leaves the state unchanged,
        // so COMPLETED still applies afterwards.
        Assert.Equal(DicomStatus.InvalidAttributeValue, (await Send(port, SetStatus(sopInstanceUid, "PAUSED"))).Status);
        Assert.Equal(AppointmentState.InProgress, StateOf(id));

        Assert.Equal(DicomStatus.Success, (await Send(port, SetStatus(sopInstanceUid, "COMPLETED"))).Status);
        Assert.Equal(AppointmentState.Completed, StateOf(id));
    }

    /// <summary>
    /// The chosen port is written into settings before the server starts, and that same value is
    /// returned for clients to target.
    /// </summary>
    private static int StartWorklistServer()
    {
        Settings.Default.WML_DicomListener_Port = CloudFixture.FreePort();
        ServerHelper.StartDicomWorklistServer(Settings.Default.WML_DicomListener_Port, Program.LoggerFactory.CreateLogger("WorklistTests"));
        return Settings.Default.WML_DicomListener_Port;
    }

    private static string AddAppointment(DateTime start, AppointmentState state, string firstName)
    {
        // "T" plus 15 hex digits gives 16 characters, the most a DICOM short string such as the
        // accession number holds. The patient id and MRN add their own prefixes, so all three stay
        // unique.
        var id = "T" + Guid.NewGuid().ToString("N").Substring(0, 15);
        using var db = new AppDbContext();
        db.Appointments.Add(new Appointment
        {
            Id = id, StartsAt = start, DurationMin = 30, State = state, Type = "CT", StudyInstanceUid = DicomUIDGenerator.GenerateDerivedFromUUID().UID,
            Patient = new Patient { Id = "P" + id, FirstName = firstName, LastName = "Patient", Sex = "O", MRN = "M" + id, DateOfBirth = new DateTime(1970, 1, 2) },
        });
        db.SaveChanges();
        return id;
    }

    private static AppointmentState StateOf(string id)
    {
        using var db = new AppDbContext();
        // A fresh context reads the state from storage rather than from an entity tracked by an
        // earlier context.
        return db.Appointments.Find(id).State;
    }

    private static (int, string) FindScu(string calledAe, int port, DateTime day)
    {
        // -W makes a modality worklist query, the -k keys filter on the scheduled start date and
        // ask for the name and accession number, and -v prints the responses.
        var process = Process.Start(new ProcessStartInfo("findscu",
            $"-v -W -k ScheduledProcedureStepSequence[0].ScheduledProcedureStepStartDate={day:yyyyMMdd} -k PatientName -k AccessionNumber -aec {calledAe} 127.0.0.1 {port}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        });
        // Reading stderr asynchronously while stdout is read synchronously keeps either pipe from
        // filling and blocking the process.
        var stderr = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + stderr.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static DicomNSetRequest SetStatus(DicomUID sopInstanceUid, string status) =>
        new DicomNSetRequest(DicomUID.ModalityPerformedProcedureStep, sopInstanceUid)
        {
            Dataset = new DicomDataset { { DicomTag.PerformedProcedureStepStatus, status } },
        };

    /// <summary>
    /// The response is captured through OnResponseReceived, and null is returned if none arrived.
    /// The client calls as MODALITY and addresses the configured AE title so the server accepts the
    /// association.
    /// </summary>
    private static async Task<DicomResponse> Send<TRequest, TResponse>(int port, DicomRequest<TRequest, TResponse> request)
        where TRequest : DicomRequest<TRequest, TResponse> where TResponse : DicomResponse
    {
        DicomResponse response = null;
        request.OnResponseReceived = (_, r) => response = r;
        var client = DicomClientFactory.Create("127.0.0.1", port, false, "MODALITY", Settings.Default.WML_DicomListener_AeTitle);
        await client.AddRequestAsync(request);
        await client.SendAsync();
        return response;
    }

    /// <summary>
    /// Reads designer-generated private fields by name, so a renamed control makes GetField return
    /// null and the call throws.
    /// </summary>
    private static T Field<T>(object form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

    /// <summary>
    /// The handler removes itself before acting, so it runs only once, on the first idle pass that
    /// finds a visible form of type T.
    /// </summary>
    private static void WhenShown<T>(Action<T> act) where T : Form
    {
        EventHandler idle = null;
        idle = (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible) is { } form)
            {
                Application.Idle -= idle;
                act(form);
            }
        };
        Application.Idle += idle;
    }

    private static void PumpUntil(Func<bool> done)
    {
        // Allows 30 seconds in total, and each loop processes pending messages and then sleeps 20
        // ms.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private static void OnUiThread(Action body) => CloudFixture.OnUiThread(body);
}
