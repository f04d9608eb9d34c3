/*
 * Test fixture used by every test class. Each Sandbox points the add-in's config folder and Google
 * calendar file at a new temp folder through environment variables, writes a stored token and
 * valid settings, and opens an Outlook Application; Dispose quits Outlook and deletes the folder.
 * All window work goes through one STA thread with a message loop, started lazily and shared by
 * every test. Because those variables and that thread are process-wide, the assembly turns off
 * parallel test runs. Helpers poll that thread to find windows, read the progress result and
 * answer message boxes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using OutlookGoogleCalendarSync.Helpers;
using OutlookGoogleCalendarSync.Models;
using OutlookGoogleCalendarSync.Services;
using OutlookGoogleCalendarSync.UI;
using Xunit;
using Application = Microsoft.Office.Interop.Outlook.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutlookGoogleCalendarSync.Tests
{
    /// <summary>
    /// A fresh folder for the add-in's files and both calendars, with valid settings and the
    /// stored Google token of the sign-in stand-in; and one UI thread shared by all tests.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// Lazy starts the UI thread on first use, and only once, for the whole test run.
        /// </summary>
        private static readonly Lazy<UiThread> SharedUi = new Lazy<UiThread>(StartUiThread);

        public Sandbox()
        {
            Folder = Path.Combine(Path.GetTempPath(), "ogcs-test-" + Guid.NewGuid().ToString("N"));
            // Set before AppPaths.GoogleTokenFolder and TokenFile are read on the lines below.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_FILE", GoogleFile);
            Directory.CreateDirectory(AppPaths.GoogleTokenFolder);
            // The token is issued now with a one-hour lifetime and a refresh token, so it counts
            // as current during a test.
            File.WriteAllText(TokenFile, "{\"access_token\":\"a\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":\"r\"," +
                                         "\"IssuedUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
            // ImportChoiceMade true keeps the import question away unless a test resets it.
            Settings = new SyncSettings { GoogleClientId = "id", GoogleClientSecret = "secret", ImportChoiceMade = true, ImportExistingOutlook = true };
            new SettingsStore().Save(Settings);
            Outlook = new Application(null);
        }

        public string Folder { get; }

        public string GoogleFile => Path.Combine(Folder, "google.json");

        public string TokenFile => Path.Combine(AppPaths.GoogleTokenFolder, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user");

        public SyncSettings Settings { get; }

        public Application Outlook { get; }

        public UiThread Ui => SharedUi.Value;

        public void SaveSettings()
        {
            new SettingsStore().Save(Settings);
        }

        public AppointmentItem AddAppointment(string subject, DateTime start)
        {
            var item = (AppointmentItem)Outlook.CreateItem(OlItemType.olAppointmentItem);
            item.Subject = subject;
            item.Start = start;
            item.End = start.AddHours(1);
            item.Save();
            return item;
        }

        public AppointmentItem[] Appointments()
        {
            return Outlook.Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar).Items.Cast<AppointmentItem>().ToArray();
        }

        public T OnUi<T>(Func<T> function)
        {
            var task = Ui.InvokeAsync(function);
            // A blocked UI thread fails the test after 30 seconds instead of hanging it, so a call
            // that shows a modal box must use Ui.InvokeAsync without waiting.
            Assert.True(task.Wait(TimeSpan.FromSeconds(30)), "The UI thread did not answer.");
            return task.Result;
        }

        public void OnUi(System.Action action)
        {
            OnUi<object>(() =>
            {
                action();
                return null;
            });
        }

        /// <summary>The first open window of that type, once one is open.</summary>
        public TForm WaitForForm<TForm>(Func<TForm, bool> condition = null) where TForm : Form
        {
            TForm found = null;
            // Each poll reads OpenForms on the UI thread, and the assignment inside the lambda
            // keeps the last match for the return.
            WaitUntil(() => (found = OnUi(() => System.Windows.Forms.Application.OpenForms.OfType<TForm>()
                                                    .FirstOrDefault(form => condition == null || condition(form)))) != null);
            return found;
        }

        /// <summary>Waits for the progress window's result, closes the window and returns the result.</summary>
        public string WaitForSyncResult()
        {
            // The progress window is finished once its single button reads "Kapat".
            var form = WaitForForm<SyncProgressForm>(open => open.Controls.OfType<Button>().Single().Text == "Kapat");
            return OnUi(() =>
            {
                var text = form.Controls.OfType<Label>().Single().Text;
                form.Close();
                return text;
            });
        }

        /// <summary>Answers the open message box with the button of that text and returns its message.</summary>
        public string AnswerMessageBox(string button)
        {
            // Message boxes are found by a type name containing "MessageBox", and their text comes
            // from the private msgbox_text field.
            var box = WaitForForm<Form>(form => form.GetType().FullName.Contains("MessageBox"));
            return OnUi(() =>
            {
                var text = (string)Field(box, "msgbox_text");
                // First is used because a box may show several buttons; the click closes the box
                // so the caller blocked on it can go on.
                box.Controls.OfType<Button>().First(control => control.Text == button).PerformClick();
                return text;
            });
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            // Polls every 50 ms, and the assertion fails the test once the deadline passes.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out.");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Outlook.Quit();
            // A file still in use leaves the folder behind rather than failing the test.
            try { Directory.Delete(Folder, true); }
            catch (IOException) { }
        }

        public static object Field(object target, string name)
        {
            // Only fields declared on the object's own type are searched; a missing name makes
            // GetField return null, so GetValue then throws.
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        private static UiThread StartUiThread()
        {
            UiThread ui = null;
            // The caller blocks on ready until UiThread has been built on the new thread, so Lazy
            // never hands out null.
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                ui = new UiThread();
                ready.Set();
                System.Windows.Forms.Application.Run();
            });
            // WinForms windows need an STA thread, and IsBackground lets the process end while
            // Application.Run never returns.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return ui;
        }
    }
}
