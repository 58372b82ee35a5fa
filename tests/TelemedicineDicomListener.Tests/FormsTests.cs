/*
 * Drives the sign-in, listener settings, manual-upload unlock and query-server dialogs on the
 * fixture's UI thread, setting controls found by name and pressing buttons with PerformClick.
 * Results are checked against the values persisted in Settings.Default. For the query server, they
 * are also checked with a C-ECHO from a PacsClient to the started PacsScpServer.
 */
using System.Windows.Forms;
using TelemedicineDicomListener.Forms;
using TelemedicineDicomListener.Pacs;
using TelemedicineDicomListener.Properties;

namespace TelemedicineDicomListener.Tests;

[Collection("cloud")]
public class FormsTests(CloudFixture cloud)
{
    [Fact]
    public void SignIn_ShowsTheServersRefusalThenSavesTheAccount()
    {
        CloudFixture.OnUiThread(() =>
        {
            // Open only shows the form without making it modal, so the test keeps control and
            // reads DialogResult afterwards.
            using var form = Open(new SignInForm());
            Find<TextBox>(form, "txtUsername").Text = CloudFixture.Email;
            Find<TextBox>(form, "txtPassword").Text = "wrong";
            Click(form, "btnSignIn");
            // Sign-in completes asynchronously, so the error label is polled while messages are
            // pumped.
            WaitFor(() => Find<Label>(form, "lblError").Text.Contains("Invalid username or password"));
            Assert.NotEqual(DialogResult.OK, form.DialogResult);

            Find<TextBox>(form, "txtPassword").Text = CloudFixture.Password;
            Click(form, "btnSignIn");
            WaitFor(() => form.DialogResult == DialogResult.OK);
            // A successful sign-in persists both the username and the password.
            Assert.Equal(CloudFixture.Email, Settings.Default.ApiUsername);
            Assert.Equal(CloudFixture.Password, Settings.Default.GetApiPassword());
        });
    }

    [Fact]
    public void ListenerSettings_SaveThePortAndASecondaryAeTitleWithDestinations()
    {
        CloudFixture.OnUiThread(() =>
        {
            // Task.Run keeps SignInAsync's continuations off this thread's WinForms context, where
            // Wait would block the very thread they need.
            Task.Run(cloud.SignInAsync).Wait();
            int port = CloudFixture.FreePort();
            using var form = Open(new DicomListenerSettingsForm());
            var destinations = Find<CheckedListBox>(form, "clbDestinations");
            // The destinations load asynchronously; the server's data gives two.
            WaitFor(() => destinations.Items.Count == 2);
            Find<NumericUpDown>(form, "numPort").Value = port;
            Find<TextBox>(form, "txtNewAeTitle").Text = "SECOND_AE";
            Click(form, "btnAddSecondaryAeTitle");
            Find<CheckBox>(form, "cbAutoExchange").Checked = true;
            // Checks the second destination, whose id is the Guid the secondary AE title is
            // expected to store.
            destinations.SetItemChecked(1, true);
            Click(form, "btnSave");

            // Save sets DialogResult during the click, so it can be read straight away without
            // waiting.
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal(port, Settings.Default.DicomListener_Port);
            var secondary = Settings.Default.ApiSecondaryAeTitles["SECOND_AE"];
            Assert.True(secondary.IsAutoExchangeEnabled);
            Assert.Equal([Guid.Parse("d3571a70-0000-4000-8000-000000000202")], secondary.AutoExchangeDestinations);
        });
    }

    [Fact]
    public void ManualUploadingUnlock_AcceptsOnlyTheSavedPassword()
    {
        CloudFixture.OnUiThread(() =>
        {
            // Sets the saved password to the known value that the unlock check is expected to
            // accept.
            Settings.Default.SetApiPassword(CloudFixture.Password);
            Settings.Default.UploadImported_IsUnlocked = false;
            using var form = Open(new ManualUploadingUnlockForm());
            Find<TextBox>(form, "txtPassword").Text = "wrong";
            Click(form, "btnUnlock");
            Assert.NotEqual(DialogResult.OK, form.DialogResult);
            Assert.False(Settings.Default.UploadImported_IsUnlocked);

            Find<TextBox>(form, "txtPassword").Text = CloudFixture.Password;
            Click(form, "btnUnlock");
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.True(Settings.Default.UploadImported_IsUnlocked);
        });
    }

    [Fact]
    public void QueryServer_SavesADestinationThatTheScpThenAccepts()
    {
        CloudFixture.OnUiThread(() =>
        {
            // A free port lets the SCP bind; StopServer in finally releases it for the other
            // tests.
            Settings.Default.PACSScpPort = CloudFixture.FreePort();
            PacsScpServer.StartServer();
            try
            {
                using var form = Open(new QueryServerForm(null));
                Find<TextBox>(form, "txtName").Text = "Viewer";
                Find<TextBox>(form, "txtCalledAe").Text = "VIEWER_QR";
                Click(form, "btnSave");

                Assert.Equal(DialogResult.OK, form.DialogResult);
                var saved = Assert.Single(Settings.Default.QueryServers.Values, s => s.CalledAe == "VIEWER_QR");
                // The saved entry's calling AE takes the local SCP's AE title.
                Assert.Equal(Settings.Default.PACSScpAETitle, saved.CallingAe);
                // The reverse association calls the SCP at its own AE title with VIEWER_QR as the
                // caller, so the echo succeeds only if the SCP accepts the newly saved
                // destination.
                var peer = new Settings.PacsServer { Domain = "127.0.0.1", Port = Settings.Default.PACSScpPort, CalledAe = Settings.Default.PACSScpAETitle, CallingAe = "VIEWER_QR" };
                var echo = PacsClient.ForPacsServer(peer).CEchoTestConnection();
                // Result is read only after the task completes, so it never blocks the UI thread.
                WaitFor(() => echo.IsCompleted);
                Assert.True(echo.Result);
            }
            finally
            {
                PacsScpServer.StopServer();
            }
        });
    }

    private static T Open<T>(T form) where T : Form
    {
        form.Show();
        return form;
    }

    /// <summary>
    /// Single throws unless exactly one control in the whole control tree has this name.
    /// </summary>
    private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    private static void Click(Form form, string name) => Find<Button>(form, name).PerformClick();

    /// <summary>
    /// Fails the test if the condition is not met within WaitFor's default 10 seconds.
    /// </summary>
    private static void WaitFor(Func<bool> done) => Assert.True(CloudFixture.WaitFor(done));
}
