namespace CALBEREL.Atlas.TeamDesk.Database
{
	internal enum SoundUsage
	{
		/// <summary>
		/// Each member takes its number from ATCallCenterSoundUsage, so casting between the two
		/// enums keeps the meaning. A new member needs a matching ATCallCenterSoundUsage value.
		/// </summary>
		Unknown         = ATCallCenterSoundUsage.ATCallCenterQueueSoundUsage_Unknown,
		Greeting        = ATCallCenterSoundUsage.ATCallCenterQueueSoundUsage_Greeting,
		Waiting         = ATCallCenterSoundUsage.ATCallCenterQueueSoundUsage_Waiting,
		Jingle          = ATCallCenterSoundUsage.ATCallCenterQueueSoundUsage_Jingle,
		Fallback        = ATCallCenterSoundUsage.ATCallCenterQueueSoundUsage_Fallback,
		Exit            = ATCallCenterSoundUsage.ATCallCenterQueueSoundUsage_Exit,
        Exclusion       = ATCallCenterSoundUsage.ATCallCenterQueueSoundUsage_Exclusion,
        // New TelCom sound usages that are not appropriate for pack and playing in queues
        InBusiness      = ATCallCenterSoundUsage.ATCallCenterQueueSoundUsage_InBusiness,
        /// <summary>
        /// Redirect and InBusiness still mirror ATCallCenterSoundUsage even though queues do not
        /// play them.
        /// </summary>
        Redirect        = ATCallCenterSoundUsage.ATCallCenterQueueSoundUsage_Redirect

    }
}
