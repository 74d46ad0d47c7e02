using System;

namespace Multimedia
{
	/// <summary>
	/// This exception will be thrown when an error in a Timer Component occurs.
	///</summary>
	public class TimerStartException : System.ApplicationException
	{
		/// <summary>
		/// The message passes unchanged to the base exception.
		/// </summary>
		public TimerStartException(string message) : base(message)
		{
		}
	}
}
