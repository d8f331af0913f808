/*
 * A serializable exception whose three constructors pass any message and inner exception unchanged
 * to Exception.
 */
using System;

namespace SYSAFEN.Licensing.ServiceLib.Services
{

	/// <summary>
	/// It declares no fields of its own, so only the base Exception state is serialized.
	/// </summary>
	[Serializable]
	public class LoginMaxRetriesExceededException: Exception
	{

		public LoginMaxRetriesExceededException()
			: base() {}

		public LoginMaxRetriesExceededException(string message)
			: base(message) {}

		public LoginMaxRetriesExceededException(string message, Exception inner)
			: base(message, inner) {}

	} // Class: LoginMaxRetriesExceededException

} // Namespace : SYSAFEN.Licensing.ServiceLib.Services
