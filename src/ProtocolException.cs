/*
 * Exception that carries a numeric protocol response code beside its message, with an optional
 * inner exception for the underlying failure.
 */
namespace Weldatia.Net
{
	using System;

	public class ProtocolException : Exception
	{
		#region Member Variables

		private int _ResponseCode;

		#endregion

		#region Constructors

		public ProtocolException(string Message, int ResponseCode) : base (Message)
		{
			_ResponseCode = ResponseCode;
		}

		public ProtocolException(string Message, int ResponseCode, Exception InnerException) : base (Message, InnerException)
		{
			_ResponseCode = ResponseCode;
		}

		#endregion

	}
}
