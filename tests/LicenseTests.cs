/*
 * Checks that both plug-ins stop with an InvalidPluginExecutionException and change nothing when
 * the license is missing or does not verify. It also checks that a fault from the organization
 * service reaches the caller with its own message. Step builds a post-operation context for a
 * fresh organization id, so no stored key can be a signature of it.
 */
using FakeItEasy;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.ServiceModel;
using Xunit;

namespace Renlavan.AddOn.AttachmentRelocator.Tests
{
    public class LicenseTests
    {
        // No key, a key that is not Base64, and a signature that the public key does not verify.
        [Theory]
        [InlineData(null)]
        [InlineData("not a key")]
        [InlineData("c2lnbmF0dXJlIG9mIGFub3RoZXIgb3JnYW5pemF0aW9u")]
        public void Both_plugins_refuse_without_a_valid_license_and_change_nothing(string licenseKey)
        {
            var organization = Host.Organization();
            var configuration = Host.Configuration();
            // Host.Configuration sets no license key, so this is the only one. Null takes the
            // "missing" path of ValidateLicense, while the other two values reach the RSA check;
            // "not a key" fails Base64 decoding with a FormatException that is caught there.
            configuration["ren_licensekey"] = licenseKey;
            var email = Host.Email();
            var attachment = Host.Attachment(email, "report.pdf");
            var note = Host.Note();
            organization.Initialize(new[] { configuration, email, attachment, note });

            var emailStep = Step(organization, "Update", email.Id, new Entity("email", email.Id) { ["statuscode"] = new OptionSetValue(3) });
            var noteStep = Step(organization, "Create", note.Id, note);
            noteStep.PostEntityImages = new EntityImageCollection { { "Image", note } };

            Assert.Contains("License", Assert.Throws<InvalidPluginExecutionException>(() => organization.ExecutePluginWith<EmailAttachmentManager>(emailStep)).Message);
            Assert.Contains("License", Assert.Throws<InvalidPluginExecutionException>(() => organization.ExecutePluginWith<NoteAttachmentManager>(noteStep)).Message);

            // The email's state, the attachment body and the note body must still hold their
            // initial values, which shows that neither plug-in wrote to the organization.
            var service = organization.GetOrganizationService();
            var emailNow = service.Retrieve("email", email.Id, new ColumnSet("statecode", "statuscode"));
            Assert.Equal(1, emailNow.GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(3, emailNow.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.Equal(attachment["body"], service.Retrieve("activitymimeattachment", attachment.Id, new ColumnSet("body"))["body"]);
            Assert.Equal(note["documentbody"], service.Retrieve("annotation", note.Id, new ColumnSet("documentbody"))["documentbody"]);
            // The container name is unique to this configuration and UploadBlob would create the
            // container, so its absence shows that nothing was uploaded.
            Assert.False(Host.Container(configuration).Exists().Value);
        }

        // The organization service refuses the first read (the configuration) with a fault that
        // has no inner exception, the common case.
        [Fact]
        public void Both_plugins_pass_on_a_service_fault_with_its_own_message()
        {
            var organization = Host.Organization();
            var note = Host.Note();
            // The organization service of FakeXrmEasy is a FakeItEasy fake, so this makes every
            // RetrieveMultiple throw, including the query for the configuration in
            // RetrieveConfiguration.
            A.CallTo(() => organization.GetOrganizationService().RetrieveMultiple(A<QueryBase>._))
                .Throws(new FaultException<OrganizationServiceFault>(new OrganizationServiceFault(), new FaultReason("Principal user is missing prvReadren_attachmentconfiguration privilege.")));

            // No email or note is stored and the email id is random, so only the passed-on fault
            // message can satisfy the assertions below.
            var emailStep = Step(organization, "Update", Guid.NewGuid(), new Entity("email") { ["statuscode"] = new OptionSetValue(3) });
            var noteStep = Step(organization, "Create", note.Id, note);

            Assert.Contains("privilege", Assert.Throws<InvalidPluginExecutionException>(() => organization.ExecutePluginWith<EmailAttachmentManager>(emailStep)).Message);
            Assert.Contains("privilege", Assert.Throws<InvalidPluginExecutionException>(() => organization.ExecutePluginWith<NoteAttachmentManager>(noteStep)).Message);
        }

        // The post-operation step of the message, started as the host starts it.
        private static XrmFakedPluginExecutionContext Step(IXrmFakedContext organization, string message, Guid id, Entity target)
        {
            var step = organization.GetDefaultPluginContext();
            step.MessageName = message;
            // 40 is EnumPluginStage.PostOperation.
            step.Stage = 40;
            step.Depth = 1;
            // A new id for each step, so no stored key could have been made for it.
            step.OrganizationId = Guid.NewGuid();
            step.PrimaryEntityName = target.LogicalName;
            step.PrimaryEntityId = id;
            step.InputParameters = new ParameterCollection { { "Target", target } };
            return step;
        }
    }
}
