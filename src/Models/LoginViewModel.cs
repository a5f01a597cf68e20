/*
 * Plain carrier for a user name, password, LanlafenServiceAccesType value, client application name
 * and language string, with no conversion or validation.
 */
namespace BaseServices.Models
{
    public class LoginViewModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public LanlafenServiceAccesType  ServiceAccessType { get; set; }

        public string ClientAppName { get; set; }
        public string Language { get; set; }
    }
}
