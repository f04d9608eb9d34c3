/*
 * Runs a two-way sync between the Outlook calendar and a Google calendar over a window of days
 * around now, either on request from the UI or on a timer. Both entry points go through StartCore,
 * which lets only one run proceed at a time through an interlocked flag, then runs
 * SynchronizeAsync on a thread-pool task with an optional progress form. SynchronizeAsync reads
 * Outlook, pulls Google changes with a stored sync token, applies them to Outlook, pushes Outlook
 * items to Google, then reconciles deletions in both directions through the event map. Outlook
 * object-model calls go through _ui.InvokeAsync, while Google calls and map writes run on the
 * background task. Per-run sets of global ids and entry ids are passed between phases, so an item
 * settled in one phase is not undone in a later one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google;
using Microsoft.Office.Interop.Outlook;
using OutlookGoogleCalendarSync.Helpers;
using OutlookGoogleCalendarSync.Models;
using OutlookGoogleCalendarSync.UI;
using Action = System.Action;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;
using Timer = System.Threading.Timer;

namespace OutlookGoogleCalendarSync.Services
{
    internal sealed class SyncManager
    {
        private readonly Application _application;
        /// <summary>
        /// Persistent links between Google event ids and Outlook entry and global ids, each with a
        /// content hash, plus the Google sync token; Initialize is called at the start of every
        /// SynchronizeAsync.
        /// </summary>
        private readonly EventMapRepository _map = new EventMapRepository();
        private readonly OutlookCalendarGateway _outlook;
        private readonly SettingsStore _settings = new SettingsStore();
        private readonly UiThread _ui;
        /// <summary>
        /// Cancelled once, in OnOutlookQuit; timer callbacks check it and the update check receives
        /// its token, so both stop after Outlook quits.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private GoogleCalendarClient _google;
        /// <summary>
        /// Per-run cancellation source, created in StartCore and disposed and cleared in that run's
        /// finally block; null while no run is active, which makes Cancel a no-op.
        /// </summary>
        private CancellationTokenSource _syncCancellation;
        private Timer _scheduleTimer;
        /// <summary>
        /// 0 when idle and 1 while a run is active; written only through Interlocked and read
        /// through Volatile.Read so every thread sees the current value.
        /// </summary>
        private int _running;
        /// <summary>
        /// Local time at which the last run finished without an exception; cancelled or failed runs
        /// leave it unchanged.
        /// </summary>
        private DateTime? _lastSyncLocal;

        public SyncManager(Application application, UiThread uiThread)
        {
            _application = application
                        ?? throw new ArgumentNullException(nameof(application));
            _ui = uiThread
                  ?? throw new ArgumentNullException(nameof(uiThread));
            _outlook = new OutlookCalendarGateway(application);
        }

        public SettingsStore Settings => _settings;

        public bool IsRunning => Volatile.Read(ref _running) == 1;

        public DateTime? LastSyncLocal => _lastSyncLocal;

        public Action RequestRibbonRefresh { get; set; }

        /// <summary>
        /// The client is created on first access and reused by every later phase and run.
        /// </summary>
        private GoogleCalendarClient Google
            => _google ?? (_google = new GoogleCalendarClient());

        public void ScheduleUpdateCheck()
        {
            UpdateService.Schedule(_ui, _lifetime.Token);
        }

        /// <summary>
        /// Re-reads the settings and replaces any existing timer, so it can be called again after
        /// settings change. With SyncIntervalMinutes = 15, the first automatic run fires 15 minutes
        /// after this call and then every 15 minutes.
        /// </summary>
        public void ApplySchedule()
        {
            var settings      = _settings.Load();
            var intervalValue = settings.SyncIntervalMinutes;
            // The field is cleared before the old timer is disposed, so nothing reaches a disposed
            // timer through it.
            var old           = _scheduleTimer;
            _scheduleTimer = null;
            old?.Dispose();
            // Zero or a negative interval turns scheduling off; the old timer is already disposed
            // at this point.
            if (intervalValue <= 0) { return; }
            var interval = TimeSpan.FromMinutes(intervalValue);
            // The callback runs on a thread-pool thread, so StartAutomatic must catch its own
            // exceptions.
            _scheduleTimer = new Timer(_ => StartAutomatic(),
                                       null,
                                       interval,
                                       interval);
        }

        /// <summary>
        /// Order matters: the active run is signalled first, then the timer is stopped so no new
        /// automatic run starts, and finally the lifetime token is cancelled for the update check
        /// and for any timer callback already in flight.
        /// </summary>
        public void OnOutlookQuit()
        {
            Cancel();
            try
            {
                var timer = _scheduleTimer;
                _scheduleTimer = null;
                timer?.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }

            try { _lifetime.Cancel(); }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Only signals cancellation; the run stops at its next ThrowIfCancellationRequested or at
        /// the next awaited call that takes the token. The progress form's cancel action is also
        /// wired to this method.
        /// </summary>
        public void Cancel()
        {
            try { _syncCancellation?.Cancel(); }
            catch (ObjectDisposedException)
            {
            }
        }

        public void StartFromUi()
        {
            StartCore(interactive: true);
        }

        /// <summary>
        /// Timer entry point that never shows a dialog; it returns quietly when Outlook is shutting
        /// down, a run is active or the settings do not validate. Exceptions are logged because an
        /// unhandled exception in a thread-pool timer callback would end the process.
        /// </summary>
        private void StartAutomatic()
        {
            try
            {
                // IsRunning is only an early exit here; the CompareExchange in StartCore is what
                // actually keeps a second run out.
                if (_lifetime.IsCancellationRequested || IsRunning) { return; }
                var settings = _settings.Load();
                if (!SettingsValidator.Validate(settings).IsValid) { return; }
                StartCore(interactive: false);
            }
            catch (Exception exception)
            {
                SyncLog.Error(exception);
            }
        }

        private void StartCore(bool interactive)
        {
            // Atomically moves the flag from 0 to 1; when it was already 1, the caller returns
            // without any message, so a click during a timer run does nothing.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) { return; }
            // Refreshed after the flag is set so the ribbon can show the running state.
            RefreshRibbon();

            SyncProgressForm progressForm = null;
            IProgress<string> progress = null;
            if (interactive)
            {
                var owner = OutlookWindow.TryGetOwner(_application);
                // The form receives Cancel as its cancel action, so closing or cancelling from the
                // form signals the current run's token.
                progressForm = new SyncProgressForm(Cancel);
                if (owner == null) { progressForm.Show(); }
                else { progressForm.Show(owner); }
                // Progress<T> posts each report to the synchronization context captured when it is
                // constructed, so SetStatus does not run on the background task.
                progress = new Progress<string>(progressForm.SetStatus);
            }

            // A fresh source per run, kept in the field so Cancel can reach it from another
            // thread.
            _syncCancellation = new CancellationTokenSource();
            var token = _syncCancellation.Token;

            // The task is not awaited; results and exceptions from the sync are handled inside it,
            // and automatic runs, which have no form, only log failures.
            _ = Task.Run(async () =>
            {
                try
                {
                    var report = await SynchronizeAsync(progress, token,
                                                        interactive)
                                       .ConfigureAwait(false);
                    // Set only when SynchronizeAsync returns normally.
                    _lastSyncLocal = DateTime.Now;
                    if (progressForm != null)
                    {
                        await _ui.InvokeAsync(
                                     () => progressForm.ShowResult(report.ToSummary()))
                                 .ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is reported in the form but not logged as an error.
                    if (progressForm != null)
                    {
                        await _ui.InvokeAsync(
                                     () => progressForm.ShowResult(
                                         "Senkronizasyon iptal edildi."))
                                 .ConfigureAwait(false);
                    }
                }
                catch (Exception exception)
                {
                    // Other exceptions are logged and shown through Describe, which turns Google
                    // API errors into short messages.
                    SyncLog.Error(exception);
                    if (progressForm != null)
                    {
                        await _ui.InvokeAsync(
                                     () => progressForm.ShowResult(
                                         Describe(exception)))
                                 .ConfigureAwait(false);
                    }
                }
                finally
                {
                    // The token source is disposed before the flag is cleared, so a run that
                    // starts right after keeps its own. Cancel tolerates ObjectDisposedException,
                    // so a cancel that races with this block is harmless.
                    var old = _syncCancellation;
                    _syncCancellation = null;
                    old?.Dispose();
                    Interlocked.Exchange(ref _running, 0);
                    // Refreshed after the flag is cleared, so the ribbon shows the idle state.
                    await _ui.InvokeAsync(RefreshRibbon)
                             .ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Runs one full sync and returns the report. Invalid settings throw
        /// InvalidOperationException with the validation summary, and cancellation propagates as
        /// OperationCanceledException. Errors on a single event are added to the report and logged,
        /// and the run continues with the next event.
        /// </summary>
        public async Task<SyncReport> SynchronizeAsync(IProgress<string> progress,
                                                       CancellationToken cancellationToken,
                                                       bool interactive)
        {
            var report   = new SyncReport();
            var settings = _settings.Load();
            var validation = SettingsValidator.Validate(settings);
            if (!validation.IsValid)
            {
                throw new InvalidOperationException(validation.Summary);
            }

            progress?.Report("Eşleme veritabanı hazırlanıyor...");
            _map.Initialize();
            // For example, with PastDays = 30 and FutureDays = 90, the window runs from 30 days
            // before now to 90 days after, in UTC.
            var windowStartUtc = DateTime.UtcNow.AddDays(-settings.PastDays);
            var windowEndUtc   = DateTime.UtcNow.AddDays(settings.FutureDays);

            progress?.Report("Outlook takvimi okunuyor...");
            // Outlook is read on the UI thread; ReadWindow also receives the report.
            var outlookItems = await _ui.InvokeAsync(
                                  () => _outlook.ReadWindow(windowStartUtc,
                                                            windowEndUtc,
                                                            report),
                                  cancellationToken)
                              .ConfigureAwait(false);

            // Global ids that are present in Outlook right now, compared case-insensitively; the
            // Outlook-deletion phase treats a link whose global id is missing from this set as a
            // candidate for deletion.
            var seenGlobalIds =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in outlookItems)
            {
                // Meetings and recurring items are counted here but still added to seenGlobalIds,
                // so they are never taken for deleted items; an item can count in both totals.
                if (item.IsMeeting) { report.SkippedMeetings++; }
                if (item.IsRecurring) { report.SkippedRecurring++; }
                if (!string.IsNullOrEmpty(item.GlobalId))
                {
                    seenGlobalIds.Add(item.GlobalId);
                }
            }

            progress?.Report("Google Takvim'e bağlanılıyor...");
            // The session stays open for every phase and is disposed after the deletion checks.
            using (var session = await Google.ConnectAsync(settings,
                                                           cancellationToken)
                                            .ConfigureAwait(false))
            {
                progress?.Report("Google değişiklikleri alınıyor...");
                GooglePullResult pull;
                try
                {
                    // With a stored token the pull is incremental; a null token reads the whole
                    // window.
                    pull = await Google.PullAsync(session,
                                                  _map.GetSyncToken(),
                                                  windowStartUtc,
                                                  windowEndUtc,
                                                  cancellationToken)
                                       .ConfigureAwait(false);
                }
                catch (SyncTokenExpiredException)
                {
                    // The expired token is cleared before the full pull, and the report records
                    // that a full resync happened.
                    _map.SetSyncToken(null);
                    report.FullResync = true;
                    progress?.Report("Google belirteci yenileniyor, takvim baştan okunuyor...");
                    pull = await Google.PullAsync(session,
                                                  null,
                                                  windowStartUtc,
                                                  windowEndUtc,
                                                  cancellationToken)
                                       .ConfigureAwait(false);
                }

                // Counts every pulled event, including deleted and non-default ones.
                report.Pulled = pull.Events.Count;

                // skipPush holds global ids that the push phase must leave alone because the apply
                // phase already settled them; claimedEntryIds holds Outlook entry ids already
                // matched to a Google event in this run, so two Google events never bind to the
                // same item.
                var skipPush = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var claimedEntryIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Once any Google change fails to apply, the new sync token is not saved, so the
                // next run pulls the same changes again.
                var googleApplyFailed = false;
                foreach (var external in pull.Events)
                {
                    // Checked before each event, so cancellation takes effect between events.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        await ApplyGoogleEventAsync(external,
                                                    outlookItems,
                                                    seenGlobalIds,
                                                    skipPush,
                                                    claimedEntryIds,
                                                    report,
                                                    progress,
                                                    cancellationToken)
                              .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so cancellation ends the run instead of being recorded as an
                        // event error.
                        throw;
                    }
                    catch (Exception exception)
                    {
                        googleApplyFailed = true;
                        report.AddError(Describe(exception));
                        SyncLog.Error(exception);
                    }
                }

                // Asked after the Google changes are applied, so Outlook items that were just
                // linked no longer count as pending imports.
                var importExisting = await EnsureImportChoiceAsync(settings,
                                                                  outlookItems,
                                                                  interactive,
                                                                  cancellationToken)
                                         .ConfigureAwait(false);

                foreach (var item in outlookItems)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Meetings and recurring series are never pushed to Google.
                    if (item.IsMeeting || item.IsRecurring) { continue; }
                    if (!string.IsNullOrEmpty(item.GlobalId) &&
                        skipPush.Contains(item.GlobalId))
                    {
                        continue;
                    }

                    // For example, if the answer No was saved and an unlinked item was created one
                    // hour later, it is still pushed, while an unlinked item created before the
                    // answer is left alone.
                    try
                    {
                        // Appointments created after the import answer are new, not existing ones.
                        await PushOutlookEventAsync(session,
                                                    item,
                                                    importExisting ||
                                                    item.CreatedUtc > settings.ImportChoiceUtc,
                                                    report,
                                                    progress,
                                                    cancellationToken)
                              .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        report.AddError(Describe(exception));
                        SyncLog.Error(exception);
                    }
                }

                progress?.Report("Google'dan silinen kayıtlar kontrol ediliyor...");
                // The list covers one extra day on each side of the window, so links near the
                // window edges are checked against a list that includes them.
                var activeGoogleIds = await Google.ListActiveIdsAsync(
                                                          session,
                                                          windowStartUtc.AddDays(-1),
                                                          windowEndUtc.AddDays(1),
                                                          cancellationToken)
                                                  .ConfigureAwait(false);
                // A link whose Google id is not among the active ids is taken as deleted in
                // Google, and its Outlook item is removed; links without a Google id are skipped.
                foreach (var link in _map.GetInWindow(windowStartUtc, windowEndUtc))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (string.IsNullOrEmpty(link.GoogleEventId) ||
                        activeGoogleIds.Contains(link.GoogleEventId))
                    {
                        continue;
                    }

                    try
                    {
                        var removed = await _ui.InvokeAsync(
                                                   () => _outlook.RemoveFromCalendar(
                                                       link.OutlookEntryId,
                                                       link.GoogleEventId),
                                                   cancellationToken)
                                               .ConfigureAwait(false);
                        // When the Outlook item cannot be removed, the link is kept, so the next
                        // run tries again.
                        if (!removed)
                        {
                            report.AddError("Google'da silinen kayıt Outlook'tan kaldırılamadı.");
                            continue;
                        }

                        // The map entry is deleted only after Outlook confirms the removal.
                        _map.Delete(link.GoogleEventId);
                        if (!string.IsNullOrEmpty(link.OutlookGlobalId))
                        {
                            seenGlobalIds.Remove(link.OutlookGlobalId);
                        }
                        report.DeletedInOutlook++;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        report.AddError(Describe(exception));
                        SyncLog.Error(exception);
                    }
                }

                progress?.Report("Outlook'tan silinen kayıtlar kontrol ediliyor...");
                // Links whose global id was not seen in the Outlook read become candidates;
                // FindMissing then checks them against Outlook, because an item can exist without
                // appearing in the windowed read.
                var deleteCandidates = new List<EventLink>();
                foreach (var link in _map.GetInWindow(windowStartUtc, windowEndUtc))
                {
                    if (string.IsNullOrEmpty(link.OutlookGlobalId) ||
                        !seenGlobalIds.Contains(link.OutlookGlobalId))
                    {
                        deleteCandidates.Add(link);
                    }
                }

                // The UI-thread call is skipped when there are no candidates.
                var missing = deleteCandidates.Count == 0
                    ? new List<EventLink>()
                    : await _ui.InvokeAsync(
                                   () => _outlook.FindMissing(deleteCandidates),
                                   cancellationToken)
                               .ConfigureAwait(false);
                foreach (var link in missing)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Google is deleted first and the map entry afterwards, so a failed delete
                        // keeps the link and the next run retries it.
                        await Google.DeleteAsync(session,
                                                 link.GoogleEventId,
                                                 cancellationToken)
                                    .ConfigureAwait(false);
                        _map.Delete(link.GoogleEventId);
                        report.DeletedInGoogle++;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        report.AddError(Describe(exception));
                        SyncLog.Error(exception);
                    }
                }

                // An empty token from the pull leaves the stored token as it was.
                if (!googleApplyFailed && !string.IsNullOrEmpty(pull.NextSyncToken))
                {
                    _map.SetSyncToken(pull.NextSyncToken);
                }
            }

            progress?.Report("Senkronizasyon tamamlandı.");
            SyncLog.Info(report.ToSummary());
            return report;
        }

        /// <summary>
        /// Applies one pulled Google event to Outlook. Deletions remove the linked Outlook item;
        /// otherwise a matching Outlook item is found and one of three things happens: it is linked
        /// without changes, it is marked so the push phase sends the Outlook version, or Google's
        /// version is written into Outlook.
        /// </summary>
        private async Task ApplyGoogleEventAsync(ExternalEvent external,
                                                 IReadOnlyList<CalendarEventSnapshot> outlookItems,
                                                 HashSet<string> seenGlobalIds,
                                                 HashSet<string> skipPush,
                                                 HashSet<string> claimedEntryIds,
                                                 SyncReport report,
                                                 IProgress<string> progress,
                                                 CancellationToken cancellationToken)
        {
            // Events whose EventType is set to anything other than "default" are counted as
            // unchanged and not applied; deletions always go through.
            if (!external.IsDeleted && !IsDefaultEvent(external))
            {
                report.Unchanged++;
                return;
            }

            var link = _map.FindByGoogleId(external.Id);
            if (external.IsDeleted)
            {
                // A deleted Google event with no link has no Outlook item to remove.
                if (link == null) { return; }
                progress?.Report("Outlook kaydı siliniyor...");
                var removed = await _ui.InvokeAsync(
                                          () => _outlook.RemoveFromCalendar(
                                              link.OutlookEntryId,
                                              external.Id),
                                          cancellationToken)
                                      .ConfigureAwait(false);
                if (!removed)
                {
                    report.AddError("Google'da silinen kayıt Outlook'tan kaldırılamadı.");
                    return;
                }
                _map.Delete(external.Id);
                if (!string.IsNullOrEmpty(link.OutlookGlobalId))
                {
                    seenGlobalIds.Remove(link.OutlookGlobalId);
                    // The removed item is still in outlookItems; the push phase must not send it back.
                    skipPush.Add(link.OutlookGlobalId);
                }
                report.DeletedInOutlook++;
                return;
            }

            // Both start and end are required; an event missing either is reported by summary, or
            // by id when the summary is null.
            if (!external.StartUtc.HasValue || !external.EndUtc.HasValue)
            {
                report.AddError((external.Summary ?? external.Id) +
                                " başlangıç saati olmadığı için atlandı.");
                return;
            }

            var googleHash = ContentHasher.FromExternal(external);
            var local = FindLocal(outlookItems, link, external, claimedEntryIds);
            // A Google event that matches an Outlook meeting or recurring item leaves Outlook
            // untouched, and that item is also kept out of the push phase.
            if (local != null && (local.IsMeeting || local.IsRecurring))
            {
                if (!string.IsNullOrEmpty(local.GlobalId))
                {
                    skipPush.Add(local.GlobalId);
                }
                return;
            }

            // The same hash as at the last sync means Google has not changed; the local item is
            // still remembered so the push phase and later events do not pick it up again.
            if (link != null &&
                string.Equals(link.ContentHash, googleHash, StringComparison.Ordinal))
            {
                report.Unchanged++;
                Remember(local, skipPush, claimedEntryIds);
                return;
            }

            if (local != null)
            {
                var outlookHash = ContentHasher.FromSnapshot(local);
                var sameContent = string.Equals(outlookHash,
                                                googleHash,
                                                StringComparison.Ordinal);
                // A null UpdatedUtc becomes DateTime.MinValue, so any recorded Outlook
                // modification counts as later.
                var outlookEditedAfterGoogle =
                    local.LastModifiedUtc > (external.UpdatedUtc ?? DateTime.MinValue);
                // Identical content only needs a link: the Google id is stamped and the Outlook
                // hash is stored, with nothing written to Outlook.
                if (sameContent)
                {
                    await LinkExistingAsync(local,
                                            external,
                                            outlookHash,
                                            skipPush,
                                            claimedEntryIds,
                                            cancellationToken)
                          .ConfigureAwait(false);
                    report.Unchanged++;
                    return;
                }

                // The Outlook edit is newer: a marker is stored instead of a computed hash, and
                // the global id is taken back out of skipPush, so the push phase compares the
                // item's hash with the marker and, when they differ, sends the Outlook version to
                // Google.
                if (outlookEditedAfterGoogle)
                {
                    await LinkExistingAsync(local,
                                            external,
                                            "pending-push",
                                            skipPush,
                                            claimedEntryIds,
                                            cancellationToken)
                          .ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(local.GlobalId))
                    {
                        skipPush.Remove(local.GlobalId);
                    }
                    return;
                }
            }

            // In every other case Google's version is written to Outlook; the linked entry id is
            // preferred over the matched item's, and with neither a new item is created.
            progress?.Report("Outlook güncelleniyor: " +
                             (external.Summary ?? "(Başlıksız)"));
            var saved = await _ui.InvokeAsync(
                                    () => _outlook.Upsert(external,
                                                          link?.OutlookEntryId ??
                                                          local?.EntryId),
                                    cancellationToken)
                                .ConfigureAwait(false);
            // The stored hash is Google's, so the next pull of the same content is counted as
            // unchanged.
            _map.Upsert(BuildLink(external, saved, googleHash));
            Remember(saved, skipPush, claimedEntryIds);
            if (!string.IsNullOrEmpty(saved.GlobalId))
            {
                // Added so the Outlook-deletion phase does not take a just-created item as
                // missing.
                seenGlobalIds.Add(saved.GlobalId);
            }
            // Counted as created only when there was neither a link nor a matching local item.
            if (link == null && local == null) { report.CreatedInOutlook++; }
            else { report.UpdatedInOutlook++; }
        }

        /// <summary>
        /// Pushes one Outlook item to Google. An unlinked item is inserted only when importExisting
        /// is true; a linked item is updated when its hash differs from the stored one. Exceptions
        /// propagate to the caller, which records them per item.
        /// </summary>
        private async Task PushOutlookEventAsync(GoogleCalendarSession session,
                                                 CalendarEventSnapshot item,
                                                 bool importExisting,
                                                 SyncReport report,
                                                 IProgress<string> progress,
                                                 CancellationToken cancellationToken)
        {
            var hash = ContentHasher.FromSnapshot(item);
            var link = ResolveLink(item);
            // An unlinked item is skipped when import is not allowed for it.
            if (link == null && !importExisting) { return; }
            if (link != null &&
                string.Equals(link.ContentHash, hash, StringComparison.Ordinal))
            {
                report.Unchanged++;
                return;
            }

            DateTime savedModifiedUtc;
            if (link == null)
            {
                progress?.Report("Google'a ekleniyor: " +
                                 (item.Subject ?? "(Başlıksız)"));
                var created = await Google.InsertAsync(session,
                                                       item,
                                                       cancellationToken)
                                          .ConfigureAwait(false);
                // A missing id throws, so no link is stored for an event that cannot be addressed
                // later.
                if (created == null || string.IsNullOrEmpty(created.Id))
                {
                    throw new InvalidOperationException(
                              "Google yeni olay kimliği döndürmedi.");
                }

                // Writes the new Google id onto the Outlook item and records the modification time
                // that Outlook returns after that write.
                savedModifiedUtc = await _ui.InvokeAsync(
                                               () => _outlook.StampGoogleId(
                                                   item.EntryId,
                                                   created.Id),
                                               cancellationToken)
                                           .ConfigureAwait(false);
                _map.Upsert(new EventLink
                {
                    GoogleEventId      = created.Id,
                    OutlookEntryId     = item.EntryId,
                    OutlookGlobalId    = item.GlobalId,
                    StartUtc           = item.StartUtc,
                    EndUtc             = item.EndUtc,
                    GoogleUpdatedUtc   = created.UpdatedUtc,
                    OutlookModifiedUtc = savedModifiedUtc,
                    ContentHash        = hash,
                    LastSyncedUtc      = DateTime.UtcNow
                });
                // Updated on the snapshot so later phases of this run treat the item as linked.
                item.GoogleEventId = created.Id;
                report.CreatedInGoogle++;
                return;
            }

            progress?.Report("Google güncelleniyor: " +
                             (item.Subject ?? "(Başlıksız)"));
            var updated = await Google.UpdateAsync(session,
                                                   link.GoogleEventId,
                                                   item,
                                                   cancellationToken)
                                      .ConfigureAwait(false);
            // The item was found by global id without a stamped Google id, so the id is stamped
            // now, and later runs find the link by Google id.
            if (string.IsNullOrEmpty(item.GoogleEventId))
            {
                await _ui.InvokeAsync(
                             () => _outlook.StampGoogleId(
                                 item.EntryId,
                                 link.GoogleEventId),
                             cancellationToken)
                         .ConfigureAwait(false);
            }
            link.OutlookEntryId     = item.EntryId;
            link.OutlookGlobalId    = item.GlobalId;
            link.StartUtc           = item.StartUtc;
            link.EndUtc             = item.EndUtc;
            link.ContentHash        = hash;
            // When the update returns nothing, the current time stands in as the Google update
            // time.
            link.GoogleUpdatedUtc   = updated?.UpdatedUtc ?? DateTime.UtcNow;
            link.OutlookModifiedUtc = item.LastModifiedUtc;
            link.LastSyncedUtc      = DateTime.UtcNow;
            _map.Upsert(link);
            report.UpdatedInGoogle++;
        }

        /// <summary>
        /// Returns whether existing unlinked Outlook items should be pushed. The user is asked at
        /// most once, and the answer is saved. When there is nothing to import or the answer is
        /// already saved, the saved answer is returned without asking. Automatic runs never ask,
        /// and return false until an answer has been saved.
        /// </summary>
        private async Task<bool> EnsureImportChoiceAsync(SyncSettings settings,
                                                         IReadOnlyList<CalendarEventSnapshot> outlookItems,
                                                         bool interactive,
                                                         CancellationToken cancellationToken)
        {
            // Counts items that import would push: not a meeting, not recurring, with no link and
            // no stamped Google id. For example, 5 such items alongside 3 linked ones give a count
            // of 5, and that number appears in the dialog.
            var pending = 0;
            foreach (var item in outlookItems)
            {
                if (!item.IsMeeting && !item.IsRecurring &&
                    ResolveLink(item) == null &&
                    string.IsNullOrEmpty(item.GoogleEventId))
                {
                    pending++;
                }
            }

            if (pending == 0 || settings.ImportChoiceMade)
            {
                return settings.ImportExistingOutlook;
            }
            // Automatic runs never ask; they treat a missing answer as no.
            if (!interactive) { return false; }

            // The dialog is shown on the UI thread and parented to the Outlook window when one is
            // found.
            var choice = await _ui.InvokeAsync(() =>
            {
                var owner = OutlookWindow.TryGetOwner(_application);
                var message = "Outlook takviminde Google ile eşleşmeyen " +
                              pending + " randevu var. Bunlar Google Takvim'e aktarılsın mı?\n\n" +
                              "Katılımcılı toplantılar ve Outlook yineleme serileri aktarılmaz.";
                return owner == null
                    ? MessageBox.Show(message,
                                      "Mevcut takvimi aktar",
                                      MessageBoxButtons.YesNo,
                                      MessageBoxIcon.Question)
                    : MessageBox.Show(owner,
                                      message,
                                      "Mevcut takvimi aktar",
                                      MessageBoxButtons.YesNo,
                                      MessageBoxIcon.Question);
            }, cancellationToken).ConfigureAwait(false);
            // The answer and its time are saved together; the push phase uses ImportChoiceUtc to
            // treat items created after the answer as new.
            settings.ImportExistingOutlook = choice == DialogResult.Yes;
            settings.ImportChoiceMade      = true;
            settings.ImportChoiceUtc       = DateTime.UtcNow;
            _settings.Save(settings);
            return settings.ImportExistingOutlook;
        }

        /// <summary>
        /// Links an Outlook item to a Google event without writing the item's content: the Google
        /// id is stamped when there is an entry id, the snapshot is updated, the link is stored
        /// with the given hash and the item is remembered for this run.
        /// </summary>
        private async Task LinkExistingAsync(CalendarEventSnapshot local,
                                             ExternalEvent external,
                                             string hash,
                                             HashSet<string> skipPush,
                                             HashSet<string> claimedEntryIds,
                                             CancellationToken cancellationToken)
        {
            if (!string.IsNullOrEmpty(local.EntryId))
            {
                await _ui.InvokeAsync(
                             () => _outlook.StampGoogleId(local.EntryId,
                                                          external.Id),
                             cancellationToken)
                         .ConfigureAwait(false);
            }
            local.GoogleEventId = external.Id;
            _map.Upsert(BuildLink(external, local, hash));
            Remember(local, skipPush, claimedEntryIds);
        }

        /// <summary>
        /// Looks first by the Google id stamped on the item, then by its global id; returns null
        /// when neither finds a link.
        /// </summary>
        private EventLink ResolveLink(CalendarEventSnapshot item)
        {
            EventLink link = null;
            if (!string.IsNullOrEmpty(item.GoogleEventId))
            {
                link = _map.FindByGoogleId(item.GoogleEventId);
            }
            if (link == null && !string.IsNullOrEmpty(item.GlobalId))
            {
                link = _map.FindByGlobalId(item.GlobalId);
            }
            return link;
        }

        /// <summary>
        /// Finds the Outlook item for a Google event in two passes. The first looks for an exact
        /// match, by the link's global id or by a stamped Google id. The second looks for an
        /// unlinked plain item with the same subject and a start within one minute. Claimed entry
        /// ids are skipped in both passes.
        /// </summary>
        private static CalendarEventSnapshot FindLocal(IReadOnlyList<CalendarEventSnapshot> outlookItems,
                                                       EventLink link,
                                                       ExternalEvent external,
                                                       HashSet<string> claimedEntryIds)
        {
            foreach (var item in outlookItems)
            {
                if (item.EntryId != null &&
                    claimedEntryIds.Contains(item.EntryId))
                {
                    continue;
                }
                if (link != null &&
                    !string.IsNullOrEmpty(link.OutlookGlobalId) &&
                    string.Equals(item.GlobalId,
                                  link.OutlookGlobalId,
                                  StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
                if (!string.IsNullOrEmpty(item.GoogleEventId) &&
                    string.Equals(item.GoogleEventId,
                                  external.Id,
                                  StringComparison.Ordinal))
                {
                    return item;
                }
            }

            // Without a start time the heuristic pass cannot compare starts.
            if (!external.StartUtc.HasValue) { return null; }

            CalendarEventSnapshot candidate = null;
            foreach (var item in outlookItems)
            {
                // Only plain items without a stamped Google id can be matched by heuristic.
                if (item.IsMeeting || item.IsRecurring ||
                    !string.IsNullOrEmpty(item.GoogleEventId))
                {
                    continue;
                }
                if (item.EntryId != null &&
                    claimedEntryIds.Contains(item.EntryId))
                {
                    continue;
                }
                // Subjects are compared ignoring case, and null counts as empty; for example, a
                // Google event titled "Dentist" matches an Outlook item titled "dentist".
                if (!string.Equals(item.Subject ?? string.Empty,
                                   external.Summary ?? string.Empty,
                                   StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A start 30 seconds apart matches; one 2 minutes apart does not.
                if (Math.Abs((item.StartUtc - external.StartUtc.Value)
                             .TotalMinutes) > 1)
                {
                    continue;
                }
                // A second match makes the result ambiguous, so nothing is returned rather than
                // guessing.
                if (candidate != null) { return null; }
                candidate = item;
            }
            return candidate;
        }

        /// <summary>
        /// Takes the Google id and update time from the event, and the Outlook ids, times and
        /// modification time from the saved snapshot.
        /// </summary>
        private static EventLink BuildLink(ExternalEvent external,
                                          CalendarEventSnapshot saved,
                                          string hash)
        {
            return new EventLink
            {
                GoogleEventId      = external.Id,
                OutlookEntryId     = saved.EntryId,
                OutlookGlobalId    = saved.GlobalId,
                StartUtc           = saved.StartUtc,
                EndUtc             = saved.EndUtc,
                GoogleUpdatedUtc   = external.UpdatedUtc,
                OutlookModifiedUtc = saved.LastModifiedUtc,
                ContentHash        = hash,
                LastSyncedUtc      = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Marks an item as settled for this run: its global id keeps it out of the push phase, and
        /// its entry id keeps later Google events from matching it. A null snapshot is ignored.
        /// </summary>
        private static void Remember(CalendarEventSnapshot snapshot,
                                     HashSet<string> skipPush,
                                     HashSet<string> claimedEntryIds)
        {
            if (snapshot == null) { return; }
            if (!string.IsNullOrEmpty(snapshot.GlobalId))
            {
                skipPush.Add(snapshot.GlobalId);
            }
            if (!string.IsNullOrEmpty(snapshot.EntryId))
            {
                claimedEntryIds.Add(snapshot.EntryId);
            }
        }

        private static bool IsDefaultEvent(ExternalEvent external)
        {
            // An empty or missing EventType counts as default; "default" is compared ignoring
            // case.
            return string.IsNullOrEmpty(external.EventType) ||
                   string.Equals(external.EventType, "default",
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A COMException from the refresh is logged and not rethrown, so a ribbon failure cannot
        /// break the finally block in StartCore.
        /// </summary>
        private void RefreshRibbon()
        {
            try { RequestRibbonRefresh?.Invoke(); }
            catch (System.Runtime.InteropServices.COMException exception)
            {
                SyncLog.Error(exception);
            }
        }

        /// <summary>
        /// Turns an exception into a short user-facing message. A Google 401 asks the user to
        /// reconnect, a 404 reports that the calendar or event was not found, and any other Google
        /// status is shown with its number, such as "(403)"; other exceptions return their Message.
        /// </summary>
        private static string Describe(Exception exception)
        {
            if (exception is GoogleApiException googleException)
            {
                if (googleException.HttpStatusCode == HttpStatusCode.Unauthorized)
                {
                    return "Google oturumu geçersiz. Ayarlardan oturumu kapatıp yeniden bağlanın.";
                }
                if (googleException.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    return "Google takvimi veya olay bulunamadı.";
                }
                return "Google API hatası (" +
                       (int)googleException.HttpStatusCode + ").";
            }
            return exception.Message;
        }
    }
}
