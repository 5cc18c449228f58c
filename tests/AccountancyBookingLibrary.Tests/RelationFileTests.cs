/*
 * Checks the relation files that RelationServiceFactory builds for each file-based package: the
 * file name, the extension and a recognisable line for relation 1001. The same service is switched
 * between sales and purchase through IBookingService, and that choice picks between a debtor file
 * and a creditor file. Every text field of Sample.Relation that carries the code does so in the
 * same way, so the line for 1002 is the line for 1001 with the code replaced. Packages without a
 * relation file get null from the factory.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using Xunit;

namespace AccountancyBookingLibrary.Tests
{
    /// <summary>
    /// Debtor and creditor files through RelationServiceFactory.
    /// </summary>
    public class RelationFileTests
    {
        /// <summary>
        /// Each row gives the package, the file name prefix, the extension and a fragment of the
        /// line for 1001. Together the fragments show, per package, the separator and quoting used,
        /// that street and house number are joined, and whether the VAT number keeps its dots
        /// (Afas) or loses them (KingBusiness).
        /// </summary>
        [Theory]
        [InlineData(SoftwareService.KingWijntjes_XML_FileService, "KingWijntjes", "xml", "<NAW_ZOEKCODE>BAK1001</NAW_ZOEKCODE>")]
        [InlineData(SoftwareService.TsAgro_CSV_FileService, "TsAgro", "csv", "\"1001\",\"Bakkerij 1001\",\"Dorpsstraat 12\",\"\",\"1234 AB\",\"Ede\",\"\",\"BAK1001\"")]
        [InlineData(SoftwareService.Afas_CSV_FileService, "Afas", "csv", "\"1001\";\"Bakkerij 1001\";\"Dorpsstraat 12\";\"1234 AB\";\"Ede\";\"BAK1001\";\"0318-123456\";\"\";\"NL91ABNA0417164300\";\"NL.123.456.789.B01\";\"NL\"")]
        [InlineData(SoftwareService.Exact_CSV_FileService, "Exact", "csv", "\"1001\",\"Bakkerij 1001\",\"Dorpsstraat 12\",\"\",\"1234 AB\",\"Ede\",\"\",\"BAK1001\"")]
        [InlineData(SoftwareService.Snelstart_CSV_FileService, "Snelstart", "csv", "1001;Bakkerij 1001;;Dorpsstraat 12;1234 AB;Ede;0318-123456;;;NL91ABNA0417164300;ABNANL2A;info@bakkerij.nl;")]
        [InlineData(SoftwareService.Snelstart_Excel_FileService, "Snelstart", "csv", "1001;Bakkerij 1001;;Dorpsstraat 12;")]
        [InlineData(SoftwareService.KingBusinessSoftware_XML_FileService, "KingBusiness", "xml", "<NAW_BTWNUMMER>NL123456789B01</NAW_BTWNUMMER>")]
        [InlineData(SoftwareService.Yob_XML_FileService, "Yob", "csv", "\"1001\",\"Bakkerij 1001\",\"Dorpsstraat 12\"")]
        [InlineData(SoftwareService.Twinfield_Excel_FileService, "Twinfield", "csv", "1001,Bakkerij 1001,,TRUE,invoice,,Dorpsstraat 12,,1234 AB,Ede,NL,0318-123456")]
        [InlineData(SoftwareService.Muis_XML_FileService, "Muis", "xml", "<naam>Bakkerij 1001</naam>")]
        [InlineData(SoftwareService.Accountview_CSV_FileService, "Accountview", "csv", "\"1001\",\"Bakkerij 1001\",\"Dorpsstraat 12\",\"\",\"1234 AB\",\"Ede\",\"NL\"")]
        public async Task Relation_file_holds_each_relation_under_the_debtor_or_creditor_name(SoftwareService software, string name, string extension, string firstRelation)
        {
            var relations = new List<Relation> { Sample.Relation("1001"), Sample.Relation("1002") };

            IRelationService service = RelationServiceFactory.CreateRelationFileService(software);
            ((IBookingService)service).SetBookingType(BookingType.Sales);
            FileResult debtors = await service.CreateRelationFile(relations);
            ((IBookingService)service).SetBookingType(BookingType.Purchase);
            FileResult creditors = await service.CreateRelationFile(relations);

            Assert.True(debtors.Valid);
            // FileName holds no extension, so the test joins the two with a dot.
            Assert.Equal(name + "-deb." + extension, debtors.FileName + "." + debtors.FileExtension);
            Assert.Equal(name + "-cred." + extension, creditors.FileName + "." + creditors.FileExtension);
            string text = Encoding.UTF8.GetString(debtors.Bytes);
            // Only the debtor file's content is checked; the creditor file is checked by name
            // alone.
            Assert.Contains(firstRelation, text);
            // This works because the name and search code hold the code too, as in Bakkerij 1002
            // and BAK1002.
            Assert.Contains(firstRelation.Replace("1001", "1002"), text);
        }

        [Fact]
        public async Task Twinfield_relation_file_quotes_a_name_with_a_comma()
        {
            Relation relation = Sample.Relation("1001");
            relation.Name = "Bakkerij Jansen, Ede";
            IRelationService service = RelationServiceFactory.CreateRelationFileService(SoftwareService.Twinfield_Excel_FileService);
            ((IBookingService)service).SetBookingType(BookingType.Sales);
            FileResult debtors = await service.CreateRelationFile(new List<Relation> { relation });
            // Only the name containing the comma is quoted; the other fields stay bare, as in the
            // Twinfield theory row.
            Assert.StartsWith("1001,\"Bakkerij Jansen, Ede\",,TRUE,invoice,,Dorpsstraat 12,", Encoding.UTF8.GetString(debtors.Bytes));
        }

        [Theory]
        [InlineData(SoftwareService.none)]
        [InlineData(SoftwareService.ExactOnline_XML_FileService)]
        [InlineData(SoftwareService.Twinfield_Webservice)]
        public void Packages_without_relation_files_give_no_service(SoftwareService software)
        {
            // The factory gives null rather than throwing for these packages.
            Assert.Null(RelationServiceFactory.CreateRelationFileService(software));
        }
    }
}
