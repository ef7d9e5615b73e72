using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web.Services.Protocols;
using System.Windows.Forms;

namespace Nortavex.Startup
{
	internal class Utils
	{
		private static bool isTraceSourceConfigured;

		private static TraceSource ts = new TraceSource("Nortavex.StartUp");

		public static TraceSource StartUpTraceSource
		{
			get
			{
				if (!isTraceSourceConfigured)
				{
					lock (typeof(Utils))
					{
						if (!isTraceSourceConfigured)
						{
							ConfigureTraceSource();
						}
					}
				}
				return ts;
			}
		}

		private static void ConfigureTraceSource()
		{
			isTraceSourceConfigured = true;
			string path = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data"), "Tracer");
			AssertPathExists(path);
			string text = System.IO.Path.Combine(path, "startup.log");
			if (System.IO.File.Exists(text) && System.IO.File.GetLastWriteTime(text).CompareTo(DateTime.Today) < 0)
			{
				System.IO.File.Delete(text);
			}
			Trace.AutoFlush = true;
			ts.Listeners.Clear();
			TextWriterTraceListener listener = new TextWriterTraceListener(text)
			{
				TraceOutputOptions = TraceOptions.DateTime
			};
			ts.Listeners.Add(listener);
			ts.Switch.Level = SourceLevels.All;
		}

		public static void AssertPathExists(string path, bool isFilePath = false)
		{
			if (isFilePath)
			{
				FileInfo fileInfo = new FileInfo(path);
				if (!fileInfo.Directory.Exists)
				{
					fileInfo.Directory.Create();
				}
			}
			else if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
		}
	}
	public class WebAppServiceConnection
	{
		private bool m_UseProxy;

		private string m_ProxyUrl;

		private Credentials m_Credentials;

		public bool UserProxy
		{
			get
			{
				return m_UseProxy;
			}
			set
			{
				m_UseProxy = value;
			}
		}

		public string ProxyUrl
		{
			get
			{
				return m_ProxyUrl;
			}
			set
			{
				m_ProxyUrl = value;
			}
		}

		public Credentials Credentials
		{
			get
			{
				return m_Credentials;
			}
			set
			{
				m_Credentials = value;
			}
		}

		public event EventHandler<System.ComponentModel.ProgressChangedEventArgs> ProgressChanged;

		private void OnProgressChanged(int percent, string text)
		{
			System.Threading.Interlocked.CompareExchange(ref this.ProgressChanged, null, null)?.Invoke(this, new System.ComponentModel.ProgressChangedEventArgs(percent, Translations.GetCaption(text)));
		}

		private bool ResolveDNS(HttpWebRequest w)
		{
			bool result = true;
			System.Uri requestUri = w.RequestUri;
			if (requestUri.HostNameType != UriHostNameType.IPv4 && requestUri.HostNameType != UriHostNameType.IPv6 && !m_htres.ContainsKey(requestUri.Host))
			{
				DateTime now = DateTime.Now;
				string text = "";
				try
				{
					IPAddress[] addressList = Dns.GetHostEntry(requestUri.Host).AddressList;
					foreach (IPAddress iPAddress in addressList)
					{
						text = text + iPAddress.ToString() + " ";
					}
					m_htres[requestUri.Host] = text;
				}
				catch (Exception ex)
				{
					text = "Resolve error for " + requestUri.Host + ": " + ex.Message;
					result = false;
				}
				DateTime now2 = DateTime.Now;
				Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "DNS Preresolve " + requestUri.Host + " results: " + text + " in " + now2.Subtract(now).TotalMilliseconds.ToString("0.000") + " ms");
			}
			return result;
		}

		private void SetProxy(HttpWebRequest req)
		{
			if (m_UseProxy)
			{
				WebProxy webProxy = null;
				if (!string.IsNullOrEmpty(m_ProxyUrl))
				{
					webProxy = new WebProxy(m_ProxyUrl);
				}
				if (webProxy != null && webProxy.Address != null && !webProxy.IsBypassed(req.RequestUri))
				{
					req.Proxy = webProxy;
					req.Proxy.Credentials = m_Credentials.GetCredentials();
				}
				else if (string.IsNullOrEmpty(m_ProxyUrl) && req.Proxy != null)
				{
					req.Proxy.Credentials = m_Credentials.GetCredentials();
				}
			}
			if (req.Proxy != null && req.Proxy.Credentials is CredentialCache)
			{
				System.Uri proxy = req.Proxy.GetProxy(req.RequestUri);
				try
				{
					if (((CredentialCache)req.Proxy.Credentials).GetCredential(proxy, "NTLM") == null)
					{
						((CredentialCache)req.Proxy.Credentials).Add(proxy, "NTLM", CredentialCache.DefaultCredentials.GetCredential(proxy, "NTLM"));
					}
				}
				catch
				{
				}
			}
			req.Credentials = m_Credentials.GetCredentials();
			req.PreAuthenticate = true;
			req.Pipelined = false;
		}

		private int m_addTimeout = 10;

		private HttpWebResponse GetResponse(HttpWebRequest req, int Timeout = 5000, int TotalTimeout = 10000, bool interactive = true, bool autofailover = false)
		{
			DateTime dateTime = DateTime.Now;
			req.ServicePoint.ConnectionLimit = 10;
			try
			{
				if (!ResolveDNS(req))
				{
					throw new BW2DNSException(new ArgumentException(req.RequestUri.Host));
				}
				if (req.Method == "GET")
				{
					SetProxy(req);
				}
				req.Timeout = Math.Min(Timeout + m_addTimeout, TotalTimeout);
				return (HttpWebResponse)req.GetResponse();
			}
			catch (WebException ex)
			{
				if (ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.NameResolutionFailure)
				{
					throw new BW2ConnectFailedException(ex);
				}
				if (ex.Status == WebExceptionStatus.Timeout)
				{
					m_addTimeout += Timeout / 2;
					if (autofailover && (m_addTimeout >= TotalTimeout || DateTime.Now.Subtract(dateTime).TotalMilliseconds > (double)TotalTimeout))
					{
						throw new BW2ConnectFailedException(ex);
					}
					if (DateTime.Now.Subtract(dateTime).TotalMilliseconds > (double)TotalTimeout)
					{
						if (interactive)
						{
							if (System.Windows.Forms.MessageBox.Show(Translations.GetCaption("Server timed out.@LF Do you want to retry?"), Translations.GetCaption("Connection timed out"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation) == DialogResult.Cancel)
							{
								throw new BW2ConnectFailedCancelException(ex);
							}
						}
						else
						{
							throw new BW2ConnectFailedException(ex);
						}
					}
					Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 1, "Timeout: retry");
					throw new BW2Exception("retry");
				}
				if (ex.Status == WebExceptionStatus.ProtocolError && ex.Response != null)
				{
					HttpWebResponse httpWebResponse = (HttpWebResponse)ex.Response;
					try
					{
						if (httpWebResponse.StatusCode == HttpStatusCode.Unauthorized)
						{
							string text = httpWebResponse.Headers["WWW-Authenticate"];
							if (!string.IsNullOrEmpty(text))
							{
								int num = text.ToLower().IndexOf(" realm=");
								string authType = text;
								string text2 = Translations.GetCaption("Authentication");
								if (num >= 0)
								{
									authType = text.Substring(0, num);
									text2 = text.Substring(num + 7).Trim('"');
								}
								if (m_Credentials.PromptForUserCredentials(httpWebResponse.ResponseUri, authType, text2))
								{
									throw new BW2Exception("retry");
								}
							}
						}
						else if (httpWebResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
						{
							Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Proxy Authentication Required");
							string[] allKeys = httpWebResponse.Headers.AllKeys;
							foreach (string text3 in allKeys)
							{
								Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Header." + text3 + "=" + httpWebResponse.Headers[text3]);
							}
							try
							{
								Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, httpWebResponse.ResponseUri.ToString());
								Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, req.Proxy.GetProxy(httpWebResponse.ResponseUri).ToString());
							}
							catch
							{
							}
							string text4 = httpWebResponse.Headers["Proxy-Authenticate"];
							if (!string.IsNullOrEmpty(text4))
							{
								int num2 = text4.ToLower().IndexOf(" realm=");
								string authType2 = text4;
								string text5 = Translations.GetCaption("Proxy Authentication");
								if (num2 >= 0)
								{
									authType2 = text4.Substring(0, num2);
									text5 = text4.Substring(num2 + 7).Trim('"');
								}
								if (m_Credentials.PromptForUserCredentials(req.Proxy.GetProxy(httpWebResponse.ResponseUri), authType2, text5))
								{
									throw new BW2Exception("retry");
								}
							}
						}
						else if (httpWebResponse.StatusCode == HttpStatusCode.InternalServerError)
						{
							Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "WebException: {0}", ex.Message);
							throw new BW2ConnectFailedException(null);
						}
					}
					finally
					{
						httpWebResponse.Close();
					}
				}
				Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "WebException: {0}", ex.Message);
				throw;
			}
			catch (IOException ex2)
			{
				throw new BW2ConnectFailedException(ex2);
			}
		}

		internal void DownloadFile(PortalInfo portal, string filename)
		{
			if (!string.IsNullOrEmpty(portal.CurrentURL))
			{
				DownloadFile(portal.CurrentURL + filename, Application.StartupPath + filename, "");
				return;
			}
			throw new WebException("Download not configured", WebExceptionStatus.ProtocolError);
		}

		internal bool DownloadFile(string remoteFilename, string localFilename, string localExtension = "", object tstamp = null, int timeout = 0, bool interactive = true)
		{
			HttpWebResponse httpWebResponse = null;
			string text = "";
			if (remoteFilename.EndsWith(".exe", StringComparison.CurrentCultureIgnoreCase))
			{
				text = remoteFilename.Substring(0, remoteFilename.Length - 4) + ".e_x_e_";
			}
			try
			{
				remoteFilename = remoteFilename.Replace("\\", "/");
				Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Downloading " + remoteFilename + " -> " + localFilename + localExtension);
				while (true)
				{
					httpWebResponse = null;
					HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(remoteFilename);
					if (timeout == 0)
					{
						httpWebRequest.Timeout = 5000;
					}
					else
					{
						httpWebRequest.Timeout = timeout;
					}
					try
					{
						httpWebRequest.Headers.Add("Pragma", "no-cache");
					}
					catch
					{
					}
					if (tstamp != null)
					{
						httpWebRequest.IfModifiedSince = Convert.ToDateTime(tstamp);
					}
					else
					{
						try
						{
							httpWebRequest.IfModifiedSince = File.GetLastWriteTime(localFilename);
						}
						catch
						{
						}
					}
					httpWebRequest.UserAgent = "BW2Startup";
					httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
					try
					{
						httpWebResponse = ((timeout <= 0) ? GetResponse(httpWebRequest, 5000, 10000) : GetResponse(httpWebRequest, timeout, timeout, interactive, autofailover: true));
					}
					catch (BW2Exception ex)
					{
						if (!(ex.Message == "retry"))
						{
							throw;
						}
						httpWebResponse = null;
					}
					catch (WebException ex2)
					{
						httpWebResponse = (ex2.Response as HttpWebResponse);
						if (httpWebResponse != null && httpWebResponse.StatusCode != HttpStatusCode.NotModified && ((httpWebResponse.StatusCode != HttpStatusCode.Forbidden && httpWebResponse.StatusCode != HttpStatusCode.NotFound) || string.IsNullOrEmpty(text)))
						{
							httpWebResponse = null;
						}
						if (httpWebResponse == null)
						{
							throw;
						}
					}
					if (httpWebResponse == null)
					{
						continue;
					}
					if (httpWebResponse.StatusCode == HttpStatusCode.NotModified)
					{
						if (!string.IsNullOrEmpty(localExtension))
						{
							if (File.Exists(localFilename + localExtension))
							{
								File.Delete(localFilename + localExtension);
							}
							File.Copy(localFilename, localFilename + localExtension);
						}
						Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "NotModified: " + remoteFilename + " -> " + localFilename + localExtension);
						try
						{
							httpWebResponse.Close();
							httpWebResponse = null;
						}
						catch
						{
						}
						return false;
					}
					if (httpWebResponse.StatusCode != HttpStatusCode.OK)
					{
						try
						{
							httpWebResponse.Close();
							httpWebResponse = null;
						}
						catch
						{
						}
						if (string.IsNullOrEmpty(text))
						{
							throw new WebException("Download failed", WebExceptionStatus.ProtocolError);
						}
						remoteFilename = text;
						text = "";
					}
					else
					{
						if (tstamp == null || httpWebResponse.LastModified.Ticks <= 0L || !(Convert.ToDateTime(tstamp) >= httpWebResponse.LastModified))
						{
							break;
						}
						Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Unchanged, response ignoring: " + remoteFilename + " -> " + localFilename + localExtension + " " + httpWebResponse.LastModified + " older than local " + Convert.ToDateTime(tstamp));
						try
						{
							httpWebResponse.Close();
							httpWebResponse = null;
						}
						catch
						{
						}
						return false;
					}
				}
				if (string.Compare(httpWebResponse.ContentType, "text/html", ignoreCase: true) == 0)
				{
					string text2 = localFilename + localExtension;
					int num = text2.LastIndexOf(".");
					text2 = ((num >= 0) ? text2.Substring(num) : "");
					if (string.Compare(text2, ".htm", ignoreCase: true) != 0 && string.Compare(text2, ".html", ignoreCase: true) != 0)
					{
						Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Received error page (HTML) instead of file content for: " + remoteFilename);
						string text3 = Application.StartupPath + "\\ErrorPage.html";
						FileStream fileStream = new FileStream(text3, FileMode.Create, FileAccess.Write, FileShare.None);
						Stream responseStream = httpWebResponse.GetResponseStream();
						BufferedStream bufferedStream = new BufferedStream(responseStream);
						int num2 = Convert.ToInt32(httpWebResponse.ContentLength);
						byte[] array = new byte[16384];
						try
						{
							int num3 = 0;
							while (num3 < num2 || num2 == -1)
							{
								int num4 = bufferedStream.Read(array, 0, Math.Min(Convert.ToInt32((num2 == -1) ? array.Length : (num2 - num3)), 1024));
								if (num4 == 0)
								{
									break;
								}
								fileStream.Write(array, 0, num4);
								num3 += num4;
							}
						}
						finally
						{
							bufferedStream.Close();
							responseStream.Close();
							fileStream.Close();
						}
						System.Text.Encoding encoding = System.Text.Encoding.Default;
						try
						{
							encoding = System.Text.Encoding.GetEncoding(httpWebResponse.CharacterSet);
						}
						catch
						{
						}
						StreamReader streamReader = new StreamReader(text3, encoding);
						string text4 = "";
						try
						{
							text4 = streamReader.ReadToEnd();
						}
						finally
						{
							streamReader.Close();
						}
						switch (httpWebResponse.ContentEncoding.ToLower())
						{
						case "quoted-printable":
						case "quoted printable":
						case "quoted/printable":
						case "quotedprintable":
							text4 = TextConversions.QuotedPrintableDecode(text4);
							break;
						case "base64":
							text4 = TextConversions.Base64Decode(text4);
							break;
						}
						text4 = text4.Replace("</p>", "<br></p>");
						string text6 = TextConversions.ExtractTextFromHTML(text4);
						Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, text6.Substring(0, Math.Min(text6.Length, 2000)));
						string text5 = Translations.GetCaption("A network component returned an error page instead of the requested file content.");
						new ErrorPage
						{
							ErrorMessage = text5,
							ErrorText = text6,
							LinkFilename = text3
						}.ShowDialog();
						throw new WebException("A network component returned an error page instead of the requested file content.", WebExceptionStatus.ConnectFailure);
					}
				}
				string text7 = "/" + localFilename;
				text7 = text7.Substring(text7.LastIndexOfAny("\\/".ToCharArray()) + 1);
				Utils.AssertPathExists(localFilename, isFilePath: true);
				FileStream fileStream2 = new FileStream(localFilename + localExtension + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None);
				Stream responseStream2 = httpWebResponse.GetResponseStream();
				BufferedStream bufferedStream2 = new BufferedStream(responseStream2);
				int num5 = Convert.ToInt32(httpWebResponse.ContentLength);
				byte[] array2 = new byte[16384];
				try
				{
					int num6 = 0;
					while (num6 < num5 || num5 == -1)
					{
						if (num5 > 64000)
						{
							OnProgressChanged((int)(Convert.ToDouble(num6) / (double)num5 * 100.0), text7);
						}
						int num7 = bufferedStream2.Read(array2, 0, Math.Min(Convert.ToInt32((num5 == -1) ? array2.Length : (num5 - num6)), 1024));
						if (num7 == 0)
						{
							break;
						}
						fileStream2.Write(array2, 0, num7);
						num6 += num7;
					}
				}
				finally
				{
					bufferedStream2.Close();
					responseStream2.Close();
					fileStream2.Close();
				}
				File.SetLastWriteTime(localFilename + localExtension + ".tmp", httpWebResponse.LastModified);
				FileInfo fileInfo = new FileInfo(localFilename + localExtension);
				if (fileInfo.Exists)
				{
					fileInfo.Attributes &= ~FileAttributes.ReadOnly;
					fileInfo.Delete();
				}
				File.Move(localFilename + localExtension + ".tmp", localFilename + localExtension);
				try
				{
					httpWebResponse.Close();
					httpWebResponse = null;
				}
				catch
				{
				}
			}
			catch (WebException)
			{
				Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Web exception: " + remoteFilename + " -> " + localFilename + localExtension);
				throw;
			}
			catch (Exception ex3)
			{
				Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Error while downloading " + remoteFilename + " -> " + localFilename + localExtension + ": {0}", ex3);
				throw;
			}
			finally
			{
				if (httpWebResponse != null)
				{
					try
					{
						httpWebResponse.Close();
						httpWebResponse = null;
					}
					catch
					{
					}
				}
			}
			return true;
		}

		private Hashtable m_htres = new Hashtable();

		public void Test(PortalInfo portal)
		{
			this.Test(portal, "ping.bw2?action=PING&portal=" + portal.PortalGuid);
		}

		public void Test(PortalInfo portalinfo, string filename)
		{
			if (portalinfo == null)
			{
				throw new ArgumentNullException("Test connection method requires a PortalInfo object");
			}
			while (true)
			{
				try
				{
					HttpWebRequest httpWebRequest = null;
					httpWebRequest = (HttpWebRequest)WebRequest.Create(portalinfo.CurrentURL + filename);
					httpWebRequest.Pipelined = false;
					httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;
					GetResponse(httpWebRequest, 1000, 3000, true, true).Close();
					Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Testing: (OK) " + portalinfo.CurrentURL + filename);
				}
				catch (BW2Exception)
				{
					continue;
				}
				catch (BW2ConnectFailedCancelException)
				{
					throw;
				}
				catch (BW2ConnectFailedException)
				{
					System.Threading.Thread.Sleep(500);
					if (!portalinfo.Failover())
					{
						throw;
					}
					continue;
				}
				catch (WebException ex)
				{
					if (ex.Response != null)
					{
						HttpWebResponse httpWebResponse = (HttpWebResponse)ex.Response;
						if (httpWebResponse.StatusCode == HttpStatusCode.Forbidden)
						{
							break;
						}
						if (httpWebResponse.StatusCode == HttpStatusCode.NotFound)
						{
							string text = portalinfo.Name + " (" + portalinfo.PortalGuid + ")";
							Utils.StartUpTraceSource.TraceEvent(TraceEventType.Warning, 1, "Portal not found:" + text);
							System.Windows.Forms.MessageBox.Show(Translations.GetCaption("Portal not found on server.") + "\r\n" + text);
							break;
						}
					}
					throw;
				}
				break;
			}
		}

		public string DownloadUpdatePortalXml(string uri)
		{
			uri = uri.TrimEnd("/".ToCharArray());
			uri = uri.TrimEnd("\\".ToCharArray());
			string result = null;
			for (int i = 1; i <= 2; i++)
			{
				try
				{
					while (true)
					{
						try
						{
							string text = System.IO.Path.Combine(Application.StartupPath, "Remote_Portals_1.xml");
							DownloadFile(uri + "/download/Update_Portals.xml", text, "", null, 3000 + (i - 1) * 5000, interactive: false);
							return text;
						}
						catch (BW2Exception ex)
						{
							if (ex.Message != "retry")
							{
								throw;
							}
						}
					}
				}
				catch (WebException ex2)
				{
					HttpWebResponse httpWebResponse = ex2.Response as HttpWebResponse;
					if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.NotFound)
					{
						break;
					}
					Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Error while downloading Update_Portals.xml: {0}", ex2.Message);
				}
				catch (BW2ConnectFailedCancelException ex3)
				{
					Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Connect failed (cancel) while downloading Update_Portals.xml: {0}", ex3.Message);
					break;
				}
				catch (BW2ConnectFailedException ex4)
				{
					Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Connect failed while downloading Update_Portals.xml: {0}", ex4.Message);
					throw;
				}
				catch (Exception ex5)
				{
					Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Unexpected error while downloading Update_Portals.xmlL: {0}", ex5);
					break;
				}
			}
			return result;
		}
	}
}
