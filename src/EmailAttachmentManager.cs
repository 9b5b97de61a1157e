/*
 * Moves email attachments into Azure Blob storage when an email is sent, and deletes the stored
 * blob when an attachment row is deleted. On an email update to the sent status, or on a create
 * with the status values tested below, it loads the configuration and builds one BlobManager. It
 * then uploads each attachment that passes the sync rules and attaches a shortcut built from the
 * upload result, reopening the email around that work. Deleting an attachment runs twice: the
 * pre-operation step stores "id:filename" in SharedVariables, and the post-operation step reads it
 * to delete the blob. Every failure is rethrown as InvalidPluginExecutionException.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using Renlavan.AddOn.AttachmentManager.Common;
namespace Renlavan.AddOn.AttachmentRelocator
{
    public class EmailAttachmentManager : IPlugin
    {
        /// <summary>
        /// The three regions are checked one after another in a single call, and each return inside
        /// them leaves the whole method, so no later region is checked.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                #region Service and context setup
                IPluginExecutionContext _context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                ITracingService _tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                IOrganizationServiceFactory _factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Passing null creates the service in the context of the system user, so the
                // retrieves, updates and state changes below do not depend on the caller's
                // privileges.
                IOrganizationService _service = _factory.CreateOrganizationService(null);

                // Upper-cased because the comparisons below use Equals, which is case-sensitive.
                var _messageName = _context.MessageName.ToUpper();
                var _stage = _context.Stage;
                var _primaryEntityId = _context.PrimaryEntityId;
                var _primaryEntityName = _context.PrimaryEntityName;
                // For a Delete message the target is an EntityReference, so this cast yields null;
                // each condition below tests the entity or message name before reading statuscode,
                // so on a delete the target is never dereferenced.
                var _targetEntity = _context.InputParameters[Utility.Target] as Entity;
                #endregion

                // Runs before any branch, so every registered step goes through the license check
                // first.
                Helper.ValidateLicense(_service, _context, _tracer);

                // Reused for each region; each region overwrites it before testing it.
                bool validationCondition;
                #region Email Attachment Deletion
                validationCondition = (_primaryEntityName.Equals(Utility.activitymimeattachment)
                                        && _messageName.Equals(Utility.DELETE)
                                        && _stage == (int)EnumPluginStage.PreOperation);
                if (validationCondition)
                {
                    // The attachment row is still readable in pre-operation, so its id and file
                    // name are captured here for the post-operation delete, where the row is gone.
                    // SharedVariables carry values from the pre stage to the post stage of the
                    // same delete; Add throws if the key is already present in this pipeline.
                    _context.SharedVariables.Add(Utility.PreImage, Helper.RetrieveEmailAttachmentForDeletion(_service, _tracer, _primaryEntityId));
                    _tracer.Trace("Attachment Detail stored in Shared Variable");
                }
                #endregion

                #region Email Attachment Creation
                // True for an update of an email to the sent status, or for any create whose
                // statuscode value is 4; both require depth 1. Requiring depth 1 keeps the
                // plugin's own later operations on the email, which run at a greater depth, from
                // entering this branch again.
                validationCondition = ((_primaryEntityName.Equals(Utility.email)
                                        && _messageName.Equals(Utility.UPDATE)
                                        && ((OptionSetValue)_targetEntity.Attributes[Utility.statuscode]).Value == (int)EnumEmailStatuscode.Sent // 3 - "Sent" 
                                        && _context.Depth == 1) ||
                                       (_messageName.Equals(Utility.CREATE)
                                        && ((OptionSetValue)_targetEntity.Attributes[Utility.statuscode]).Value == 4
                                        && _context.Depth == 1));

                // Covers an email that is created directly with the sent status, with no separate
                // update.
                bool validationConditionForEmailFromPendingToSend = (_primaryEntityName.Equals(Utility.email) &&
                                                                       _messageName.Equals(Utility.CREATE)
                                                                       && ((OptionSetValue)_targetEntity.Attributes[Utility.statuscode]).Value == (int)EnumEmailStatuscode.Sent
                                                                       && _context.Depth == 1);
                if (validationCondition || validationConditionForEmailFromPendingToSend)
                {
                    // Makes sure the email is reopened at most once per run and restored only if
                    // it was reopened.
                    bool emailStateUpdateFlag = false;
                    // Taken before any state change so the original status can be put back at the
                    // end.
                    var _currentStateStatus = ((OptionSetValue)_targetEntity.Attributes[Utility.statuscode]).Value;
                    _tracer.Trace("RetrieveConfiguration");
                    // With no configuration record the method exits without touching the email or
                    // its attachments.
                    Entity _configuration = Utility.RetrieveConfiguration(_service, _tracer);
                    if (_configuration == null)
                        return;

                    _tracer.Trace("SetConfigValues");
                    var _setting = Utility.SetConfigValues(_configuration);

                    if (_setting.RunPlugin)
                    {
                        #region Initialize Azure Blob storage

                        _tracer.Trace("Initialize Azure Blob storage");
                        // One BlobManager serves every attachment of this email.
                        BlobManager _blobManager = new BlobManager(_setting.AzureAccountName, _setting.AzureAccountKey);

                        #endregion

                        // The ProcessEmailsWithoutRegarding setting is passed through, so the
                        // Helper decides whether an email without a regarding record yields any
                        // attachments.
                        List<Attachment> _attachmentList = Helper.GetEmailAttachments(_service, _tracer, _setting.ProcessEmailsWithoutRegarding, _primaryEntityId);
                        _tracer.Trace("Total Attachments: " + _attachmentList.Count);

                        foreach (var _attachment in _attachmentList)
                        {
                            _tracer.Trace("ValidateSyncRules");
                            // Attachments rejected by the sync rules are left as they are; only
                            // accepted ones cause the reopen, the upload and the shortcut.
                            if (Utility.ValidateSyncRules(_tracer, _setting, _attachment))
                            {
                                #region Reopen email
                                _tracer.Trace("ChangeEmailState");
                                // Reopen the email once so its attachments can be replaced
                                if (!emailStateUpdateFlag)
                                {
                                    Helper.ChangeEmailState(_service, _primaryEntityId, 0, 1);
                                    emailStateUpdateFlag = true;
                                }
                                #endregion
                                #region Azure Upload and Attach Shortcut
                                _tracer.Trace("UploadBlob");
                                // The upload runs before the shortcut because the shortcut is
                                // built from the stored-file information that UploadBlob returns.
                                var _storedFileInformation = _blobManager.UploadBlob(_setting.AzureBlobName, _setting.EmailFolderName, Utility.email, _attachment);
                                _tracer.Trace("AttachShortcutFile");
                                Helper.AttachShortcutFile(_service, _attachment.ActivityAttachmentId, _attachment.FileName, _storedFileInformation);
                                #endregion
                            }
                        }

                        // If no attachment passed the sync rules, the email was never reopened and
                        // its state is not touched; otherwise the status captured before the
                        // reopen is applied again.
                        if (emailStateUpdateFlag)
                            Helper.ChangeEmailState(_service, _primaryEntityId, 1, _currentStateStatus);
                    }
                    else
                    {
                        _tracer.Trace("Not Configured for Plugin Run");
                    }
                }
                #endregion
                #region Email Attachment Deletion
                validationCondition = (_primaryEntityName.Equals(Utility.activitymimeattachment)
                                        && _messageName.Equals(Utility.DELETE)
                                        && _stage == (int)EnumPluginStage.PostOperation);
                if (validationCondition)
                {
                    _tracer.Trace("RetrieveConfiguration");
                    Entity _configuration = Utility.RetrieveConfiguration(_service, _tracer);
                    if (_configuration == null)
                        return;

                    _tracer.Trace("SetConfigValues");
                    var _setting = Utility.SetConfigValues(_configuration);

                    // When RestrictDelete is set, the blob stays in storage even though the
                    // attachment row is gone.
                    if (!_setting.RestrictDelete)
                    {
                        #region Initialize Azure Blob storage

                        _tracer.Trace("Initialize Azure Blob storage");
                        BlobManager _blobManager = new BlobManager(_setting.AzureAccountName, _setting.AzureAccountKey);

                        #endregion

                        // Reads the value the pre-operation step of this delete stored under the
                        // same key.
                        if (_context.SharedVariables[Utility.PreImage] != null)
                        {
                            string _preImage = _context.SharedVariables[Utility.PreImage].ToString();
                            _tracer.Trace("DeleteBlob");
                            // An empty string means nothing was captured for this attachment, and
                            // no blob is deleted.
                            if (_preImage != string.Empty)
                            {
                                Attachment _attachment = new Attachment();
                                // The shared value is "id:filename"; it is split at the first colon
                                // only, since the id holds none and a file name may.
                                _attachment.Id = _preImage.Split(new[] { ':' }, 2)[0];
                                // For example "a1:b:c.txt" gives the id "a1" and the file name
                                // "b:c.txt".
                                _attachment.FileName = _preImage.Split(new[] { ':' }, 2)[1];
                                // The blob is located from the email folder setting together with
                                // the attachment's id and file name.
                                _blobManager.DeleteBlob(_setting.AzureBlobName, _setting.EmailFolderName, _attachment);
                            }
                        }
                    }
                }
                #endregion
            }
            catch (System.ServiceModel.FaultException faultException)
            {
                // Uses the fault's inner message, or the fault's own message when it has no
                // inner exception, as with a fault from the organization service.
                throw new InvalidPluginExecutionException(faultException.InnerException?.Message ?? faultException.Message);
            }
            catch (Exception ex)
            {
                // Only the message is kept; throwing InvalidPluginExecutionException makes the
                // platform report it as the error of the operation.
                throw new InvalidPluginExecutionException(ex.Message);
            }

        }
    }
}
