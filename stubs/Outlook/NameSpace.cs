// Part of the Outlook object model stand-in (see Application.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    public class NameSpace
    {
        private readonly CalendarStore _calendar;

        internal NameSpace(CalendarStore calendar)
        {
            _calendar = calendar;
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folderType)
        {
            // folderType is ignored and the calendar comes back for any value, whereas Outlook
            // returns the folder asked for.
            return new MAPIFolder(_calendar);
        }

        /// <summary>An unknown id fails with MAPI_E_NOT_FOUND, as Outlook's does.</summary>
        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            return _calendar.Get(EntryIDItem) ??
                   throw new COMException("The message interface has returned an unknown error.", unchecked((int)0x8004010F));
        }
    }

    public class MAPIFolder
    {
        private readonly CalendarStore _calendar;

        internal MAPIFolder(CalendarStore calendar)
        {
            _calendar = calendar;
        }

        public Items Items => new Items(_calendar.All());
    }

    public class Items : IEnumerable
    {
        private static readonly Regex Condition =
            new Regex(@"^\s*\[(\w+)\]\s*(<>|<=|>=|<|>|=)\s*'([^']*)'\s*$");

        private readonly List<AppointmentItem> _items;

        internal Items(List<AppointmentItem> items)
        {
            _items = items;
        }

        /// <summary>
        /// Takes conditions such as "[Start] &lt; '03/01/2024 09:00'" joined by AND; values are read
        /// in the current culture, as Outlook reads them.
        /// </summary>
        public Items Restrict(string Filter)
        {
            var result = _items;
            // Only [Property] operator 'value' conditions joined by AND are read; Outlook also
            // takes OR, NOT, parentheses and @SQL= filters.
            foreach (var part in Regex.Split(Filter, @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                var match = Condition.Match(part);
                var property = match.Success ? typeof(AppointmentItem).GetProperty(match.Groups[1].Value) : null;
                if (property == null)
                {
                    throw new COMException("Cannot parse condition. Error at \"" + part.Trim() + "\".");
                }
                var literal = Convert.ChangeType(match.Groups[3].Value, property.PropertyType, CultureInfo.CurrentCulture);
                var comparison = match.Groups[2].Value;
                result = result.Where(item => Holds(((IComparable)property.GetValue(item)).CompareTo(literal), comparison))
                               .ToList();
            }
            return new Items(result);
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        private static bool Holds(int order, string comparison)
        {
            switch (comparison)
            {
                case "<": return order < 0;
                case "<=": return order <= 0;
                case ">": return order > 0;
                case ">=": return order >= 0;
                case "=": return order == 0;
                default: return order != 0;
            }
        }
    }
}
