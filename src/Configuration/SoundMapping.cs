/*
 * Pairs a sound identifier with a call center sound usage and language.
 */
using System;

namespace CALBEREL.Atlas.TeamDesk.Configuration
{
	class SoundMapping
	{
        internal Guid SoundId { get; set; }
		internal ATCallCenterSoundUsage Usage { get; set; }
		internal ATCallCenterSoundLanguage Language { get; set; }
    }
}
