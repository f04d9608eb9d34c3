// Host example: plays Outlook's part for a try of the add-in, and no more. It builds the Outlook
// stand-in from a calendar file, loads the add-in through the interfaces Outlook uses, shows the
// add-in's ribbon as a window and raises Outlook's Quit when that window is closed.
using System;
using Extensibility;
using Microsoft.Office.Core;

namespace OutlookHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            var outlook = new Microsoft.Office.Interop.Outlook.Application(args.Length > 0 ? args[0] : "outlook-calendar.json");
            // Outlook creates the add-in from its registered class, as COM's CreateObject does.
            var addIn = Activator.CreateInstance(Type.GetType("OutlookGoogleCalendarSync.AddIn, OutlookGoogleCalendarSync", true));
            Array custom = new object[0];
            ((IDTExtensibility2)addIn).OnConnection(outlook, ext_ConnectMode.ext_cm_Startup, addIn, ref custom);
            using (var window = new RibbonWindow((IRibbonExtensibility)addIn))
            {
                window.FormClosed += (sender, e) =>
                {
                    outlook.Quit();
                    ((IDTExtensibility2)addIn).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
                };
                System.Windows.Forms.Application.Run(window);
            }
        }
    }
}
