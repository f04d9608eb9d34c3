using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using OutlookGoogleCalendarSync.Helpers;
using OutlookGoogleCalendarSync.Services;
using OutlookGoogleCalendarSync.UI;

namespace OutlookGoogleCalendarSync
{
    /// <summary>
    /// The COM add-in that Outlook loads. It starts the sync on Outlook's UI thread and serves the
    /// ribbon, whose callbacks Outlook calls by the names in Ribbon.xml.
    /// </summary>
    [ComVisible(true)]
    [Guid("5B7C3A9E-2F14-4C8D-9E61-0A3B8D2C7F45")]
    [ProgId("OutlookGoogleCalendarSync.AddIn")]
    public class AddIn : IDTExtensibility2, IRibbonExtensibility
    {
        private Application _application;
        private SyncManager _sync;
        private IRibbonUI _ribbon;

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            _application = (Application)Application;
            _sync = new SyncManager(_application, new UiThread());
            _sync.RequestRibbonRefresh = () => _ribbon?.Invalidate();
            ((ApplicationEvents_11_Event)_application).Quit += _sync.OnOutlookQuit;
            _sync.ApplySchedule();
            _sync.ScheduleUpdateCheck();
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            _sync?.OnOutlookQuit();
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        /// <summary>The ribbon goes on Outlook's main window only, not on its item windows.</summary>
        public string GetCustomUI(string RibbonID)
        {
            if (RibbonID != "Microsoft.Outlook.Explorer") { return null; }
            using (var stream = typeof(AddIn).Assembly.GetManifestResourceStream("OutlookGoogleCalendarSync.Ribbon.xml"))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public void Ribbon_Load(IRibbonUI ribbon)
        {
            _ribbon = ribbon;
        }

        public void OnSyncNow(IRibbonControl control)
        {
            _sync.StartFromUi();
        }

        public void OnCancel(IRibbonControl control)
        {
            _sync.Cancel();
        }

        public void OnSettings(IRibbonControl control)
        {
            using (var form = new SettingsForm(_sync))
            {
                form.ShowDialog(OutlookWindow.TryGetOwner(_application));
            }
        }

        public bool GetSyncEnabled(IRibbonControl control)
        {
            return !_sync.IsRunning;
        }

        public bool GetCancelEnabled(IRibbonControl control)
        {
            return _sync.IsRunning;
        }

        public string GetLastSyncLabel(IRibbonControl control)
        {
            var last = _sync.LastSyncLocal;
            return last.HasValue
                ? "Son senkronizasyon: " + last.Value.ToString("g", CultureInfo.CurrentCulture)
                : "Henüz senkronize edilmedi";
        }
    }
}
