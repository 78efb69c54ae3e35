using System;

namespace CALBEREL.Atlas.TeamDesk.Database
{
	/// <summary>
	/// Specifies hwo to handle the journal of a project after a call center call.
	/// </summary>
	[Flags]
	public enum JournalDetails
	{
		/// <summary>
		/// Nothing will happen to the all journals. 
		/// Should be managed by external code. Not used by TeamDesk.
		/// </summary>
		DoNothing							= 0x00,
		/// <summary>
		/// An entry will be added within the journal of the project
		/// and the agent that answered the call.
		/// </summary>
		AnsweredCallForAnsweringAgent		= 0x01,
		/// <summary>
		/// Add an entry to the journal list of all agents
		/// after an incoming call was answered.
		/// </summary>
		AnsweredCallForAllAgents			= 0x02,
		/// <summary>
		/// Add an entry to the journal of a project
		/// after an incomping call was missed.
		/// </summary>
		MissedCallForAllAgents				= 0x04,
	}
}
