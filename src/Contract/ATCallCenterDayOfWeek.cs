namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// A day of the week as the client shows it (CCConfigurationManager.DayOfWeekToString). The
    /// numbers are those of System.DayOfWeek, so a cast converts between the two.
    /// </summary>
    public enum ATCallCenterDayOfWeek
    {
        Sunday      = 0,
        Monday      = 1,
        Tuesday     = 2,
        Wednesday   = 3,
        Thursday    = 4,
        Friday      = 5,
        Saturday    = 6,
    }
}
