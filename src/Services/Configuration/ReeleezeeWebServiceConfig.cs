//OAuth docs: https://developersite.reeleezee.com/apidocs/UUIDESIGN-c5e7eb2c-a7f7-4b79-00c6-ddac567e3073/1e0fee77-ef56-4b2a-c846-3f6657a5ca60/UUIDESIGN-c5e7eb2c-a7f7-4b79-00c6-ddac567e3073.pdf?raw=true
//More information: https://developers.reeleezee.com/general-information

namespace AccountancyBookingLibrary.Services.Configuration
{
    /// <summary>
    /// Holds only a user name and password, unlike the configurations that carry an OAuthConfig.
    /// </summary>
    public class ReeleezeeWebServiceConfig
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
