/*
 * Adds the bits of one DayOfWeek value to another by bitwise OR.
 */
using System;

namespace CALBEREL.Atlas.TeamDesk.Database
{
    public static class DayOfWeekExtensions
    {
        public static void AddTo(this DayOfWeek a_flags, ref DayOfWeek a_days)
        {
            a_days |= a_flags;
        }
    }
}
