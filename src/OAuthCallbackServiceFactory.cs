/*
 * Builds the OAuth-capable web services as IOAuthService for handling a callback, passing the
 * incoming HttpRequest to the constructor together with the same configuration
 * BookingServiceFactory uses for these classes.
 */
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Services.Configuration;
using AccountancyBookingLibrary.Services.WebService;
using System.Web;

namespace AccountancyBookingLibrary
{
    public static class OAuthCallbackServiceFactory
    {
        public static IOAuthService CreateVismaAccountviewWebService(OAuthConfig config, bool demo, HttpRequest request)
        => new VismaAccountviewWebservice(config, demo,request);

        public static IOAuthService CreateAccountviewWebService(AccountviewdWebServiceConfig config, HttpRequest request)
        => new AccountviewWebservice(config, request);

        public static IOAuthService CreateExactOnlineWebService(OAuthConfig config, HttpRequest request)
        => new ExactOnlineWebservice(config, request);


        /// <summary>
        /// BookingServiceFactory builds this class from the config alone; here the request is
        /// added.
        /// </summary>
        public static IOAuthService CreateTwinfieldWebService(TwinfieldWebServiceConfig config, HttpRequest request)
            => new TwinfieldWebservice(config, request);
    }
}
