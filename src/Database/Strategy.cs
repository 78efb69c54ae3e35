using System;

namespace CALBEREL.Atlas.TeamDesk.Database
{
	/// <summary>
	/// Specifies what to do if an agent is available for call center calls.
	/// #1	If multiple strategies are selected for a queue,
	///		the queues distribution strategy is the first strategy value
	///		having the lowest priority number.
	/// #2	Within one queue, the queue own distribution strategy has 
	///		the highest priority. If it is enabled each other strategy
	///		will be ignored.
	/// #3	If multiple queues are activated for an agent only the 
	///		strategies of the first queue are evaluated.
	///		The queues are sorted by user preference.
	///	#4  If multiple queues are activated for an agent have different
	///		values for cooldown each queue insists on their values.
	///		Further an agent will be assigned to a strategy iff that
	///		strategy is within the notification list of the queue.
	/// </summary>
	/// <remarks>
	/// #4	is not enough to ensure appropriate cooldown handling for each agent.
	///		Similar, strategies may not be evaluated correct yet.
	/// </remarks>
	public enum Strategy
	{
		/// <summary>
		/// Every member has an explicit number, so converting an int to Strategy depends on these
		/// exact values. Renumbering or reusing a number changes which strategy a given integer
		/// selects. New strategies should take the next unused number. RingAll is 0 and is
		/// therefore what an uninitialised Strategy holds.
		/// </summary>
		RingAll									= 0,
		LongestIdleAgent						= 1,
		RoundRobin								= 2,
		TopDown									= 3,
		AgentWithLeastTalkTime					= 4,
		AgentWithFewestCalls					= 5,
		SequentiallyByAgentOrder				= 6,
		Random									= 7,
		RingProgressively						= 8,
	}
}
