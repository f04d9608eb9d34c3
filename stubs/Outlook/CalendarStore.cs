// Part of the Outlook object model stand-in (see Application.cs): the calendar itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace Microsoft.Office.Interop.Outlook
{
    internal sealed class CalendarStore
    {
        private readonly string _file;
        private readonly List<AppointmentItem> _items = new List<AppointmentItem>();

        /// <summary>Seeded items without ids get them here, as on their first save.</summary>
        public CalendarStore(string file)
        {
            _file = file;
            if (file == null || !File.Exists(file)) { return; }
            foreach (var item in JsonConvert.DeserializeObject<List<AppointmentItem>>(File.ReadAllText(file)))
            {
                if (item.EntryID == null) { GiveIds(item); }
                _items.Add(item);
            }
            Write();
        }

        public List<AppointmentItem> All()
        {
            return _items.Select(Copy).ToList();
        }

        public AppointmentItem Get(string entryId)
        {
            var item = _items.FirstOrDefault(stored => stored.EntryID == entryId);
            return item == null ? null : Copy(item);
        }

        public void Save(AppointmentItem item)
        {
            if (item.EntryID == null)
            {
                GiveIds(item);
            }
            else if (_items.RemoveAll(stored => stored.EntryID == item.EntryID) == 0)
            {
                throw new COMException("The item has been moved or deleted.", unchecked((int)0x8004010F));
            }
            item.LastModificationTime = DateTime.Now;
            _items.Add(Copy(item));
            Write();
        }

        public void Delete(string entryId)
        {
            if (_items.RemoveAll(stored => stored.EntryID == entryId) == 0)
            {
                throw new COMException("The item has been moved or deleted.", unchecked((int)0x8004010F));
            }
            Write();
        }

        private static void GiveIds(AppointmentItem item)
        {
            item.EntryID = "00000000" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            item.GlobalAppointmentID = "040000008200E00074C5B7101A82E008" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            item.LastModificationTime = DateTime.Now;
            item.CreationTime = DateTime.Now;
        }

        private AppointmentItem Copy(AppointmentItem item)
        {
            var copy = JsonConvert.DeserializeObject<AppointmentItem>(JsonConvert.SerializeObject(item));
            copy.Store = this;
            return copy;
        }

        private void Write()
        {
            if (_file != null)
            {
                File.WriteAllText(_file, JsonConvert.SerializeObject(_items, Formatting.Indented));
            }
        }
    }
}
