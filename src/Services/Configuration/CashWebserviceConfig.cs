/*
 * Login details plus administration and relation codes for the cash web service.
 */
namespace AccountancyBookingLibrary.Services.Configuration
{
    public class CashWebserviceConfig
    {
        public string Email { get; set; }

        public string Password { get; set; }

        public string AdministrationCode { get; set; }

        public string RelationNumber { get; set; }
    }
}
