// Part of the Outlook object model stand-in (see Application.cs).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>A copy of a stored appointment: changes reach the calendar only through Save.</summary>
    public class AppointmentItem
    {
        [JsonIgnore]
        internal CalendarStore Store { get; set; }

        [JsonProperty]
        public string EntryID { get; internal set; }

        [JsonProperty]
        public string GlobalAppointmentID { get; internal set; }

        public string Subject { get; set; }

        public string Location { get; set; }

        public string Body { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        [JsonProperty]
        public DateTime LastModificationTime { get; internal set; }

        [JsonProperty]
        public DateTime CreationTime { get; internal set; }

        /// <summary>Set in a seeded calendar; Outlook sets it through a recurrence pattern.</summary>
        public bool IsRecurring { get; set; }

        public OlMeetingStatus MeetingStatus { get; set; }

        [JsonProperty("UserProperties")]
        internal Dictionary<string, object> PropertyValues { get; set; } = new Dictionary<string, object>();

        [JsonIgnore]
        public UserProperties UserProperties => new UserProperties(PropertyValues);

        public void Save()
        {
            Store.Save(this);
        }

        public void Delete()
        {
            Store.Delete(EntryID);
        }
    }

    public class UserProperties
    {
        private readonly Dictionary<string, object> _values;

        internal UserProperties(Dictionary<string, object> values)
        {
            _values = values;
        }

        public UserProperty Find(string Name, object Custom = null)
        {
            return _values.ContainsKey(Name) ? new UserProperty(_values, Name) : null;
        }

        /// <summary>
        /// Type, AddToFolderFields and DisplayFormat are ignored here, whereas Outlook gives the
        /// new property the requested type.
        /// </summary>
        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
        {
            _values[Name] = null;
            return new UserProperty(_values, Name);
        }
    }

    public class UserProperty
    {
        private readonly Dictionary<string, object> _values;

        internal UserProperty(Dictionary<string, object> values, string name)
        {
            _values = values;
            Name = name;
        }

        public string Name { get; }

        public object Value
        {
            get { return _values[Name]; }
            set { _values[Name] = value; }
        }
    }
}
