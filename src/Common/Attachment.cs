using System;
namespace Renlavan.AddOn.AttachmentManager.Common
{
    /// <summary>
    /// A file taken from an email attachment or a note, as the sync rules and the upload read it.
    /// </summary>
    public class Attachment
    {
        // The activitymimeattachment's id for an email attachment, the note's id for a note;
        // the blob is stored under it.
        public string Id { get; set; }
        public Guid ActivityAttachmentId { get; set; }
        public string FileName { get; set; }
        // Base64 content, as Dataverse holds it in body and documentbody.
        public string DocumentBody { get; set; }
        // Size in bytes.
        public int FileSize { get; set; }
    }
}
