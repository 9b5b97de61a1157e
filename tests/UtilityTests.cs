/*
 * Tests the add-on's Utility helpers against FakeXrmEasy fakes: the sync-rule check over an
 * attachment's name and size, and the configuration lookup.
 */
using FakeXrmEasy;
using Microsoft.Xrm.Sdk;
using Renlavan.AddOn.AttachmentManager.Common;
using Xunit;

namespace Renlavan.AddOn.AttachmentRelocator.Tests
{
    public class UtilityTests
    {
        /// <summary>
        /// The cases expect matching to ignore case (REPORT.PDF passes), a listed type under the
        /// size floor (1000) to fail, and an empty extension list to admit any type.
        /// </summary>
        [Theory]
        [InlineData("pdf;docx", "notes.txt", 2048, false)]
        [InlineData("pdf;docx", "report.pdf", 1000, false)]
        [InlineData("pdf;docx", "REPORT.PDF", 1024, true)]
        [InlineData("", "notes.txt", 1024, true)]
        public void Sync_rules_pass_listed_file_types_from_the_minimum_size(string fileExtensions, string fileName, int fileSize, bool passes)
        {
            var configuration = Host.Configuration();
            // Set before SetConfigValues, which builds the setting from the record.
            configuration["ren_fileextensions"] = fileExtensions;
            var setting = Utility.SetConfigValues(configuration);

            Assert.Equal(passes, Utility.ValidateSyncRules(new XrmFakedTracingService(), setting, new Attachment { FileName = fileName, FileSize = fileSize }));
        }

        [Fact]
        public void An_inactive_configuration_record_is_not_read()
        {
            var organization = Host.Organization();
            var configuration = Host.Configuration();
            configuration["statecode"] = new OptionSetValue(1);
            organization.Initialize(configuration);

            // With only the inactive record seeded, the lookup is expected to return null.
            Assert.Null(Utility.RetrieveConfiguration(organization.GetOrganizationService(), organization.GetTracingService()));
        }
    }
}
