// Stand-in for the vendor's licence and update server, which can't be had here. It answers the
// SOAP calls of ILicenseService as the configurators' WCF client sends them (WS2007HttpBinding,
// no security) from its own data file, grants no licence, and serves the solution packages of
// its data folder under DownloadSolution.aspx. It is not the vendor's service.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Torvarix.Crm.DatevInterface.Configurator;

namespace LicenseServer
{
    public static class Server
    {
        const string ContractNamespace = "http://tempuri.org/";

        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        /// <summary>The server on the addresses given with --urls, its data from the data folder beside it.</summary>
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var service = new LicenseService(Path.Combine(AppContext.BaseDirectory, "data"));
            var encoder = new TextMessageEncodingBindingElement(MessageVersion.Soap12WSAddressing10, Encoding.UTF8).CreateMessageEncoderFactory().Encoder;

            app.MapPost("/LicenseService.svc", async context =>
            {
                var body = new MemoryStream();
                await context.Request.Body.CopyToAsync(body);
                body.Position = 0;
                var request = encoder.ReadMessage(body, int.MaxValue, context.Request.ContentType);
                var (reply, fault) = Dispatch(service, request);
                reply.Headers.RelatesTo = request.Headers.MessageId;
                context.Response.StatusCode = fault ? 500 : 200;
                context.Response.ContentType = encoder.ContentType;
                var output = new MemoryStream();
                encoder.WriteMessage(reply, output);
                await context.Response.Body.WriteAsync(output.ToArray());
            });

            app.MapGet("/DownloadSolution.aspx", (string interfaceCode, string version, string deploymenttype) =>
            {
                var file = service.SolutionFile(interfaceCode, version, deploymenttype);
                return file == null ? Results.NotFound() : Results.File(File.ReadAllBytes(file), "application/zip", Path.GetFileName(file));
            });

            return app;
        }

        /// <summary>
        /// Finds the operation by the message's action, reads its parameters from the body with the
        /// data contract serializer, and writes its result as the operation's response.
        /// </summary>
        static (Message, bool) Dispatch(LicenseService service, Message request)
        {
            var version = request.Version;
            var operation = typeof(ILicenseService).GetMethods()
                .FirstOrDefault(method => method.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            if (operation == null)
            {
                return (Fault(version, "Unknown action " + request.Headers.Action), true);
            }

            var body = (XElement)XNode.ReadFrom(request.GetReaderAtBodyContents());
            var arguments = operation.GetParameters().Select(parameter =>
            {
                var element = body.Element(XName.Get(parameter.Name, ContractNamespace));
                return element == null ? null : new DataContractSerializer(parameter.ParameterType, parameter.Name, ContractNamespace).ReadObject(element.CreateReader());
            }).ToArray();

            object result;
            try
            {
                result = operation.Invoke(service, arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is FaultException fault)
            {
                return (Fault(version, fault.Message), true);
            }

            var response = new XElement(XName.Get(operation.Name + "Response", ContractNamespace));
            var document = new XDocument();
            using (var writer = document.CreateWriter())
            {
                new DataContractSerializer(operation.ReturnType, operation.Name + "Result", ContractNamespace).WriteObject(writer, result);
            }
            response.Add(document.Root);
            return (Message.CreateMessage(version, operation.GetCustomAttribute<OperationContractAttribute>().ReplyAction, response.CreateReader()), false);
        }

        /// <summary>A SOAP 1.2 sender fault with the reason text.</summary>
        static Message Fault(MessageVersion version, string reason)
        {
            XNamespace soap = "http://www.w3.org/2003/05/soap-envelope";
            var fault = new XElement(soap + "Fault",
                new XElement(soap + "Code", new XElement(soap + "Value", "s:Sender")),
                new XElement(soap + "Reason", new XElement(soap + "Text", new XAttribute(XNamespace.Xml + "lang", "en-US"), reason)),
                new XAttribute(XNamespace.Xmlns + "s", soap.NamespaceName));
            return Message.CreateMessage(version, "http://www.w3.org/2005/08/addressing/soap/fault", fault.CreateReader());
        }
    }

    /// <summary>The operations, answered from data/versions.json and data/solutions.</summary>
    public class LicenseService : ILicenseService
    {
        readonly string _folder;
        readonly Dictionary<int, List<VersionInfo>> _versions = new Dictionary<int, List<VersionInfo>>();

        public LicenseService(string folder)
        {
            _folder = folder;
            using var data = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "versions.json")));
            foreach (var code in data.RootElement.EnumerateObject())
            {
                _versions[int.Parse(code.Name)] = code.Value.EnumerateArray().Select(item => new VersionInfo
                {
                    Version = new InterfaceVersion(item.GetProperty("version").GetString()),
                    CrmVersion = Enum.Parse<CrmVersion>(item.GetProperty("crmVersion").GetString()),
                    MinCrmVersion = new InterfaceVersion(item.GetProperty("minCrmVersion").GetString()),
                    MaxCrmVersion = new InterfaceVersion(item.GetProperty("maxCrmVersion").GetString()),
                    IsCoveredBySA = item.GetProperty("isCoveredBySA").GetBoolean(),
                    ReleaseDate = DateTime.Parse(item.GetProperty("releaseDate").GetString(), CultureInfo.InvariantCulture),
                    Features = item.GetProperty("features").GetString(),
                    Bugfixes = item.GetProperty("bugfixes").GetString(),
                }).ToList();
            }
        }

        IEnumerable<VersionInfo> Versions(int interfaceCode) => _versions.TryGetValue(interfaceCode, out var versions) ? versions : Enumerable.Empty<VersionInfo>();

        /// <summary>A licence server stand-in grants nothing: every request is refused.</summary>
        public string GetLicense(string licenseRequest, string contactEmail, int interfaceCode)
        {
            throw new FaultException("Licence request refused: this licence server grants no licences.");
        }

        public Dictionary<InterfaceVersion, VersionInfo> GetVersionList(Guid organizationId, int interfaceCode, int lcid)
        {
            return Versions(interfaceCode).ToDictionary(item => item.Version);
        }

        public byte[] GetSolution(InterfaceVersion version, int interfaceCode, DeploymentType deploymentType)
        {
            var file = SolutionFile(interfaceCode.ToString(CultureInfo.InvariantCulture), version?.ToString(), deploymentType.ToString());
            return file == null ? null : File.ReadAllBytes(file);
        }

        public SolutionInfo GetSpöutionInfo(InterfaceVersion version, int interfaceCode, DeploymentType deploymentType)
        {
            var file = SolutionFile(interfaceCode.ToString(CultureInfo.InvariantCulture), version?.ToString(), deploymentType.ToString());
            return file == null ? null : new SolutionInfo { FileName = Path.GetFileName(file), ModifiedOn = File.GetLastWriteTimeUtc(file) };
        }

        public InterfaceVersion GetLatestVersion(int interfaceCode)
        {
            return Versions(interfaceCode).Select(item => item.Version).OrderByDescending(item => item).FirstOrDefault();
        }

        public string Test()
        {
            return "Licence server stand-in";
        }

        /// <summary>The package data/solutions/{code}/{version}_{deploymenttype}.zip, or null.</summary>
        public string SolutionFile(string interfaceCode, string version, string deploymentType)
        {
            if (!int.TryParse(interfaceCode, out var code) || !Version.TryParse(version, out var parsed) || !Enum.TryParse<DeploymentType>(deploymentType, out var type))
            {
                return null;
            }
            var file = Path.Combine(_folder, "solutions", code.ToString(CultureInfo.InvariantCulture), $"{parsed.Major}.{parsed.Minor}.{Math.Max(parsed.Build, 0)}_{type}.zip");
            return File.Exists(file) ? file : null;
        }
    }
}
