/*
 * Login service response. The three-argument constructor passes RequestStatus.Success to the base
 * and fills context, email and name; the other constructors leave those three null.
 */
using Newtonsoft.Json;

namespace SolraBex.Services.Authentication.Responses
{
	public class LoginResponse : ServiceResponse
	{
		public LoginResponse()
		{
		}

		public LoginResponse(RequestStatus status)
			: base(status)
		{
		}

		public LoginResponse(string context, string email, string name)
			: base(RequestStatus.Success)
		{
			Context = context;
			Email = email;
			Name = name;
		}

		public string Context { get; private set; }
		public string Email { get; private set; }
		public string Name { get; private set; }
	}
}
