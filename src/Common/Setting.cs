namespace Renlavan.AddOn.AttachmentManager.Common
{
    /// <summary>
    /// Values of the ren_attachmentconfiguration record, as Utility.SetConfigValues maps them.
    /// </summary>
    public class Setting
    {
        public bool RunPlugin { get; set; }
        public string AzureAccountName { get; set; }
        public string AzureAccountKey { get; set; }
        public string AzureBlobName { get; set; }
        public string EmailFolderName { get; set; }
        public string NoteFolderName { get; set; }
        public bool ProcessEmailsWithoutRegarding { get; set; }
        public bool RestrictDelete { get; set; }
        // Sync rules: the file types to move ("pdf;docx", empty for every type) and the
        // smallest file to move in KB (0 for any size).
        public string FileExtensions { get; set; }
        public int MinimumFileSize { get; set; }
    }
}
