/*
 * Exception carrying an Error code; Err defaults to CouldNotCreateShare unless the thrower sets
 * it.
 */
using System;

namespace NimbusCommon
{
	public class ADSCreationError : Exception
	{
		public enum Error {CouldNotDisableCaching, CouldNotSetSecurity, IsDomainController, CouldNotCreateUser, CouldNotCreateShare};
		public Error Err = Error.CouldNotCreateShare;
	}
}
