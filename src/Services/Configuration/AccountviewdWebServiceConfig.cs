/*
 * Settings for the Accountview web service: company code, document path and OAuth credentials, the
 * last starting as a non-null instance.
 */
using AccountancyBookingLibrary.Entities;

namespace AccountancyBookingLibrary.Services.Configuration
{
    public class AccountviewdWebServiceConfig
    {
        public string CompanyCode { get; set; }

        public string DocumentPath { get; set; }

        public OAuthConfig OAuthConfig { get; set; } = new OAuthConfig();
    }
}
