/*
 * Two flags for the Exact Online file export, ExportByProjectRace and UseVatLine.
 */
namespace AccountancyBookingLibrary.Services.Configuration
{
    public class ExactOnlineFileServiceConfig
    {
        public bool ExportByProjectRace { get; set; }

        public bool UseVatLine { get; set; }
    }
}
