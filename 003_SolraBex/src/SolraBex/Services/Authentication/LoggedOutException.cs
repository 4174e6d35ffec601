/*
 * Parameterless exception that adds no message or data; callers tell it apart by type alone.
 */
using System;

namespace SolraBex.Services.Authentication
{
	public class LoggedOutException : Exception
	{
		public LoggedOutException() { }
	}
}
