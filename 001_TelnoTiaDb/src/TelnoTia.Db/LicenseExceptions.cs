/*
 * Exceptions for license checks: LicenseException is the common base, with one subclass for a
 * failed signature check and one for a missing, duplicated or malformed license element, so
 * callers can catch either or both.
 */
using System;

namespace TelnoTia.Db
{
	public class LicenseException : Exception
	{
		public LicenseException(string message)
			: base(message)
		{
		}
	}

	public class LicenseInvalidSignException : LicenseException
	{
		public LicenseInvalidSignException(string message)
			: base(message)
		{
		}
	}

	public class LicenseInvalidFormatException : LicenseException
	{
		public LicenseInvalidFormatException(string message)
			: base(message)
		{
		}
	}
}
