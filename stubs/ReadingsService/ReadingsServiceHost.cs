// A stand-in for the Readings WCF service: SOAP 1.1 over HTTPS on POST /ReadingsWcfService.svc as the .NET WCF client
// with BasicHttpBinding and TransportWithMessageCredential sends and accepts it, plus the client installer and
// release notes on GET /client/... Run as a program (Program.Main) or in process (Start).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelneRel.ReadingsWcfServiceReference;

namespace ReadingsStandIn
{
	public sealed class ReadingsServiceHost : IDisposable
	{
		/// <summary>
		/// Starts the stand-in on https://localhost:<paramref name="nPort"/> (0: a free port).
		/// </summary>
		/// <param name="strDataPath">The data file; null: readings-data.json next to this assembly.</param>
		/// <param name="strCertFolder">The folder holding localhost.pem and localhost.key; null: .certs in the
		/// repository, found upwards from the current directory or from this assembly.</param>
		/// <param name="nPort">The port, or 0 for a free one.</param>
		public static ReadingsServiceHost Start(string strDataPath, string strCertFolder, int nPort)
		{
			return Start(new[] { "--urls", "https://127.0.0.1:" + nPort }, strDataPath, strCertFolder);
		}

		/// <summary>The service address, https://localhost:port/ReadingsWcfService.svc.</summary>
		public string ServiceUrl { get; }

		/// <summary>The data served; what users send is kept here.</summary>
		public ReadingsData Data { get; }

		/// <summary>Stops the stand-in (again: nothing); Dispose does the same.</summary>
		public void Stop()
		{
			if (m_bStopped)
				return;
			m_bStopped = true;
			m_app.StopAsync().GetAwaiter().GetResult();
			((IDisposable) m_app).Dispose();
		}

		public void Dispose()
		{
			Stop();
		}

		public static void Main(string[] args)
		{
			using (var host = Start(args, null, null))
			{
				Console.WriteLine("Readings service stand-in: " + host.ServiceUrl);
				host.m_app.WaitForShutdown();
			}
		}

		private ReadingsServiceHost(WebApplication app, ReadingsData data)
		{
			m_app = app;
			Data = data;
			ServiceUrl = new UriBuilder(app.Urls.First()) { Host = "localhost", Path = "/ReadingsWcfService.svc" }.Uri.ToString();
		}

		private static ReadingsServiceHost Start(string[] args, string strDataPath, string strCertFolder)
		{
			var builder = WebApplication.CreateBuilder(args.Append("--hostBuilder:reloadConfigOnChange=false").ToArray());
			if (builder.Configuration["urls"] == null)
				builder.WebHost.UseUrls("https://localhost:8443");
			strCertFolder = strCertFolder ?? builder.Configuration["certs"] ?? FindCertFolder();
			var cert = X509Certificate2.CreateFromPemFile(Path.Combine(strCertFolder, "localhost.pem"), Path.Combine(strCertFolder, "localhost.key"));
			cert = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null); // Windows' TLS wants a stored key
			builder.WebHost.ConfigureKestrel(options => options.ConfigureHttpsDefaults(https => https.ServerCertificate = cert));
			builder.Logging.AddFilter("Microsoft", LogLevel.Warning);

			var data = ReadingsData.Load(strDataPath ?? builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "readings-data.json"));
			var app = builder.Build();
			app.MapPost("/ReadingsWcfService.svc", context => HandleSoap(context, data));
			app.MapGet("/client/{name}", (string name) => name == data.LatestClient.InstallerName ? Results.Bytes(data.LatestClient.Installer, "application/octet-stream") :
				name == "release-notes.html" ? Results.Content(data.LatestClient.ReleaseNotes, "text/html") : Results.NotFound());
			app.StartAsync().GetAwaiter().GetResult();
			return new ReadingsServiceHost(app, data);
		}

		private static string FindCertFolder()
		{
			foreach (var strStart in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
			{
				for (var dir = new DirectoryInfo(strStart); dir != null; dir = dir.Parent)
				{
					if (File.Exists(Path.Combine(dir.FullName, ".certs", "localhost.pem")))
						return Path.Combine(dir.FullName, ".certs");
				}
			}
			// a build output outside the repository (--artifacts-path): the folder SSL_CERT_DIR trusts
			foreach (var strDir in (Environment.GetEnvironmentVariable("SSL_CERT_DIR") ?? "").Split(':'))
			{
				if (strDir.Length != 0 && File.Exists(Path.Combine(strDir, "localhost.pem")) && File.Exists(Path.Combine(strDir, "localhost.key")))
					return strDir;
			}
			throw new FileNotFoundException("No .certs/localhost.pem found: run stubs/ReadingsService/make-cert.sh");
		}

		private static async Task HandleSoap(HttpContext context, ReadingsData data)
		{
			var stream = new MemoryStream();
			await context.Request.Body.CopyToAsync(stream);
			stream.Position = 0;
			var envelope = XDocument.Load(stream).Root;
			var token = envelope.Element(s_nsSoap + "Header")?.Element(s_nsSecurity + "Security")?.Element(s_nsSecurity + "UsernameToken");
			var elemOperation = envelope.Element(s_nsSoap + "Body")?.Elements().FirstOrDefault();
			// Picks the operation by the local name of the body's first element and ignores the
			// SOAPAction header, unlike WCF, which by default dispatches on the message action.
			var method = elemOperation?.Name.Namespace == s_nsTempUri ? typeof(IReadingsWcfService).GetMethod(elemOperation.Name.LocalName) : null;

			UserData user;
			object objResult = null;
			string strFault = null;
			lock (data)
			{
				user = data.FindUser((string) token?.Element(s_nsSecurity + "Username"), (string) token?.Element(s_nsSecurity + "Password"));
				if (user == null)
					strFault = "The security token could not be authenticated or authorized.";
				else if (method == null)
					strFault = "Unknown operation " + elemOperation?.Name;
				else
				{
					var aobjArgs = method.GetParameters().Select(param => elemOperation.Element(s_nsTempUri + param.Name) is XElement elem ?
						new DataContractSerializer(param.ParameterType, param.Name, s_nsTempUri.NamespaceName).ReadObject(elem.CreateReader()) : null).ToArray();
					try
					{
						objResult = method.Invoke(new ReadingsWcfService(data, user, context.Request.Scheme + "://" + context.Request.Host), aobjArgs);
					}
					catch (TargetInvocationException e)
					{
						strFault = e.InnerException.Message;
					}
				}
			}

			// A bad user name or password gets a fault without the security header, which the client reports as
			// MessageSecurityException; every other reply carries a timestamp, without which the client refuses it.
			var output = new MemoryStream();
			using (var writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
			{
				writer.WriteStartElement("s", "Envelope", s_nsSoap.NamespaceName);
				writer.WriteAttributeString("xmlns", "o", null, s_nsSecurity.NamespaceName);
				writer.WriteAttributeString("xmlns", "u", null, c_strUtilityNamespace);
				if (user != null)
				{
					var dtNow = DateTime.UtcNow;
					writer.WriteStartElement("s", "Header", s_nsSoap.NamespaceName);
					writer.WriteStartElement("Security", s_nsSecurity.NamespaceName);
					writer.WriteAttributeString("mustUnderstand", s_nsSoap.NamespaceName, "1");
					writer.WriteStartElement("Timestamp", c_strUtilityNamespace);
					writer.WriteAttributeString("Id", c_strUtilityNamespace, "_0");
					writer.WriteElementString("Created", c_strUtilityNamespace, dtNow.ToString(c_strTimeFormat));
					writer.WriteElementString("Expires", c_strUtilityNamespace, dtNow.AddMinutes(5).ToString(c_strTimeFormat));
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
				}
				writer.WriteStartElement("s", "Body", s_nsSoap.NamespaceName);
				if (strFault != null)
				{
					writer.WriteStartElement("s", "Fault", s_nsSoap.NamespaceName);
					writer.WriteElementString("faultcode", user == null ? "o:FailedAuthentication" : "s:Client");
					writer.WriteElementString("faultstring", strFault);
					writer.WriteEndElement();
				}
				else
				{
					writer.WriteStartElement(method.Name + "Response", s_nsTempUri.NamespaceName);
					if (method.ReturnType != typeof(void))
						new DataContractSerializer(method.ReturnType, method.Name + "Result", s_nsTempUri.NamespaceName).WriteObject(writer, objResult);
					writer.WriteEndElement();
				}
				writer.WriteEndDocument();
			}
			context.Response.StatusCode = strFault != null ? 500 : 200;
			context.Response.ContentType = "text/xml; charset=utf-8";
			await context.Response.Body.WriteAsync(output.ToArray());
		}

		private const string c_strUtilityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
		private const string c_strTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";
		private static readonly XNamespace s_nsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
		private static readonly XNamespace s_nsSecurity = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
		private static readonly XNamespace s_nsTempUri = "http://tempuri.org/";

		private readonly WebApplication m_app;
		private bool m_bStopped;
	}
}
