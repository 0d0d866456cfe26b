/*
 * Declares three exception types that each keep their text in a public Error field. Their
 * constructors do not pass that text to the base Exception message.
 */
using System;

namespace Alike
{
	public class NonFatalException : Exception
	{

		public string Error;

		public NonFatalException(string inErr)
		{
			Error = inErr;
		}
	}

	public class LicenseServerException : Exception
	{

		public string Error;

		public LicenseServerException(string inErr)
		{
			Error = inErr;
		}
	}

	public class LicenseRevokedException : Exception
	{

		public string Error;

		public LicenseRevokedException(string inErr)
		{
			Error = inErr;
		}
	}
}
