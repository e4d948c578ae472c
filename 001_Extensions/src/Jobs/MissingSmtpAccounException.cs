/*
 * A parameterless exception that carries no message or data of its own.
 */
using System;

namespace TalleLix.Jobs
{
	public class MissingSmtpAccounException : Exception
	{
		public MissingSmtpAccounException()
		{ }
	}
}
