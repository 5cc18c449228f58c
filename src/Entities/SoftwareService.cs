/*
 * Lists the accounting targets a booking service can report through GetName, mixing web service,
 * CSV, Excel and XML file variants per package, with none as the last member.
 */
namespace AccountancyBookingLibrary.Entities
{
    public enum SoftwareService
    {
        snelstart_WebService,
        cash_WebService,
        cashfile,
        TsAgro_CSV_FileService,
        Accountview_CSV_FileService,
        Snelstart_CSV_FileService,
        Snelstart_Excel_FileService,
        Afas_CSV_FileService,
        Exact_CSV_FileService,
        Exact_Dorvinix_CSV_FileService,
        Exact_Inc_CSV_FileService,
        ExactOnline_XML_FileService,
        ExactOnline_MDL_XML_FileService,
        ExactGlobe_XML_FileService,
        KingWijntjes_XML_FileService,
        KingBusinessSoftware_XML_FileService,
        Abab_XML_FileService,
        Twinfield_Webservice,
        Twinfield_Excel_FileService,
        Yob_XML_FileService,
        Muis_XML_FileService,
        VismaEaccounting_CSV_FileService,
        Muis_Webservice,
        Reeleezee,
        Reeleezee_webservice,
        VismaEaccounting_webservice,
        Accountview_Webservice,
        ExactOnline_Webservice,
        /// <summary>
        /// Members have implicit numbers in order, so adding one before none shifts the numeric
        /// value of every later member.
        /// </summary>
        none
    }
}
