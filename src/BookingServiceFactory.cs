/*
 * Gives callers one static method per accounting package and export format, each returning a new
 * concrete service typed as IBookingService. Arguments such as config objects, keys, codes and
 * booleans pass straight to the constructors without checks. The file services built here with
 * true are the same classes that RelationServiceFactory builds with false. Choosing the method is
 * how the caller picks the package; nothing here reads a SoftwareService value.
 */
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Services;
using AccountancyBookingLibrary.Services.FileService;
using AccountancyBookingLibrary.Services.FileService.Exact;
using AccountancyBookingLibrary.Services.FileService.ExactOnline;
using AccountancyBookingLibrary.Services.RelationServicesOnly;
using AccountancyBookingLibrary.Services.Configuration;
using AccountancyBookingLibrary.Services.WebService;
using AccountancyBookingLibrary.Entities;

namespace AccountancyBookingLibrary
{
    public static class BookingServiceFactory
    {
        //WebServices
        public static IBookingService CreateSnelstartWebService(string koppelSleutel)
            => new SnelStartWebservice(koppelSleutel);
        /// <summary>
        /// The config object goes to the constructor as is, so a null config reaches CashWebservice
        /// unchanged.
        /// </summary>
        public static IBookingService CreateCashWebService(CashWebserviceConfig config)
            => new CashWebservice(config);


        public static IBookingService CreateCashFileService()
            => new CashFileService();

        public static IBookingService CreateTsAgroFileService()
            => new TsAgroFileService(true);
        public static IBookingService CreateAccountviewFileService()
            => new TsAgroFileService(true);

        /// <summary>
        /// SnelstartFileService picks its output format from FileType: csv here, Excel in the next
        /// method.
        /// </summary>
        public static IBookingService CreateSnelstartCSVFileservice()
            => new SnelstartFileService(FileType.csv);
        public static IBookingService CreateSnelstartExcelFileservice()
            => new SnelstartFileService(FileType.Excel);

        public static IBookingService CreateAsafCSVlFileservice()
            => new AfasFileService(true);
        public static IBookingService CreateExactCSVDefaultlFileservice()
            => new ExactFileService(true);
        public static IBookingService CreateExactCSVHuttenlFileservice()
            => new ExactDorvinixFileService();
        public static IBookingService CreateExactCSVInclFileservice()
            => new NullableService();
        /// <summary>
        /// This overload and the next both build ExactOnlineFileService; the argument type, bool or
        /// config object, picks the constructor.
        /// </summary>
        public static IBookingService CreateExactOnlineXMLDefaultFileservice(bool exportByProjectRace)
            => new ExactOnlineFileService(exportByProjectRace);
        public static IBookingService CreateExactOnlineXMLDefaultFileservice(ExactOnlineFileServiceConfig exportByProjectRace)
            => new ExactOnlineFileService(exportByProjectRace);
        /// <summary>
        /// The boolean passes through unchanged, as it does for the Exact Globe service below.
        /// </summary>
        public static IBookingService CreateExactOnlineMDLXMLFileservice(bool exportByProjectRace)
            => new ExactOnlineMDLFileService(exportByProjectRace);
        public static IBookingService CreateExactGlobeFileservice(bool exportByProjectRace)
            => new ExactGlobeFileService(exportByProjectRace);

        public static IBookingService CreateKingWijntjesFileservice()
            => new KingWijntjesFileService(true);
        public static IBookingService CreateKingBusinessFileservice()
            => new KingBusinessSoftwareFileService(true);
        /// <summary>
        /// The config object reaches the constructor unchanged, as in the other config-taking
        /// methods.
        /// </summary>
        public static IBookingService CreateAbabFileservice(AbabFileServiceConfig config)
            => new AbabFileService(config);

        public static IBookingService CreateTwinfFieldWebService(TwinfieldWebServiceConfig config)
            => new TwinfieldWebservice(config);

        /// <summary>
        /// Returns an object rather than null, whereas RelationServiceFactory returns null for
        /// SoftwareService.none.
        /// </summary>
        public static IBookingService CreateNullFileservice()
            => new NullableService();
        public static IBookingService CreateTwinfFieldExcelFileService()
            => new TwinfieldFileService(true);

        public static IBookingService CreateYobFileService()
            => new YobFileService(true);

        public static IBookingService CreateMuisFileService()
            => new MuisFileService(true);

        public static IBookingService CreateVismaEAccountingFileService()
            => new VismaEaccountingFileService();

        /// <summary>
        /// Only an administration code is passed on; unlike the other web services here, no config
        /// object is involved.
        /// </summary>
        public static IBookingService CreateMuisWebService(string administrationCode)
        => new MuisWebservice(administrationCode);

        public static IBookingService CreateReeleezeeFileService()
        => new ReeleezeeSoftwareFileService(true);

        public static IBookingService CreateReeleezeeWebService(ReeleezeeWebServiceConfig config)
        => new ReeleezeeWebservice(config);

        /// <summary>
        /// The demo flag goes along with the OAuth config; OAuthCallbackServiceFactory builds the
        /// same class with an extra HttpRequest.
        /// </summary>
        public static IBookingService CreateVismaAccountviewWebService(OAuthConfig config, bool demo)
        => new VismaAccountviewWebservice(config, demo);

        public static IBookingService CreateAccountviewWebService(AccountviewdWebServiceConfig config)
        => new AccountviewWebservice(config);

        /// <summary>
        /// The callback counterpart of this service, which takes an HttpRequest, is built in
        /// OAuthCallbackServiceFactory.
        /// </summary>
        public static IBookingService CreateExactOnlineWebService(OAuthConfig config)
        => new ExactOnlineWebservice(config);

    }
}
