using System;
using System.Collections.Generic;

namespace OutlookGoogleCalendarSync.Services
{
    internal sealed class SettingsValidationResult
    {
        public SettingsValidationResult(IReadOnlyList<string> faults)
        {
            Faults = faults;
        }

        public IReadOnlyList<string> Faults { get; }

        public bool IsValid => Faults.Count == 0;

        /// <summary>Every fault on its own line, for a message to the user.</summary>
        public string Summary => string.Join(Environment.NewLine, Faults);
    }
}
