using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OutlookGoogleCalendarSync.Helpers;

namespace OutlookGoogleCalendarSync.Services
{
    /// <summary>Tells the user, once per start, when a newer version of the add-in is published.</summary>
    internal static class UpdateService
    {
        /// <summary>Waits this long after the start, so the check does not slow Outlook down.</summary>
        internal static TimeSpan StartDelay = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The update address holds the newest version as plain text, such as "1.2.0". Failures
        /// are logged; cancelling the token ends the check quietly.
        /// </summary>
        public static void Schedule(UiThread ui, CancellationToken cancellationToken)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(StartDelay, cancellationToken).ConfigureAwait(false);
                    var address = new SettingsStore().Load().UpdateUrl;
                    if (string.IsNullOrWhiteSpace(address)) { return; }
                    string text;
                    using (var client = new WebClient())
                    using (cancellationToken.Register(client.CancelAsync))
                    {
                        text = await client.DownloadStringTaskAsync(new Uri(address)).ConfigureAwait(false);
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    var newest = Version.Parse(text.Trim());
                    var current = typeof(UpdateService).Assembly.GetName().Version;
                    if (newest <= current) { return; }
                    await ui.InvokeAsync(() => MessageBox.Show(
                                             "Eklentinin yeni bir sürümü var: " + newest +
                                             " (kullandığınız sürüm: " + current + ").",
                                             "Güncelleme",
                                             MessageBoxButtons.OK,
                                             MessageBoxIcon.Information),
                                         cancellationToken)
                            .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (WebException) when (cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    SyncLog.Error(exception);
                }
            });
        }
    }
}
