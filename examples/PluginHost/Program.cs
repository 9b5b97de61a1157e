// Does the host's part for the two plug-ins, and no more: an in-memory Dataverse organization
// (FakeXrmEasy) holding a configuration record, an email with a regarding record and one
// attachment, and a note with a file; then each plug-in runs as its registered step would, and
// its trace and outcome are printed.
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.FakeMessageExecutors;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using Renlavan.AddOn.AttachmentRelocator;
using System;
using System.IO;
using System.Reflection;
using System.Text;

var context = MiddlewareBuilder.New()
    .AddCrud()
    .AddFakeMessageExecutors(Assembly.GetAssembly(typeof(SetStateRequestExecutor)))
    .UseCrud()
    .UseMessages()
    .SetLicense(FakeXrmEasyLicense.RPL_1_5)
    .Build();

var organizationId = Guid.NewGuid();
var file = Convert.ToBase64String(Encoding.UTF8.GetBytes("Quarterly report"));
var configuration = new Entity("ren_attachmentconfiguration", Guid.NewGuid())
{
    ["statecode"] = new OptionSetValue(0),
    ["ren_runplugin"] = true,
    ["ren_azureaccountname"] = "devstoreaccount1",
    ["ren_azureblobname"] = "attachments",
    ["ren_emailfoldername"] = "email",
    ["ren_notefoldername"] = "note",
    ["ren_fileextensions"] = "pdf;docx"
};
var account = new Entity("account", Guid.NewGuid()) { ["name"] = "Contoso" };
var email = new Entity("email", Guid.NewGuid())
{
    ["subject"] = "Quarterly report",
    ["regardingobjectid"] = account.ToEntityReference(),
    ["statecode"] = new OptionSetValue(1),
    ["statuscode"] = new OptionSetValue(3)
};
var attachment = new Entity("activitymimeattachment", Guid.NewGuid())
{
    ["objectid"] = email.ToEntityReference(),
    ["filename"] = "report.pdf",
    ["body"] = file,
    ["filesize"] = 16
};
var note = new Entity("annotation", Guid.NewGuid())
{
    ["objectid"] = account.ToEntityReference(),
    ["isdocument"] = true,
    ["filename"] = "report.pdf",
    ["documentbody"] = file,
    ["filesize"] = 16
};
context.Initialize(new[] { configuration, account, email, attachment, note });

// The email being sent: Update, post-operation, with the new status in Target.
var emailStep = context.GetDefaultPluginContext();
emailStep.MessageName = "Update";
emailStep.Stage = 40;
emailStep.Depth = 1;
emailStep.PrimaryEntityName = "email";
emailStep.PrimaryEntityId = email.Id;
emailStep.InputParameters = new ParameterCollection { { "Target", new Entity("email", email.Id) { ["statuscode"] = new OptionSetValue(3) } } };
Run<EmailAttachmentManager>(emailStep);

// The note created with its file: Create, post-operation, with the post-image "Image".
var noteStep = context.GetDefaultPluginContext();
noteStep.MessageName = "Create";
noteStep.Stage = 40;
noteStep.Depth = 1;
noteStep.PrimaryEntityName = "annotation";
noteStep.PrimaryEntityId = note.Id;
noteStep.InputParameters = new ParameterCollection { { "Target", note } };
noteStep.PostEntityImages = new EntityImageCollection { { "Image", note } };
Run<NoteAttachmentManager>(noteStep);

void Run<T>(XrmFakedPluginExecutionContext step) where T : IPlugin, new()
{
    Console.WriteLine($"== {typeof(T).Name}: {step.PrimaryEntityName} {step.MessageName}");
    step.OrganizationId = organizationId;
    var tracing = context.GetTracingService();
    var traced = tracing.DumpTrace().Length;
    var console = Console.Out;
    // FakeXrmEasy's tracing service also echoes each trace to the console; the trace is printed once below.
    Console.SetOut(TextWriter.Null);
    string outcome = "completed";
    try
    {
        context.ExecutePluginWith<T>(step);
    }
    catch (InvalidPluginExecutionException exception)
    {
        outcome = "refused: " + exception.Message;
    }
    finally
    {
        Console.SetOut(console);
    }
    Console.Write("Trace:\n" + tracing.DumpTrace().Substring(traced));
    Console.WriteLine("Outcome: " + outcome);
}
