/*
 * Mirrors note (annotation) file content into Azure Blob storage and removes the copy when the
 * note loses its file or is deleted. A create with isdocument true uploads the file and attaches a
 * shortcut note. An update that flips isdocument from false to true does the same, and a flip from
 * true to false deletes the blob. A delete runs in two stages: the pre-operation step keeps the
 * pre-entity image in SharedVariables, and the post-operation step reads it to delete the blob.
 * The steps need pre- and post-images registered under Utility.Image, and every failure is
 * rethrown as InvalidPluginExecutionException.
 */
using Microsoft.Xrm.Sdk;
using System;
using Renlavan.AddOn.AttachmentManager.Common;
namespace Renlavan.AddOn.AttachmentRelocator
{
    public class NoteAttachmentManager : IPlugin
    {
        /// <summary>
        /// The regions are evaluated in sequence within one call, and a return in any of them ends
        /// the whole call, so later regions are skipped.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                #region Service and context setup
                IPluginExecutionContext _context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                ITracingService _tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                IOrganizationServiceFactory _factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // A null user id gives a service that runs as the system user, so the later
                // blob-related updates do not depend on the caller's privileges.
                IOrganizationService _service = _factory.CreateOrganizationService(null);

                var _messageName = _context.MessageName.ToUpper();
                var _stage = _context.Stage;
                var _primaryEntityId = _context.PrimaryEntityId;
                // Kept as text because GetAnnotationValues takes the note id as a string.
                var _primaryEntityIdText = _primaryEntityId.ToString();
                // For a Delete message the target is an EntityReference, so this is null; the
                // create test checks the message name before reading attributes, so a delete never
                // dereferences it.
                var _targetEntity = _context.InputParameters[Utility.Target] as Entity;
                #endregion

                // Every step passes the license check before any branch is tested.
                Helper.ValidateLicense(_service, _context, _tracer);

                bool validationCondition;
                if (_messageName.Equals(Utility.DELETE)
                    && _stage == (int)EnumPluginStage.PreOperation)
                {
                    // The ternary repeats the enclosing test, so inside this block it always
                    // yields the pre-entity image; the pre-operation delete step needs that image
                    // registered under Utility.Image.
                    Entity _plugInPreValues = (_messageName.Equals(Utility.DELETE)
                                        && _stage == (int)EnumPluginStage.PreOperation)
                                        ? _context.PreEntityImages[Utility.Image]
                                        : null;

                    // The whole pre-image entity is stored so that the post-operation step of the
                    // same delete, which can no longer read the note, still knows its isdocument
                    // flag and file details.
                    _context.SharedVariables.Add(Utility.PreImage, _plugInPreValues);
                }

                #region Note Attachment Creation 
                // isdocument - When a note attachment is created Indicate whether a note is intended to be a document
                validationCondition = (_messageName.Equals(Utility.CREATE)
                                        && _targetEntity.Attributes.Contains(Utility.isdocument)
                                        && ((bool)_targetEntity.Attributes[Utility.isdocument]));
                if (validationCondition)
                {
                    // Get plugin values
                    var _plugInPostValues = (_messageName.Equals(Utility.CREATE)
                                         || _messageName.Equals(Utility.UPDATE))
                                         ? _context.PostEntityImages[Utility.Image]
                                         : null;
                    _tracer.Trace("RetrieveConfiguration");
                    Entity _configuration = Utility.RetrieveConfiguration(_service, _tracer);
                    // Without a configuration record nothing is uploaded, and the later regions
                    // are skipped as well.
                    if (_configuration == null)
                        return;

                    _tracer.Trace("SetConfigValues");
                    var _setting = Utility.SetConfigValues(_configuration);

                    if (_setting.RunPlugin)
                    {
                        #region Initialize Azure Blob storage

                        _tracer.Trace("Initialize Azure Blob storage");
                        BlobManager _blobManager = new BlobManager(_setting.AzureAccountName, _setting.AzureAccountKey);

                        #endregion

                        _tracer.Trace($"{_messageName} : GetAnnotationValues");
                        // The annotation values come from the post-image, which holds the values
                        // as they were saved.
                        var _annotation = Helper.GetAnnotationValues(_primaryEntityIdText, _plugInPostValues);
                        _tracer.Trace($"{_messageName} : ValidateSyncRules");
                        // A note rejected by the sync rules ends the call with no upload.
                        if (!Utility.ValidateSyncRules(_tracer, _setting, _annotation))
                            return;
                        _tracer.Trace("UploadBlob");
                        // Notes go to the configured note folder and are tagged with the
                        // annotation entity name instead of the email one.
                        var _storedFileInformation = _blobManager.UploadBlob(_setting.AzureBlobName, _setting.NoteFolderName, Utility.annotation, _annotation);
                        _tracer.Trace("AttachShortcutFile");
                        // Attached after the upload because the shortcut uses the stored-file
                        // information returned by UploadBlob.
                        Helper.AttachShortcutFileNote(_service, _annotation.Id, _annotation.FileName, _storedFileInformation);
                    }
                    else
                    {
                        _tracer.Trace("Not Configured for Plugin Run");
                    }
                }
                #endregion
                #region Note Attachment Update
                // isdocument - When a note attachment is updated Indicate whether a note is intended to be a document
                if (_messageName.Equals(Utility.UPDATE))
                {
                    // Get PreImage
                    Entity _plugInPreValues = ((_messageName.Equals(Utility.DELETE) && _stage == (int)EnumPluginStage.PreOperation) ||
                                        (_messageName.Equals(Utility.UPDATE) && _stage == (int)EnumPluginStage.PostOperation))
                                        ? _context.PreEntityImages[Utility.Image]
                                        : null;
                    // Get PostImage values
                    var _plugInPostValues = (_messageName.Equals(Utility.CREATE) || _messageName.Equals(Utility.UPDATE))
                                         ? _context.PostEntityImages[Utility.Image]
                                         : null;

                    // Matches a note that gained a file: isdocument false before and true after,
                    // for example a note that had only text and then got an attachment.
                    validationCondition = ((_plugInPreValues.Attributes.Contains(Utility.isdocument)
                                        && !(bool)_plugInPreValues.Attributes[Utility.isdocument]
                                        && _plugInPostValues.Attributes.Contains(Utility.isdocument))
                                        && ((bool)_plugInPostValues.Attributes[Utility.isdocument]));
                    // This path repeats the create path but reads the annotation from the
                    // post-image of the update.
                    if (validationCondition)
                    {
                        _tracer.Trace("RetrieveConfiguration");
                        Entity _configuration = Utility.RetrieveConfiguration(_service, _tracer);
                        if (_configuration == null)
                            return;

                        _tracer.Trace("SetConfigValues");
                        var _setting = Utility.SetConfigValues(_configuration);

                        if (_setting.RunPlugin)
                        {
                            #region Initialize Azure Blob storage

                            _tracer.Trace("Initialize Azure Blob storage");
                            BlobManager _blobManager = new BlobManager(_setting.AzureAccountName, _setting.AzureAccountKey);

                            #endregion

                            _tracer.Trace($"{_messageName} : Add Document : GetAnnotationValues");
                            var _annotation = Helper.GetAnnotationValues(_primaryEntityIdText, _plugInPostValues);
                            _tracer.Trace($"{_messageName} : Add Document : ValidateSyncRules");
                            if (!Utility.ValidateSyncRules(_tracer, _setting, _annotation))
                                return;
                            _tracer.Trace("UploadBlob");
                            var _storedFileInformation = _blobManager.UploadBlob(_setting.AzureBlobName, _setting.NoteFolderName, Utility.annotation, _annotation);
                            _tracer.Trace("AttachShortcutFile");
                            Helper.AttachShortcutFileNote(_service, _annotation.Id, _annotation.FileName, _storedFileInformation);
                        }
                        else
                        {
                            _tracer.Trace("Not Configured for Plugin Run");
                        }
                    }

                    // Matches the opposite flip, isdocument true before and false after, meaning
                    // the file was removed from the note.
                    validationCondition = ((_plugInPreValues.Attributes.Contains(Utility.isdocument)
                                        && (bool)_plugInPreValues.Attributes[Utility.isdocument]
                                        && _plugInPostValues.Attributes.Contains(Utility.isdocument))
                                        && !(bool)_plugInPostValues.Attributes[Utility.isdocument]);
                    if (validationCondition)
                    {
                        #region Note Attachment Delete
                        _tracer.Trace("RetrieveConfiguration");
                        Entity _configuration = Utility.RetrieveConfiguration(_service, _tracer);
                        if (_configuration == null)
                            return;

                        _tracer.Trace("SetConfigValues");
                        var _setting = Utility.SetConfigValues(_configuration);

                        if (_setting.RunPlugin)
                        {
                            #region Initialize Azure Blob storage

                            _tracer.Trace("Initialize Azure Blob storage");
                            BlobManager _blobManager = new BlobManager(_setting.AzureAccountName, _setting.AzureAccountKey);

                            #endregion

                            _tracer.Trace($"{_messageName} : Delete Document : GetAnnotationValues");
                            // Built from the pre-image because only it still holds the file
                            // details of the removed document.
                            var _annotation = Helper.GetAnnotationValues(_primaryEntityIdText, _plugInPreValues);

                            // With RestrictDelete set the blob is kept even though the note no
                            // longer has the file.
                            if (!_setting.RestrictDelete)
                            {
                                _tracer.Trace("DeleteBlob");
                                _blobManager.DeleteBlob(_setting.AzureBlobName, _setting.NoteFolderName, _annotation);
                            }
                            #endregion
                        }
                        else
                        {
                            _tracer.Trace("Not Configured for Plugin Run");
                        }
                    }
                }
                #endregion
                #region Note Attachment Delete - Good case
                // Runs only when the pre-operation step stored an image and that image marks the
                // note as a document; a delete of a plain text note does nothing here.
                if (_messageName.Equals(Utility.DELETE)
                    && _stage == (int)EnumPluginStage.PostOperation
                    && _context.SharedVariables.Contains(Utility.PreImage)
                    && ((Entity)_context.SharedVariables[Utility.PreImage]).Attributes.Contains(Utility.isdocument)
                    && (bool)((Entity)_context.SharedVariables[Utility.PreImage]).Attributes[Utility.isdocument])
                {
                    #region Note Attachment Delete
                    _tracer.Trace("RetrieveConfiguration");
                    Entity _configuration = Utility.RetrieveConfiguration(_service, _tracer);
                    if (_configuration == null)
                        return;

                    _tracer.Trace("SetConfigValues");
                    var _setting = Utility.SetConfigValues(_configuration);

                    if (!_setting.RestrictDelete)
                    {
                        #region Initialize Azure Blob storage

                        _tracer.Trace("Initialize Azure Blob storage");
                        BlobManager _blobManager = new BlobManager(_setting.AzureAccountName, _setting.AzureAccountKey);

                        #endregion

                        _tracer.Trace($"{_messageName} : GetAnnotationValues");
                        // The stored entity stands in for the deleted row, which can no longer be
                        // read in post-operation.
                        var _annotation = Helper.GetAnnotationValues(_primaryEntityIdText, (Entity)_context.SharedVariables[Utility.PreImage]);

                        _tracer.Trace("DeleteBlob");
                        // Deletes from the note folder, the same folder the create and update
                        // paths upload to.
                        _blobManager.DeleteBlob(_setting.AzureBlobName, _setting.NoteFolderName, _annotation);
                    }
                    #endregion
                }
                #endregion
            }
            catch (System.ServiceModel.FaultException faultException)
            {
                // The inner exception's message is preferred; when there is none the fault's own
                // message is used.
                throw new InvalidPluginExecutionException(faultException.InnerException?.Message ?? faultException.Message);
            }
            catch (Exception ex)
            {
                // Only the message survives; InvalidPluginExecutionException makes the platform
                // report it as the error of the triggering operation.
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }
    }
}
