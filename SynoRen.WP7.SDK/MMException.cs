/*
 * Wraps failures as an Exception that carries an MMErrorCode. A caught exception becomes
 * InnerException, keeping its message and the original as the inner exception. A bare code takes
 * its text from GetErrorCodeMessage, and a code with a message uses that message unchanged.
 */
using System;

namespace SynoRen.WP7.SDK
{
	/// <summary>
	/// MMException was introduced in Mango and allows for custom error handling by wrapping exceptions in Exception Types.
	/// It contains additional enums and methods to describe each error to the developer.
	/// </summary>
	public class MMException : Exception
	{
		/// <summary>
		/// Each of the three constructors sets this, and the public setter lets callers change it
		/// afterwards.
		/// </summary>
		public MMErrorCode Code { get; set; }

		/// <summary>
		/// e must not be null, since e.Message is read in the base call before the body runs.
		/// </summary>
		internal MMException(Exception e) : base(e.Message, e) {
			Code = MMErrorCode.InnerException;
		}

		internal MMException(MMErrorCode code) : base(GetErrorCodeMessage(code))
		{
			Code = code;
		}

		internal MMException(MMErrorCode code, string message) : base(message)
		{
			Code = code;
		}
		/// <summary>
		/// Any code without a case, such as InnerException, falls through to the text "No error."
		/// </summary>
		private static string GetErrorCodeMessage(MMErrorCode error)
		{
			switch (error)
			{
				case MMErrorCode.InvalidParameter:
					return "An invalid parameter was given.";
				case MMErrorCode.RequestTimeout:
					return "The request timed out.";
				case MMErrorCode.RequestNoNetwork:
					return "There is no network available.";
				case MMErrorCode.RequestInProgress:
					return "A request is already in progress.";
				case MMErrorCode.RequestAlreadyCaching:
					return "A request is already being cached.";
				case MMErrorCode.RequestNotFilled:
					return "The request was not filled by the server.";
				case MMErrorCode.RequestBadResponse:
					return "The server replied with unknown or bad content.";
				case MMErrorCode.RequestNotPermitted:
					return "The system is not permitting a request at this time, try again later.";
				case MMErrorCode.DisplayAdNotReady:
					return "There is no fetched ad to display.";
				case MMErrorCode.DisplayAdExpired:
					return "The ad to display has expired.";
				case MMErrorCode.DisplayAdNotFound:
					return "The ad could not be found on disk.";
				case MMErrorCode.DisplayAdAlreadyDisplayed:
					return "The ad has already been displayed.";
				case MMErrorCode.DisplayAdNotPermitted:
					return "The system is not permitting a cached ad to be shown at this time, try again later.";
			}
			return "No error.";
		}
	}
}
