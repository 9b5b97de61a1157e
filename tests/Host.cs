/*
 * Builds the fixtures the tests share. These are an in-memory organization that also handles
 * SetStateRequest, a configuration that sends BlobManager to the storage emulator with a fresh
 * container, and a sent email, attachments and a note sized to pass the 1 KB minimum. Shortcut and
 * Container let tests compute the expected shortcut body and reach the blobs.
 */
using Azure.Storage.Blobs;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.FakeMessageExecutors;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using Microsoft.Xrm.Sdk;
using System;
using System.Reflection;
using System.Text;

namespace Renlavan.AddOn.AttachmentRelocator.Tests
{
    /// <summary>
    /// The host's part: an in-memory organization (FakeXrmEasy) with a configuration record that
    /// points at Azurite, each test in a container of its own.
    /// </summary>
    public static class Host
    {
        public static IXrmFakedContext Organization()
        {
            return MiddlewareBuilder.New()
                .AddCrud()
                .AddFakeMessageExecutors(Assembly.GetAssembly(typeof(SetStateRequestExecutor)))
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();
        }

        public static Entity Configuration()
        {
            return new Entity("ren_attachmentconfiguration", Guid.NewGuid())
            {
                ["statecode"] = new OptionSetValue(0),
                ["ren_runplugin"] = true,
                ["ren_azureaccountname"] = "devstoreaccount1",
                ["ren_azureblobname"] = "test" + Guid.NewGuid().ToString("N"),
                ["ren_emailfoldername"] = "email",
                ["ren_notefoldername"] = "note",
                ["ren_fileextensions"] = "pdf;docx",
                ["ren_minimumfilesize"] = 1
            };
        }

        // A sent email with a regarding record.
        public static Entity Email()
        {
            return new Entity("email", Guid.NewGuid())
            {
                ["regardingobjectid"] = new EntityReference("account", Guid.NewGuid()),
                ["statecode"] = new OptionSetValue(1),
                ["statuscode"] = new OptionSetValue(3)
            };
        }

        // An attachment of the email, 2 KB in size.
        public static Entity Attachment(Entity email, string fileName)
        {
            return new Entity("activitymimeattachment", Guid.NewGuid())
            {
                ["objectid"] = email.ToEntityReference(),
                ["filename"] = fileName,
                ["body"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(fileName.PadRight(2048))),
                ["filesize"] = 2048
            };
        }

        // A note with a 2 KB file.
        public static Entity Note()
        {
            return new Entity("annotation", Guid.NewGuid())
            {
                ["isdocument"] = true,
                ["filename"] = "report.pdf",
                ["documentbody"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(new string('x', 2048))),
                ["filesize"] = 2048
            };
        }

        public static string Shortcut(string url)
        {
            // This must match Helper's private shortcut format byte for byte, because the tests
            // compare Base64 bodies.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes($"[InternetShortcut]\r\nURL={url}\r\n"));
        }

        public static BlobContainerClient Container(Entity configuration)
        {
            // Uses the development connection string that BlobManager uses for devstoreaccount1,
            // so both reach the same emulator account.
            return new BlobServiceClient("UseDevelopmentStorage=true").GetBlobContainerClient(configuration.GetAttributeValue<string>("ren_azureblobname"));
        }
    }
}
