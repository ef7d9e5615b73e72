// Stand-in for the portal web server that WelraTor talks to. It serves a folder as the portal's web root,
// answers the ping of a portal and the SOAP 1.1 operations of io.asmx that WelraTor calls, and can ask for
// Basic credentials on every GET. Written from WelraTor's own requests.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Nortavex.Stubs
{
    public class PortalServer
    {
        const string ServiceNamespace = "http://nortavex.com/BW2WebAppService/";
        const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        readonly HttpListener m_Listener = new HttpListener();
        readonly string m_Root;
        readonly string m_User;
        readonly string m_Password;

        /// <param name="root">the folder served as the web root</param>
        /// <param name="prefix">where to listen, such as http://*:8089/</param>
        /// <param name="user">with a password: the Basic credentials that every GET must carry</param>
        public PortalServer(string root, string prefix, string user = null, string password = null)
        {
            m_Root = Path.GetFullPath(root);
            m_Listener.Prefixes.Add(prefix);
            m_User = user;
            m_Password = password;
        }

        /// <summary>
        /// Usage: PortalServer.exe ROOT [PREFIX [USER PASSWORD]]
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: PortalServer.exe ROOT [PREFIX [USER PASSWORD]]");
                return 2;
            }
            string prefix = args.Length > 1 ? args[1] : "http://*:8089/";
            new PortalServer(args[0], prefix, args.Length > 3 ? args[2] : null, args.Length > 3 ? args[3] : null).Start();
            Console.WriteLine("Serving {0} on {1}", args[0], prefix);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            m_Listener.Start();
            new Thread(() =>
            {
                while (m_Listener.IsListening)
                {
                    try
                    {
                        var context = m_Listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (HttpListenerException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            int status;
            try
            {
                // WelraTor asks for "//download/..." and "//io.asmx": a run of slashes counts as one
                string path = Regex.Replace(Uri.UnescapeDataString(request.Url.AbsolutePath), "/+", "/");
                if (request.HttpMethod == "POST" && string.Compare(path, "/io.asmx", true) == 0)
                {
                    status = HandleSoap(request, response);
                }
                else if (!IsAuthorized(request))
                {
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"Portal\"");
                    status = Send(response, 401, null, null);
                }
                else if (string.Compare(path, "/ping.bw2", true) == 0)
                {
                    string portal = request.QueryString["portal"] ?? "";
                    status = Send(response, Directory.Exists(Path.Combine(m_Root, "Data/Objects/" + portal)) ? 200 : 404, null, null);
                }
                else
                {
                    status = HandleGet(request, response, path);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                status = Send(response, 500, null, null);
            }
            Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.RawUrl, status);
        }

        bool IsAuthorized(HttpListenerRequest request)
        {
            if (string.IsNullOrEmpty(m_User))
                return true;
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(m_User + ":" + m_Password));
            return request.Headers["Authorization"] == expected;
        }

        static int Send(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            if (contentType != null)
                response.ContentType = contentType;
            if (body != null)
            {
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
            return status;
        }

        int HandleGet(HttpListenerRequest request, HttpListenerResponse response, string path)
        {
            string file = Path.Combine(m_Root, path.TrimStart('/'));
            if (!File.Exists(file))
                return Send(response, 404, null, null);

            DateTime lastWrite = File.GetLastWriteTimeUtc(file);
            lastWrite = lastWrite.AddTicks(-(lastWrite.Ticks % TimeSpan.TicksPerSecond)); // HTTP dates have whole seconds
            DateTime since;
            string ifModifiedSince = request.Headers["If-Modified-Since"];
            if (ifModifiedSince != null && DateTime.TryParse(ifModifiedSince, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out since) && lastWrite <= since)
                return Send(response, 304, null, null);

            string contentType;
            switch (Path.GetExtension(file).ToLower())
            {
                case ".xml": contentType = "text/xml"; break;
                case ".gif": contentType = "image/gif"; break;
                case ".htm":
                case ".html": contentType = "text/html"; break;
                default: contentType = "application/octet-stream"; break;
            }
            response.AddHeader("Last-Modified", lastWrite.ToString("R"));
            return Send(response, 200, contentType, File.ReadAllBytes(file));
        }

        int HandleSoap(HttpListenerRequest request, HttpListenerResponse response)
        {
            var doc = new XmlDocument();
            doc.Load(request.InputStream);
            var body = (XmlElement)doc.GetElementsByTagName("Body", SoapNamespace)[0];
            var call = body.ChildNodes.OfType<XmlElement>().First();
            Func<XmlElement, string, string> argument = (parent, name) => parent[name, ServiceNamespace] == null ? null : parent[name, ServiceNamespace].InnerText;

            switch (call.LocalName)
            {
                case "DownloadFile":
                    {
                        string file = Path.Combine(m_Root, argument(call, "filename").TrimStart('/'));
                        if (!File.Exists(file))
                            return Send(response, 404, null, null);
                        DateTime given = XmlConvert.ToDateTime(argument(call, "lastWriteTime"), XmlDateTimeSerializationMode.RoundtripKind);
                        given = given.Kind == DateTimeKind.Local ? given.ToUniversalTime() : DateTime.SpecifyKind(given, DateTimeKind.Utc);
                        DateTime lastWrite = File.GetLastWriteTimeUtc(file);
                        if (lastWrite <= given)
                            return Send(response, 304, null, null);
                        return SendSoap(response, 200, "DownloadFileResponse", w =>
                        {
                            w.WriteElementString("DownloadFileResult", ServiceNamespace, Convert.ToBase64String(File.ReadAllBytes(file)));
                            w.WriteElementString("lastWriteTime", ServiceNamespace, XmlConvert.ToString(lastWrite, XmlDateTimeSerializationMode.Utc));
                        });
                    }
                case "DownloadFileDataPrepare":
                    {
                        string portal = argument(call, "portalGuid");
                        string folder = Path.Combine(m_Root, "Data/Objects/" + portal + "/Assemblies");
                        if (!Directory.Exists(folder))
                            return SendFault(response, "Portal " + portal + " is not known on this server.");
                        return SendSoap(response, 200, "DownloadFileDataPrepareResponse", w =>
                        {
                            w.WriteStartElement("DownloadFileDataPrepareResult", ServiceNamespace);
                            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                            {
                                w.WriteStartElement("DownloadFileInfo", ServiceNamespace);
                                w.WriteElementString("Filename", ServiceNamespace, "/Data/Objects/" + portal + "/Assemblies" + file.Substring(folder.Length).Replace('\\', '/'));
                                w.WriteElementString("Version", ServiceNamespace, Version(File.ReadAllBytes(file)));
                                w.WriteElementString("CompressionMode", ServiceNamespace, "0");
                                w.WriteEndElement();
                            }
                            w.WriteEndElement();
                        });
                    }
                case "DownloadFileData":
                    {
                        string portal = argument(call, "portalGuid");
                        var info = call["info", ServiceNamespace];
                        string filename = argument(info, "Filename");
                        string file = Path.Combine(m_Root, filename.TrimStart('/'));
                        if (!filename.StartsWith("/Data/Objects/" + portal + "/Assemblies/", StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                            return SendFault(response, "File " + filename + " is not known on this server.");
                        byte[] data = File.ReadAllBytes(file);
                        if (argument(info, "Version") == Version(data))
                            return SendSoap(response, 200, "DownloadFileDataResponse", w => { });
                        if (argument(info, "CompressionMode") == "1")
                        {
                            var packed = new MemoryStream();
                            using (var gzip = new GZipStream(packed, CompressionMode.Compress))
                            {
                                gzip.Write(data, 0, data.Length);
                            }
                            data = packed.ToArray();
                        }
                        return SendSoap(response, 200, "DownloadFileDataResponse", w => w.WriteElementString("DownloadFileDataResult", ServiceNamespace, Convert.ToBase64String(data)));
                    }
                default:
                    return SendFault(response, "Unknown operation " + call.LocalName);
            }
        }

        static string Version(byte[] content)
        {
            using (var sha = SHA1.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "");
            }
        }

        static int SendFault(HttpListenerResponse response, string message)
        {
            return SendSoap(response, 500, null, w =>
            {
                w.WriteStartElement("soap", "Fault", SoapNamespace);
                w.WriteElementString("faultcode", "soap:Server");
                w.WriteElementString("faultstring", message);
                w.WriteElementString("detail", "");
                w.WriteEndElement();
            });
        }

        // the SOAP envelope around the response element of an operation (or around a fault, where that is null)
        static int SendSoap(HttpListenerResponse response, int status, string responseElement, Action<XmlWriter> writeContent)
        {
            var buffer = new MemoryStream();
            using (var w = XmlWriter.Create(buffer, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                w.WriteStartElement("soap", "Envelope", SoapNamespace);
                w.WriteStartElement("soap", "Body", SoapNamespace);
                if (responseElement != null)
                    w.WriteStartElement(responseElement, ServiceNamespace);
                writeContent(w);
                if (responseElement != null)
                    w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return Send(response, status, "text/xml; charset=utf-8", buffer.ToArray());
        }
    }
}
