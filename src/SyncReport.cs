using System.Collections.Generic;
using System.Text;

namespace OutlookGoogleCalendarSync.Models
{
    /// <summary>Counts of what one sync run did, and the errors it recorded and moved past.</summary>
    internal sealed class SyncReport
    {
        private readonly List<string> _errors = new List<string>();

        public int Pulled { get; set; }

        public int CreatedInOutlook { get; set; }

        public int UpdatedInOutlook { get; set; }

        public int DeletedInOutlook { get; set; }

        public int CreatedInGoogle { get; set; }

        public int UpdatedInGoogle { get; set; }

        public int DeletedInGoogle { get; set; }

        public int Unchanged { get; set; }

        public int SkippedMeetings { get; set; }

        public int SkippedRecurring { get; set; }

        public bool FullResync { get; set; }

        public void AddError(string message)
        {
            _errors.Add(message);
        }

        public string ToSummary()
        {
            var text = new StringBuilder();
            text.AppendLine("Google'dan alınan: " + Pulled);
            text.AppendLine("Outlook'ta oluşturulan / güncellenen / silinen: " +
                            CreatedInOutlook + " / " + UpdatedInOutlook + " / " + DeletedInOutlook);
            text.AppendLine("Google'da oluşturulan / güncellenen / silinen: " +
                            CreatedInGoogle + " / " + UpdatedInGoogle + " / " + DeletedInGoogle);
            text.AppendLine("Değişmeyen: " + Unchanged);
            text.AppendLine("Atlanan toplantı / yinelenen: " + SkippedMeetings + " / " + SkippedRecurring);
            if (FullResync) { text.AppendLine("Google takvimi baştan okundu."); }
            if (_errors.Count > 0)
            {
                text.AppendLine("Hatalar (" + _errors.Count + "):");
                foreach (var error in _errors) { text.AppendLine("- " + error); }
            }
            return text.ToString().TrimEnd();
        }
    }
}
