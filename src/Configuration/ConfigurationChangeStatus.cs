using System;

namespace CALBEREL.Atlas.TeamDesk.Configuration
{
	/// <summary>
	/// Specifies what changed in the user db, see
	/// # Tables that affect other clients
	/// in AS tech specification. Changes can occur at Call Center or Analytics Service.
	/// It is evaluated if 
	///  - user agent infos has changes or
	///  - if queue folder info has changes
	/// </summary>
	[Flags]
	internal enum ContainerChangeFlags
	{
		/// <summary>
		/// Each member is a single distinct bit, so several can be combined and tested with
		/// HasFlag.
		/// </summary>
		None													= 0,
		ContainerWasChangedCallCenter							= 1 << 0,
		ContainerWasChangedAnalytics							= 1 << 1,
		/// <summary>
		/// The Any members are separate bits, not the union of the CallCenter and Analytics bits,
		/// so they must be set explicitly.
		/// </summary>
		ContainerWasChangedAny									= 1 << 2,
		ContainerIsNewAnalytics									= 1 << 3,   // E.g. Analytics clients require a re-query because of kicked out offline agents
		ContainerIsNewCallCenter								= 1 << 4,
		ContainerIsNewAny                                       = 1 << 5,
	}

	/// <summary>
	/// Unlike ContainerChangeFlags, these change enums are not flags, and each value stands alone.
	/// </summary>
	internal enum AgentChange
	{
		AgentsAdded,
		AgentsChanged,
		AgentsRemoved
	}

	internal enum QueueChange
	{
		QueuesAdded,
		QueuesChanged,
		QueuesRemoved
	}

	internal enum ConfigurationUserChange
	{
		AddedToCallCenter,
		ChangedInCallCenter,
		RemovedFromCallCenter,
		AddedAny,
		ChangedAny,
		RemovedAny
	}
}
