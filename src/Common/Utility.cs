using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.IO;
using System.Linq;
namespace Renlavan.AddOn.AttachmentManager.Common
{
    /// <summary>
    /// Names shared by the plugins, the configuration record and the sync rules.
    /// </summary>
    public static class Utility
    {
        #region Constants
        public const string Target = "Target";
        public const string email = "email";
        public const string annotation = "annotation";
        public const string activitymimeattachment = "activitymimeattachment";
        // Upper case, since Execute upper-cases the message name.
        public const string CREATE = "CREATE";
        public const string UPDATE = "UPDATE";
        public const string DELETE = "DELETE";
        // Key of the shared variable carried from the pre to the post stage of a delete.
        public const string PreImage = "PreImage";
        // Name of the entity images on the registered steps.
        public const string Image = "Image";
        public const string statuscode = "statuscode";
        public const string isdocument = "isdocument";
        #endregion

        /// <summary>
        /// The first active configuration record with all its columns, or null when there is none.
        /// </summary>
        public static Entity RetrieveConfiguration(IOrganizationService service, ITracingService tracer)
        {
            var _query = new QueryExpression("ren_attachmentconfiguration") { ColumnSet = new ColumnSet(true), TopCount = 1 };
            _query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            var _configuration = service.RetrieveMultiple(_query).Entities.FirstOrDefault();
            if (_configuration == null)
                tracer.Trace("No active configuration record");
            return _configuration;
        }

        public static Setting SetConfigValues(Entity configuration)
        {
            return new Setting
            {
                RunPlugin = configuration.GetAttributeValue<bool>("ren_runplugin"),
                AzureAccountName = configuration.GetAttributeValue<string>("ren_azureaccountname") ?? string.Empty,
                AzureAccountKey = configuration.GetAttributeValue<string>("ren_azureaccountkey") ?? string.Empty,
                AzureBlobName = configuration.GetAttributeValue<string>("ren_azureblobname") ?? string.Empty,
                EmailFolderName = configuration.GetAttributeValue<string>("ren_emailfoldername") ?? string.Empty,
                NoteFolderName = configuration.GetAttributeValue<string>("ren_notefoldername") ?? string.Empty,
                ProcessEmailsWithoutRegarding = configuration.GetAttributeValue<bool>("ren_processemailswithoutregarding"),
                RestrictDelete = configuration.GetAttributeValue<bool>("ren_restrictdelete"),
                FileExtensions = configuration.GetAttributeValue<string>("ren_fileextensions") ?? string.Empty,
                MinimumFileSize = configuration.GetAttributeValue<int>("ren_minimumfilesize")
            };
        }

        /// <summary>
        /// True when the file's type is listed (or no type is) and its size reaches the minimum.
        /// </summary>
        public static bool ValidateSyncRules(ITracingService tracer, Setting setting, Attachment attachment)
        {
            var _extensions = setting.FileExtensions.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim());
            var _extension = Path.GetExtension(attachment.FileName ?? string.Empty).TrimStart('.');
            if (_extensions.Any() && !_extensions.Contains(_extension, StringComparer.OrdinalIgnoreCase))
            {
                tracer.Trace($"Skipped {attachment.FileName}: file type not in {setting.FileExtensions}");
                return false;
            }
            if (attachment.FileSize < setting.MinimumFileSize * 1024)
            {
                tracer.Trace($"Skipped {attachment.FileName}: {attachment.FileSize} bytes is under {setting.MinimumFileSize} KB");
                return false;
            }
            return true;
        }
    }
}
