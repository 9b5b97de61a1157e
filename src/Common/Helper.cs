using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace Renlavan.AddOn.AttachmentManager.Common
{
    /// <summary>
    /// Reads and writes of the email, attachment and note records, and the license check.
    /// </summary>
    public static class Helper
    {
        // Public half of the key that signs license keys; the private half is not part of the product.
        private const string LicensePublicKey = "<RSAKeyValue><Modulus>tkM6qNYPtDn5025LMih3ZDhmp5cDoELvTkB/6wD1Ab44KV3Ni+XtogykHBLn2v+3ANswrFissAoe2J+SzbqD9PumDoX7mE5tAfj4WAcP6jqTQ5XckJ5dHLJtMv6ICs1k2WciyRpq1/4XqRfuli9IQPJqOpWbMAWf4K9XAb4sHDij3oW3+6mi8iEAQWg3DUM3pxZ6Ex3Z2530h6f+rQq/4YNkfZQSzERSwRRqMwNTLNznhN/yBwR8JHIYNjzJxKgnEzjXhf7vpikqNrjxByxV5nGK8rF0Y8cX2PbM8f8NUem+K0yvpSnPwDjtQ3i3EwYVNDDGFJC2S6o2IzT0ZLjtnw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Throws unless the configuration's ren_licensekey is a signature of the organization id.
        /// </summary>
        public static void ValidateLicense(IOrganizationService service, IPluginExecutionContext context, ITracingService tracer)
        {
            var _licenseKey = Utility.RetrieveConfiguration(service, tracer)?.GetAttributeValue<string>("ren_licensekey");
            bool _valid = false;
            if (!string.IsNullOrEmpty(_licenseKey))
            {
                try
                {
                    using (var _rsa = RSA.Create())
                    {
                        _rsa.FromXmlString(LicensePublicKey);
                        _valid = _rsa.VerifyData(Encoding.UTF8.GetBytes(context.OrganizationId.ToString()), Convert.FromBase64String(_licenseKey), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
                {
                    _valid = false;
                }
            }
            if (!_valid)
            {
                tracer.Trace($"License key {(string.IsNullOrEmpty(_licenseKey) ? "missing" : "not valid")} for organization {context.OrganizationId}");
                throw new InvalidPluginExecutionException("License key is missing or not valid for this organization.");
            }
            tracer.Trace("License validated");
        }

        #region Email
        /// <summary>
        /// Every attachment of the email; none when the email has no regarding record and such
        /// emails are not processed.
        /// </summary>
        public static List<Attachment> GetEmailAttachments(IOrganizationService service, ITracingService tracer, bool processEmailsWithoutRegarding, Guid emailId)
        {
            var _email = service.Retrieve(Utility.email, emailId, new ColumnSet("regardingobjectid"));
            if (!processEmailsWithoutRegarding && _email.GetAttributeValue<EntityReference>("regardingobjectid") == null)
            {
                tracer.Trace("Email has no regarding record");
                return new List<Attachment>();
            }
            var _query = new QueryExpression(Utility.activitymimeattachment) { ColumnSet = new ColumnSet("filename", "body", "filesize") };
            _query.Criteria.AddCondition("objectid", ConditionOperator.Equal, emailId);
            return service.RetrieveMultiple(_query).Entities.Select(a => new Attachment
            {
                Id = a.Id.ToString(),
                ActivityAttachmentId = a.Id,
                FileName = a.GetAttributeValue<string>("filename"),
                DocumentBody = a.GetAttributeValue<string>("body"),
                FileSize = a.GetAttributeValue<int>("filesize")
            }).ToList();
        }

        public static void ChangeEmailState(IOrganizationService service, Guid emailId, int state, int status)
        {
            service.Execute(new SetStateRequest
            {
                EntityMoniker = new EntityReference(Utility.email, emailId),
                State = new OptionSetValue(state),
                Status = new OptionSetValue(status)
            });
        }

        /// <summary>
        /// Replaces the attachment's body with a shortcut to the stored file, keeping its file name.
        /// </summary>
        public static void AttachShortcutFile(IOrganizationService service, Guid activityAttachmentId, string fileName, string storedFileInformation)
        {
            var _attachment = new Entity(Utility.activitymimeattachment, activityAttachmentId);
            _attachment["body"] = Shortcut(storedFileInformation);
            _attachment["filename"] = fileName;
            service.Update(_attachment);
        }

        /// <summary>
        /// "{id}:{filename}" of the attachment, or an empty string when it holds no file.
        /// </summary>
        public static string RetrieveEmailAttachmentForDeletion(IOrganizationService service, ITracingService tracer, Guid attachmentId)
        {
            var _fileName = service.Retrieve(Utility.activitymimeattachment, attachmentId, new ColumnSet("filename")).GetAttributeValue<string>("filename");
            if (string.IsNullOrEmpty(_fileName))
            {
                tracer.Trace("Attachment has no file name");
                return string.Empty;
            }
            return $"{attachmentId}:{_fileName}";
        }
        #endregion

        #region Note
        public static Attachment GetAnnotationValues(string noteIdText, Entity image)
        {
            return new Attachment
            {
                Id = noteIdText,
                FileName = image.GetAttributeValue<string>("filename"),
                DocumentBody = image.GetAttributeValue<string>("documentbody"),
                FileSize = image.GetAttributeValue<int>("filesize")
            };
        }

        /// <summary>
        /// Replaces the note's file with a shortcut to the stored file, keeping its file name.
        /// </summary>
        public static void AttachShortcutFileNote(IOrganizationService service, string noteIdText, string fileName, string storedFileInformation)
        {
            var _note = new Entity(Utility.annotation, new Guid(noteIdText));
            _note["documentbody"] = Shortcut(storedFileInformation);
            _note["filename"] = fileName;
            service.Update(_note);
        }
        #endregion

        // The file name is kept on the record, since the delete steps rebuild the blob name from it.
        private static string Shortcut(string storedFileInformation)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes($"[InternetShortcut]\r\nURL={storedFileInformation}\r\n"));
        }
    }
}
