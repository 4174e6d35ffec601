/*
 * Email and password pair, fixed at construction and stored as given, with no validation.
 */
namespace SolraBex.Services.Authentication
{
	public class LoginCredentials
	{
		public LoginCredentials(string email, string password)
		{
			Email = email;
			Password = password;
		}

		public string Email { get; private set; }
		public string Password { get; private set; }
	}
}
