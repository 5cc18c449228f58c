/*
 * Client credentials and the stored refresh token for an OAuth service.
 */
namespace AccountancyBookingLibrary.Services.Configuration
{
    public class OAuthConfig
    {
        public string ClientID { get; set; }

        public string ClientSecret { get; set; }

        public string RefreshToken { get; set; }
    }
}
