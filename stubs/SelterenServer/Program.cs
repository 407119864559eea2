// SelterenServer: a stand-in for the Selteren Server, for development and tests of DorriTor.
// It is NOT the real server. It serves only the HTTPS calls that DorriTor makes,
// on 127.0.0.1:443 with a self-signed certificate made at start, keeps domains, users, groups,
// policies and avatars in memory from the requests it gets, and loads history and media (and, if
// given, domains, users, groups and policies) from the XML data file named on its command line
// (shape in DataFile.cs). Nothing is saved: every start begins from the data file again.
//
//     SelterenServer [data.xml]          (binds port 443: run it as root or administrator)
//
// It calls UseWindowsService(), so it can be registered as the Windows service SelterenServer.

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace SelterenServer
{
	public static class Program
	{
		const string	c_serviceName	= "SelterenServer";
		const int		c_port			= 443;

		public static int Main(string[] a_args)
		{
			Store		l_store = new Store();
			if (a_args.Length > 0)
			{
				// Resolved before the host starts: a service does not run in the caller's folder.
				string	l_path = Path.GetFullPath(a_args[0]);
				try
				{
					l_store.Load(l_path);
				}
				catch (Exception l_exception)
				{
					Console.Error.WriteLine("SelterenServer: cannot load " + l_path + ": " + l_exception.Message);
					return 1;
				}
			}

			// The command line is the data file, not host settings, so it is not handed to the
			// builder. The content root is the program's folder, as a service has it.
			WebApplicationBuilder	l_builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
			l_builder.Host.UseWindowsService(a_options => a_options.ServiceName = c_serviceName);
			l_builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

			X509Certificate2		l_certificate = CreateCertificate();
			l_builder.WebHost.ConfigureKestrel(a_options =>
			{
				// User.cs sends a new avatar as Base64 in the query string of a GET. 1 MiB is also
				// Kestrel's request buffer, which a request line may not exceed.
				a_options.Limits.MaxRequestLineSize = 1024 * 1024;
				a_options.Limits.MaxRequestHeadersTotalSize = 1024 * 1024;
				// HTTP/1.1 only, as WebClient speaks it (and HTTP/2's header limits are smaller).
				a_options.Listen(IPAddress.Loopback, c_port, a_listen =>
				{
					a_listen.Protocols = HttpProtocols.Http1;
					a_listen.UseHttps(l_certificate);
				});
			});

			WebApplication			l_app = l_builder.Build();
			MapEndpoints(l_app, l_store);
			l_app.Run();
			return 0;
		}

		/// <summary>
		/// The console accepts any certificate from 127.0.0.1 (Certificate.InitiateSSLTrust). The
		/// PFX round trip gives Kestrel a certificate whose private key it can use on Linux.
		/// </summary>
		static X509Certificate2 CreateCertificate()
		{
			using RSA					l_key = RSA.Create(2048);
			CertificateRequest			l_request = new CertificateRequest("CN=127.0.0.1", l_key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			SubjectAlternativeNameBuilder	l_names = new SubjectAlternativeNameBuilder();
			l_names.AddIpAddress(IPAddress.Loopback);
			l_names.AddDnsName("localhost");
			l_request.CertificateExtensions.Add(l_names.Build());
			l_request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
			l_request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
			l_request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

			DateTimeOffset				l_now = DateTimeOffset.UtcNow;
			using X509Certificate2		l_certificate = l_request.CreateSelfSigned(l_now.AddDays(-1), l_now.AddYears(1));
			return X509CertificateLoader.LoadPkcs12(l_certificate.Export(X509ContentType.Pfx), null);
		}

		/// <summary>
		/// One route per path; the method (real, or ?method=PUT / ?method=DELETE) picks the call.
		/// </summary>
		static void MapEndpoints(WebApplication a_app, Store a_store)
		{
			Map(a_app, "/domains/", a_request => a_request.Method switch
			{
				"GET"		=> Reply(a_store.Domains()),
				"PUT"		=> Reply(a_store.PutDomain(a_request)),
				_			=> throw NotAllowed(a_request)
			});
			Map(a_app, "/users/", a_request => a_request.Method switch
			{
				"GET"		=> Reply(a_store.Users(a_request)),
				"POST"		=> Reply(a_store.AddUser(a_request)),
				"PUT"		=> Reply(a_store.ChangeUser(a_request)),
				_			=> throw NotAllowed(a_request)
			});
			Map(a_app, "/groups/", a_request => a_request.Method switch
			{
				"GET"		=> Reply(a_store.Groups(a_request)),
				"POST"		=> Reply(a_store.AddGroup(a_request)),
				"PUT"		=> Reply(a_store.ChangeGroup(a_request)),
				"DELETE"	=> Reply(a_store.DeleteGroup(a_request)),
				_			=> throw NotAllowed(a_request)
			});
			Map(a_app, "/policies/", a_request => a_request.Method switch
			{
				"GET"		=> Reply(a_store.Policies(a_request)),
				"POST"		=> Reply(a_store.AddPolicy(a_request)),
				"PUT"		=> Reply(a_store.ChangePolicy(a_request)),
				"DELETE"	=> Reply(a_store.DeletePolicy(a_request)),
				_			=> throw NotAllowed(a_request)
			});
			Map(a_app, "/history/", a_request => a_request.Method switch
			{
				"GET" when a_request.Get("conversation") == null	=> Reply(a_store.Conversations(a_request)),
				"GET"												=> Reply(a_store.Messages(a_request)),
				"DELETE" when a_request.Get("conversation") == null	=> Reply(a_store.DeleteHistory(a_request)),
				"DELETE" when a_request.Get("data") == null			=> Reply(a_store.DeleteConversation(a_request)),
				"DELETE"											=> Reply(a_store.DeleteMessage(a_request)),
				_													=> throw NotAllowed(a_request)
			});
			Map(a_app, "/media/", a_request => a_request.Method switch
			{
				"GET" when a_request.Get("im") == null	=> File(a_store.MediaFile(a_request)),
				"GET"									=> Reply(a_store.Media(a_request)),
				"DELETE"								=> Reply(a_store.DeleteMedia(a_request)),
				_										=> throw NotAllowed(a_request)
			});
			Map(a_app, "/avatars/", a_request => a_request.Method switch
			{
				"GET"		=> File(a_store.Avatar(a_request)),
				_			=> throw NotAllowed(a_request)
			});
		}

		static void Map(WebApplication a_app, string a_path, Func<ApiRequest, IResult> a_handler)
		{
			a_app.Map(a_path, async (HttpContext a_context) =>
			{
				try
				{
					return a_handler(await ApiRequest.ReadAsync(a_context.Request));
				}
				catch (ApiException l_exception)
				{
					// The console tells failure from the status alone (WebClient throws).
					return Results.Text(l_exception.Message + "\n", "text/plain; charset=utf-8", null, l_exception.Status);
				}
			});
		}

		/// <summary>
		/// Every reply is &lt;response&gt;...&lt;/response&gt;, UTF-8 without a byte order mark (the
		/// console decodes the bytes itself before XmlDocument.LoadXml).
		/// </summary>
		static IResult Reply(IEnumerable<XElement> a_elements)
		{
			XElement	l_response = new XElement("response", a_elements);
			return Results.Text(l_response.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
		}

		static IResult Reply(XElement a_element)
		{
			return Reply(new[] { a_element });
		}

		static IResult File(StoredFile a_file)
		{
			return Results.Bytes(a_file.Content, a_file.ContentType);
		}

		static ApiException NotAllowed(ApiRequest a_request)
		{
			return new ApiException(405, "method " + a_request.Method + " not served here");
		}
	}
}
