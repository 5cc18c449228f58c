//OAuth docs: https://static.twinfield.com/downloads/twinfield-fetch-authorization-code.pdf?raw=true
//github https://github.com/twinfieldomnius/api-samples

namespace AccountancyBookingLibrary.Services.Configuration
{
    /// <summary>
    /// Administration code plus OAuth settings; OAuthConfig starts as an empty instance, so its
    /// fields can be set without a null check.
    /// </summary>
    public class TwinfieldWebServiceConfig
    {
        public string AdministrationCode { get; set; }

        public OAuthConfig OAuthConfig { get; set; } = new OAuthConfig();
    }
}
