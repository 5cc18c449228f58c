/*
 * Settings for the Abab XML export: administration and application codes and version, collection
 * accounts for debtors and creditors, and object codes for debtors, creditors and journal entries.
 */
namespace AccountancyBookingLibrary.Services.Configuration
{
    public class AbabFileServiceConfig
    {
        public string CodeAdministration { get; set; }

        public string CodeApplication { get; set; }

        public string VersionApplication { get; set; }

        public string CollectionAccountDebtor { get; set; }

        public string CollectionAccountCreditor { get; set; }

        public string ObjectCodeCreditor { get; set; }

        public string ObjectCodeDebitor { get; set; }

        public string ObjectCodeJournalEntries { get; set; }
    }
}
