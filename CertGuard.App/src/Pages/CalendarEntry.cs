/*
 * Holds one calendar item's certificate data and derives two status flags: a RemainDays of -1 is
 * overdue, 0 through 7 is soon, and perpetual entries are neither.
 */
using System;

namespace CertGuard.App.Pages
{
    internal sealed class CalendarEntry
    {
        public string CertId;
        public string Name;
        public string OrgName;
        public DateTime Date;
        public int RemainDays;
        public bool IsPerpetual;
        public int Kind;

        public bool IsOverdue { get { return !IsPerpetual && RemainDays < 0; } }

        public bool IsSoon { get { return !IsPerpetual && RemainDays >= 0 && RemainDays <= 7; } }
    }
}
