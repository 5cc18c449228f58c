/*
 * Maps a SoftwareService value to a new relation file service typed as IRelationService. It
 * returns null for none, for the cases that break, and for any value without a case. The file
 * service classes are built with false, where BookingServiceFactory builds them with true, and the
 * Snelstart service gets its parameterless constructor.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Services.FileService;
using AccountancyBookingLibrary.Services.FileService.Exact;
using AccountancyBookingLibrary.Services.RelationServicesOnly;

namespace AccountancyBookingLibrary
{
    public static class RelationServiceFactory
    {
        /// <summary>
        /// Is not updated to new pattern!!
        /// Do not use!!
        /// </summary>
        public static IRelationService CreateRelationFileService(SoftwareService software)
        {
            // Each returning case creates a new instance; nothing is cached between calls.
            switch (software)
            {
                case SoftwareService.KingWijntjes_XML_FileService:
                    return new KingWijntjesFileService(false);
                case SoftwareService.TsAgro_CSV_FileService:
                    return new TsAgroFileService(false);
                case SoftwareService.Afas_CSV_FileService:
                    return new AfasFileService(false);
                case SoftwareService.Exact_CSV_FileService:
                    return new ExactFileService(false);
                case SoftwareService.Snelstart_CSV_FileService:
                // Both Snelstart values share one parameterless constructor, so the CSV or Excel
                // choice is not passed on.
                case SoftwareService.Snelstart_Excel_FileService:
                    return new SnelstartFileService();
                case SoftwareService.KingBusinessSoftware_XML_FileService:
                    return new KingBusinessSoftwareFileService(false);
                case SoftwareService.Yob_XML_FileService:
                    return new YobFileService(false);
                case SoftwareService.Twinfield_Excel_FileService:
                    return new TwinfieldFileService(false);
                case SoftwareService.Muis_XML_FileService:
                    return new MuisFileService(false);
                case SoftwareService.Accountview_CSV_FileService:
                    return new AccountviewFileService();
                // Returns null at once; callers must check for null before use.
                case SoftwareService.none:
                    return null;
                // This case and those below it break out of the switch and reach the final return
                // null.
                case SoftwareService.Exact_Dorvinix_CSV_FileService:
                    break;
                case SoftwareService.Exact_Inc_CSV_FileService:
                    break;
                case SoftwareService.ExactOnline_XML_FileService:
                    break;
                case SoftwareService.ExactOnline_MDL_XML_FileService:
                    break;
                case SoftwareService.ExactGlobe_XML_FileService:
                    break;
                case SoftwareService.Abab_XML_FileService:
                    break;
                case SoftwareService.Twinfield_Webservice:
                    break;
            }

            // Reached by the breaking cases and by any enum value with no case, so every unhandled
            // input yields null rather than an exception.
            return null;
        }
    }
}
