// Stand-in for the vendor's registration/licence web service, which can't be had here. It answers each
// IRegister operation with that operation's SOAP 1.2 / WS-Addressing reply, and always refuses: every reply
// carries an ErrorCode and never pricing plans, a status or a key.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RegisterService
{
    public static class Program
    {
        /// <summary>
        /// The code of the refusal that every reply carries.
        /// </summary>
        public const int RefusedCode = 1;

        private static readonly XNamespace s_nsSoap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace s_nsAddressing = "http://www.w3.org/2005/08/addressing";
        private static readonly XNamespace s_nsInstance = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly XNamespace s_nsService = "http://tempuri.org/";
        private static readonly XNamespace s_nsContracts = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationService";
        private static readonly string[] s_astrOperations = { "Retrieve", "Submit", "Unsubscribe", "GetLicenseKey" };

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: RegisterService <port>");
                return;
            }
            WebApplication app = Start(int.Parse(args[0]));
            Console.WriteLine("Registration service stand-in on https://127.0.0.1:" + args[0] + "/ (refuses every call)");
            app.WaitForShutdown();
        }

        public static WebApplication Start(int iPort)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            string strFolder = AppContext.BaseDirectory;
            var cert = X509Certificate2.CreateFromPemFile(Path.Combine(strFolder, "registerservice.crt"), Path.Combine(strFolder, "registerservice.key"));
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, iPort, listen => listen.UseHttps(cert)));

            WebApplication app = builder.Build();
            app.MapPost("/{**path}", Refuse);
            app.Start();
            return app;
        }

        private static async Task<IResult> Refuse(HttpRequest request)
        {
            XDocument xRequest = await XDocument.LoadAsync(request.Body, LoadOptions.None, request.HttpContext.RequestAborted);
            // Only the WS-Addressing Action header picks the reply. The operation's arguments in
            // the body are never read, whereas a real service would answer from them.
            string strAction = xRequest.Descendants(s_nsAddressing + "Action").Select(a => a.Value).FirstOrDefault() ?? "";
            string strOperation = strAction.Substring(strAction.LastIndexOf('/') + 1);
            if (!strAction.StartsWith("http://tempuri.org/IRegister/") || !s_astrOperations.Contains(strOperation))
            {
                return Results.BadRequest();
            }

            var xReply = new XElement(s_nsSoap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", s_nsSoap),
                new XAttribute(XNamespace.Xmlns + "a", s_nsAddressing),
                new XAttribute(XNamespace.Xmlns + "i", s_nsInstance),
                new XElement(s_nsSoap + "Header",
                    new XElement(s_nsAddressing + "Action", new XAttribute(s_nsSoap + "mustUnderstand", "1"), strAction + "Response"),
                    new XElement(s_nsAddressing + "RelatesTo", xRequest.Descendants(s_nsAddressing + "MessageID").Select(m => m.Value).FirstOrDefault())),
                new XElement(s_nsSoap + "Body",
                    new XElement(s_nsService + (strOperation + "Response"),
                        new XElement(s_nsService + (strOperation + "Result"), new XAttribute(s_nsInstance + "nil", "true")),
                        new XElement(s_nsService + "verr", new XElement(s_nsContracts + "Code", RefusedCode)))));

            return Results.Text(xReply.ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8");
        }
    }
}
