/*
 * Holds the last update reminder time and the number of days until the next one.
 */
using System;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class UpdateInfo
    {
        public DateTimeOffset LastReminderTime { get; set; }

        public int NextReminderDays { get; set; }
    }
}
