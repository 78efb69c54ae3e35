namespace CALBEREL.Atlas.TeamDesk.Database
{
	/// <summary>
	/// Specifies the time a call center agent has to
	/// make call specific post call comments.
	/// </summary>
	public enum PostProcessingTime
	{
		/// <summary>
		/// No post call waiting required.
		/// Agent can accept calls without filling in post call comments.
		/// </summary>
		None		= 0,
		/// <summary>
		/// Manual takes 1, which on the seconds scale would also read as one second.
		/// </summary>
		Manual		= 1,
		/// <summary>
		/// Values are seconds: 30, 60, 300 up to 3600.
		/// </summary>
		Seconds30	= 30,
		Minutes1	= 60,
		Minutes5	= 60 * 5,
		Minutes10	= 60 * 10,
		Minutes15	= 60 * 15,
		Minutes30	= 60 * 30,
		Hours1		= 60 * 60,
	}
}
