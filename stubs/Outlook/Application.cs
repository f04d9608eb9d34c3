// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook), which only an installed
// Outlook provides. It holds one calendar, loaded from and saved to a JSON file, and has only the
// members that the add-in calls, with Outlook's names and shapes.
namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ApplicationEvents_11_QuitEventHandler();

    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_QuitEventHandler Quit;
    }

    public enum OlDefaultFolders
    {
        olFolderCalendar = 9
    }

    public enum OlItemType
    {
        olAppointmentItem = 1
    }

    public enum OlUserPropertyType
    {
        olText = 1
    }

    public enum OlMeetingStatus
    {
        olNonMeeting = 0,
        olMeeting = 1
    }

    public class Application : ApplicationEvents_11_Event
    {
        private readonly CalendarStore _calendar;

        /// <summary>calendarFile holds the calendar between runs; null keeps it in memory only.</summary>
        public Application(string calendarFile)
        {
            _calendar = new CalendarStore(calendarFile);
            Session = new NameSpace(_calendar);
        }

        private event ApplicationEvents_11_QuitEventHandler QuitEvent;

        event ApplicationEvents_11_QuitEventHandler ApplicationEvents_11_Event.Quit
        {
            add { QuitEvent += value; }
            remove { QuitEvent -= value; }
        }

        public NameSpace Session { get; }

        /// <summary>The stand-in has no explorer or inspector windows.</summary>
        public object ActiveWindow()
        {
            return null;
        }

        public object CreateItem(OlItemType itemType)
        {
            return new AppointmentItem { Store = _calendar };
        }

        /// <summary>Closes Outlook: the Quit event is raised.</summary>
        public void Quit()
        {
            QuitEvent?.Invoke();
        }
    }
}
