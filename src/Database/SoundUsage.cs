namespace CALBEREL.Atlas.TeamDesk.Database
{
	internal enum SoundUsage
	{
		/// <summary>
		/// Each member takes its number from ATCallCenterSoundUsage, so casting between the two
		/// enums keeps the meaning. A new member needs a matching ATCallCenterSoundUsage value.
		/// </summary>
		Unknown         = ATCallCenterSoundUsage.Unknown,
		Greeting        = ATCallCenterSoundUsage.MainWelcome,
		Waiting         = ATCallCenterSoundUsage.Ringin,
		Jingle          = ATCallCenterSoundUsage.SupAnnouncement,
		Fallback        = ATCallCenterSoundUsage.Secondary,
		Exit            = ATCallCenterSoundUsage.Main,
        Exclusion       = ATCallCenterSoundUsage.Post,
        // New TelCom sound usages that are not appropriate for pack and playing in queues
        InBusiness      = ATCallCenterSoundUsage.Ringout,
        /// <summary>
        /// Redirect and InBusiness still mirror ATCallCenterSoundUsage even though queues do not
        /// play them.
        /// </summary>
        Redirect        = ATCallCenterSoundUsage.Hold

    }
}
