/*
 * Drives the add-in end to end through its public callbacks. Each test builds a Sandbox, connects
 * a new AddIn on the shared UI thread through Connect, and triggers a command such as OnSyncNow or
 * OnSettings. It then reads the outcome from the progress window, a message box, the Google JSON
 * file or the settings store. Runs finish asynchronously, so the helpers wait on the UI thread for
 * the progress result and for GetSyncEnabled to turn true again before the next run starts.
 * Private fields such as _sync and _scheduleTimer are read by reflection, and the static
 * UpdateService.StartDelay is changed in two tests and set back to 30 seconds in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using OutlookGoogleCalendarSync.Services;
using OutlookGoogleCalendarSync.UI;
using Xunit;

namespace OutlookGoogleCalendarSync.Tests
{
    /// <summary>The add-in's jobs, each from its start: the add-in connected to the Outlook stand-in.</summary>
    public class AddInJobTests
    {
        [Fact]
        public async Task SyncNowCarriesNewItemsAndDeletionsBothWays()
        {
            // The Sandbox starts with settings where ImportChoiceMade and ImportExistingOutlook
            // are both true, so this first run pushes the existing Outlook item without asking the
            // import question.
            using (var box = new Sandbox())
            {
                // The Google event is seeded before connecting, so the first run must pull it into
                // Outlook while pushing the Outlook item, giving a created count of 1 on each
                // side.
                SeedGoogle(box, "Google'dan");
                var outlookItem = box.AddAppointment("Outlook'tan", DateTime.Now.AddDays(1));
                var addIn = Connect(box);

                var first = SyncNow(box, addIn);

                Assert.Contains("Outlook'ta oluşturulan / güncellenen / silinen: 1 / 0 / 0", first);
                Assert.Contains("Google'da oluşturulan / güncellenen / silinen: 1 / 0 / 0", first);
                Assert.Contains("Outlook'tan", File.ReadAllText(box.GoogleFile));
                var fromGoogle = box.Appointments().Single(item => item.Subject == "Google'dan");

                // Both sides now lose one item between runs. The Outlook copy of the Google event
                // is removed here, and the Google copy of the Outlook item is deleted through the
                // client, using the GoogleEventId user property the first run stamped on it.
                fromGoogle.Delete();
                var pushedId = (string)box.Appointments().Single(item => item.Subject == "Outlook'tan").UserProperties.Find("GoogleEventId").Value;
                var client = new GoogleCalendarClient();
                await client.DeleteAsync(await client.ConnectAsync(box.Settings, CancellationToken.None), pushedId, CancellationToken.None);
                // The second run must mirror each deletion to the other side: one deletion in each
                // direction, no "Hatalar" section in the summary, and the original Outlook item
                // gone from the calendar.
                var second = SyncNow(box, addIn);

                Assert.Contains("Outlook'ta oluşturulan / güncellenen / silinen: 0 / 0 / 1", second);
                Assert.Contains("Google'da oluşturulan / güncellenen / silinen: 0 / 0 / 1", second);
                Assert.DoesNotContain("Hatalar", second);
                Assert.DoesNotContain(box.Appointments(), item => item.EntryID == outlookItem.EntryID);
            }
        }

        [Fact]
        public void SyncNowWithInvalidSettingsShowsTheValidatorSummary()
        {
            using (var box = new Sandbox())
            {
                // A FutureDays value of 0 fails validation, so Sync now must show exactly the
                // validator's summary in the progress window instead of a run report.
                box.Settings.FutureDays = 0;
                box.SaveSettings();
                var addIn = Connect(box);

                Assert.Equal(SettingsValidator.Validate(box.Settings).Summary, SyncNow(box, addIn));
            }
        }

        [Fact]
        public void CancelButtonStopsTheRun()
        {
            using (var box = new Sandbox())
            {
                box.AddAppointment("Gönderilmeyecek", DateTime.Now.AddDays(1));
                var addIn = Connect(box);

                // The run is started and the progress window's only button is clicked in the same
                // UI-thread call, before the run can finish, so the cancel path is what the result
                // shows.
                box.OnUi(() =>
                {
                    addIn.OnSyncNow(null);
                    System.Windows.Forms.Application.OpenForms.OfType<SyncProgressForm>().Single()
                          .Controls.OfType<Button>().Single().PerformClick();
                });

                Assert.Equal("Senkronizasyon iptal edildi.", box.WaitForSyncResult());
                // No Google file exists afterwards, so the appointment was never written to Google
                // before the cancel took effect.
                Assert.False(File.Exists(box.GoogleFile));
            }
        }

        [Fact]
        public void ScheduleRunsSilentSyncsUntilTheIntervalIsZero()
        {
            using (var box = new Sandbox())
            {
                // A non-zero interval leaves a _scheduleTimer in the manager after connecting;
                // Change(0, Infinite) fires it once at once instead of waiting 15 minutes.
                box.Settings.SyncIntervalMinutes = 15;
                box.SaveSettings();
                box.AddAppointment("Zamanlanmış", DateTime.Now.AddDays(1));
                var manager = (SyncManager)Sandbox.Field(Connect(box), "_sync");
                var timer = (System.Threading.Timer)Sandbox.Field(manager, "_scheduleTimer");

                timer.Change(0, Timeout.Infinite);

                Sandbox.WaitUntil(() => File.Exists(box.GoogleFile) && File.ReadAllText(box.GoogleFile).Contains("Zamanlanmış"));
                // A scheduled run is silent: once the item has reached Google, no window of any
                // kind may be open.
                Assert.Empty(box.OnUi(() => System.Windows.Forms.Application.OpenForms.OfType<Form>().ToArray()));
                // Setting the interval to 0 and calling ApplySchedule again must drop the timer,
                // leaving the field null.
                box.Settings.SyncIntervalMinutes = 0;
                box.SaveSettings();
                manager.ApplySchedule();
                Assert.Null(Sandbox.Field(manager, "_scheduleTimer"));
            }
        }

        [Fact]
        public async Task ImportQuestionIsAskedOnceAndNeverByAutomaticRuns()
        {
            using (var box = new Sandbox())
            {
                // With ImportChoiceMade false, the first Sync now has to ask whether to import the
                // Outlook items that already exist.
                box.Settings.ImportChoiceMade = false;
                box.SaveSettings();
                box.AddAppointment("Eski randevu", DateTime.Now.AddDays(1));
                var addIn = Connect(box);
                var manager = (SyncManager)Sandbox.Field(addIn, "_sync");

                // A direct SynchronizeAsync call with no progress target must not ask the
                // question, so it creates nothing in Google even though one old appointment
                // exists.
                Assert.Equal(0, (await manager.SynchronizeAsync(null, CancellationToken.None, false)).CreatedInGoogle);
                box.OnUi(() => addIn.OnSyncNow(null));
                // Answering Yes imports the single old appointment, and the question text states
                // that count.
                Assert.Contains("1 randevu var", box.AnswerMessageBox("Yes"));
                Assert.Contains("Google'da oluşturulan / güncellenen / silinen: 1 / 0 / 0", box.WaitForSyncResult());
                // Waiting for Sync to be enabled again keeps the next run from being dropped while
                // this one is still ending.
                Sandbox.WaitUntil(() => addIn.GetSyncEnabled(null));
                box.AddAppointment("Yeni randevu", DateTime.Now.AddDays(2));

                // SyncNow answers no message box, so a second import question would time out here;
                // only the new appointment is sent, and the Yes answer is stored as
                // ImportExistingOutlook.
                Assert.Contains("Google'da oluşturulan / güncellenen / silinen: 1 / 0 / 0", SyncNow(box, addIn));
                Assert.True(new SettingsStore().Load().ImportExistingOutlook);
            }
        }

        [Fact]
        public void ImportAnsweredNoStillSendsAppointmentsMadeAfterwards()
        {
            using (var box = new Sandbox())
            {
                box.Settings.ImportChoiceMade = false;
                box.SaveSettings();
                box.AddAppointment("Eski randevu", DateTime.Now.AddDays(1));
                var addIn = Connect(box);
                box.OnUi(() => addIn.OnSyncNow(null));
                // After a No answer the old appointment stays out of Google, yet appointments
                // added later are still sent by the next run.
                box.AnswerMessageBox("No");
                Assert.Contains("Google'da oluşturulan / güncellenen / silinen: 0 / 0 / 0", box.WaitForSyncResult());
                Sandbox.WaitUntil(() => addIn.GetSyncEnabled(null));
                box.AddAppointment("Yeni randevu", DateTime.Now.AddDays(2));

                Assert.Contains("Google'da oluşturulan / güncellenen / silinen: 1 / 0 / 0", SyncNow(box, addIn));
                Assert.DoesNotContain("Eski randevu", File.ReadAllText(box.GoogleFile));
            }
        }

        [Fact]
        public void SettingsWindowValidatesSavesReschedulesAndSignsOut()
        {
            using (var box = new Sandbox())
            {
                var addIn = Connect(box);
                var manager = (SyncManager)Sandbox.Field(addIn, "_sync");
                // InvokeAsync is not waited on here, so the test thread can go on to find and
                // drive the settings window while OnSettings is still running on the UI thread.
                box.Ui.InvokeAsync(() => addIn.OnSettings(null));
                var form = box.WaitForForm<SettingsForm>();
                // An empty calendar id must stop the save with a validation message, while the
                // interval of 20 stays in the form for the later save.
                box.Ui.InvokeAsync(() =>
                {
                    ((NumericUpDown)Sandbox.Field(form, "_interval")).Value = 20;
                    ((TextBox)Sandbox.Field(form, "_calendarId")).Text = "";
                    Click(form, "Kaydet");
                });

                Assert.Equal("Google takvim kimliği girilmelidir.", box.AnswerMessageBox("OK"));
                // Signing out must delete the stored token file once its confirmation box is
                // answered.
                box.Ui.InvokeAsync(() => Click(form, "Google oturumunu kapat"));
                box.AnswerMessageBox("OK");
                Assert.False(File.Exists(box.TokenFile));
                // A valid id lets Save finish without a message box, so this call can be waited
                // on. The window then closes, the interval of 20 is stored, and a schedule timer
                // exists.
                box.OnUi(() =>
                {
                    ((TextBox)Sandbox.Field(form, "_calendarId")).Text = "ekip@group.calendar.google.com";
                    Click(form, "Kaydet");
                });

                Sandbox.WaitUntil(() => form.IsDisposed || !form.Visible);
                Assert.Equal(20, new SettingsStore().Load().SyncIntervalMinutes);
                Assert.NotNull(Sandbox.Field(manager, "_scheduleTimer"));
            }
        }

        [Fact]
        public void UpdateCheckAnnouncesANewerVersion()
        {
            using (var box = new Sandbox())
            {
                // UpdateUrl points to a local file holding version 99.1, and a zero StartDelay
                // makes the check run right after connecting; the announcement box must name that
                // version.
                box.Settings.UpdateUrl = WriteVersion(box, "99.1");
                box.SaveSettings();
                UpdateService.StartDelay = TimeSpan.Zero;
                try
                {
                    Connect(box);
                    Assert.Contains("99.1", box.AnswerMessageBox("OK"));
                }
                finally
                {
                    UpdateService.StartDelay = TimeSpan.FromSeconds(30);
                }
            }
        }

        [Fact]
        public void RibbonFollowsTheRun()
        {
            using (var box = new Sandbox())
            {
                // CountingRibbon counts each Invalidate call, so the test sees one refresh when
                // the run starts and a second when it ends.
                var ribbon = new CountingRibbon();
                var addIn = Connect(box, ribbon);

                var during = box.OnUi(() =>
                {
                    addIn.OnSyncNow(null);
                    // The flags are read in the same UI call that starts the run: while it runs,
                    // Sync is disabled and Cancel is enabled.
                    return new[] { addIn.GetSyncEnabled(null), addIn.GetCancelEnabled(null) };
                });
                Assert.Equal(new[] { false, true }, during);
                Assert.Equal(1, ribbon.Invalidations);
                box.WaitForSyncResult();

                Sandbox.WaitUntil(() => ribbon.Invalidations == 2);
                Assert.True(addIn.GetSyncEnabled(null));
                Assert.False(addIn.GetCancelEnabled(null));
                // After the run, the flags flip back and the label shows the last sync time.
                Assert.StartsWith("Son senkronizasyon: ", addIn.GetLastSyncLabel(null));
            }
        }

        [Fact]
        public void OutlookQuitCancelsTheRunTimerAndUpdateCheck()
        {
            using (var box = new Sandbox())
            {
                // The interval, update URL and a one-second update delay set up the three things
                // Quit must stop: the run, the schedule timer and the pending update check.
                box.Settings.SyncIntervalMinutes = 15;
                box.Settings.UpdateUrl = WriteVersion(box, "99.1");
                box.SaveSettings();
                UpdateService.StartDelay = TimeSpan.FromSeconds(1);
                try
                {
                    var addIn = Connect(box);
                    box.OnUi(() =>
                    {
                        addIn.OnSyncNow(null);
                        // Quitting inside the same UI call that starts the run catches the run
                        // while it is still going.
                        box.Outlook.Quit();
                    });

                    Assert.Equal("Senkronizasyon iptal edildi.", box.WaitForSyncResult());
                    Assert.Null(Sandbox.Field(Sandbox.Field(addIn, "_sync"), "_scheduleTimer"));
                    // Sleeping past the one-second delay shows that the update check never opened
                    // its message box after Quit.
                    Thread.Sleep(2000);
                    Assert.Empty(box.OnUi(() => System.Windows.Forms.Application.OpenForms.OfType<Form>().ToArray()));
                }
                finally
                {
                    UpdateService.StartDelay = TimeSpan.FromSeconds(30);
                }
            }
        }

        /// <summary>
        /// Calls OnConnection as at Outlook startup with an empty custom array, then Ribbon_Load;
        /// ribbon stays null unless a test counts invalidations.
        /// </summary>
        private static AddIn Connect(Sandbox box, IRibbonUI ribbon = null)
        {
            var addIn = new AddIn();
            box.OnUi(() =>
            {
                Array custom = new object[0];
                addIn.OnConnection(box.Outlook, ext_ConnectMode.ext_cm_Startup, addIn, ref custom);
                addIn.Ribbon_Load(ribbon);
            });
            return addIn;
        }

        /// <summary>Runs Sync now and waits until the run has ended, so the next one is not dropped.</summary>
        private static string SyncNow(Sandbox box, AddIn addIn)
        {
            box.OnUi(() => addIn.OnSyncNow(null));
            var result = box.WaitForSyncResult();
            Sandbox.WaitUntil(() => addIn.GetSyncEnabled(null));
            return result;
        }

        private static void SeedGoogle(Sandbox box, string summary)
        {
            // Zero seconds and a literal Z give a UTC start two days ahead, with an end one hour
            // later, in the form the Google file expects.
            var start = DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-ddTHH:mm:00Z");
            var end = DateTime.UtcNow.AddDays(2).AddHours(1).ToString("yyyy-MM-ddTHH:mm:00Z");
            // The JSON is built by concatenation, so summary must not hold quotes or backslashes.
            File.WriteAllText(box.GoogleFile, "{\"Items\":[{\"Summary\":\"" + summary + "\",\"Start\":{\"DateTime\":\"" + start +
                                              "\"},\"End\":{\"DateTime\":\"" + end + "\"}}]}");
        }

        private static string WriteVersion(Sandbox box, string version)
        {
            var path = Path.Combine(box.Folder, "version.txt");
            File.WriteAllText(path, version);
            // Returns a file URI so UpdateUrl can read the version from the sandbox folder.
            return new Uri(path).AbsoluteUri;
        }

        private static void Click(Form form, string text)
        {
            // Buttons are looked up in the form's single FlowLayoutPanel by exact text; Single
            // throws when no button or several buttons have that text.
            form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(button => button.Text == text).PerformClick();
        }

        private sealed class CountingRibbon : IRibbonUI
        {
            public int Invalidations;

            public void Invalidate()
            {
                Invalidations++;
            }
        }
    }
}
