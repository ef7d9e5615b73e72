/*
 * Downloads files over HTTP and checks that a portal answers, writing diagnostics to a per-day log
 * file. Utils lazily attaches a file listener to one shared TraceSource, and every message in this
 * code goes through StartUpTraceSource. WebAppServiceConnection keeps proxy settings and
 * credentials; DownloadFile and Test build HttpWebRequests and hand them to GetResponse, which
 * pre-resolves the host, applies proxy and credentials to GET requests, and turns failures into
 * exceptions the callers react to. A BW2Exception with the message "retry" makes a caller loop and
 * send a fresh request, while connect failures end in failover or in giving up. Each connection
 * instance keeps a cache of resolved hosts and a timeout allowance that grows across calls.
 */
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
		/// <summary>
		/// Set as the first step of ConfigureTraceSource, so configuration runs at most once per
		/// process even if a later step throws.
		/// </summary>
		private static bool isTraceSourceConfigured;

		/// <summary>
		/// Created with no file listener; callers should use StartUpTraceSource so the listener is
		/// attached before the first event.
		/// </summary>
		private static TraceSource ts = new TraceSource("Nortavex.StartUp");

		public static TraceSource StartUpTraceSource
		{
			get
			{
				// Double-checked: the unlocked test skips the lock once configured, and the test
				// inside the lock stops two threads from both configuring.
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
			// Log folder is Data\Tracer under the directory that holds the executing assembly.
			string path = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data"), "Tracer");
			AssertPathExists(path);
			string logFile = System.IO.Path.Combine(path, "startup.log");
			// Keeps only today's log: a file last written before midnight today is deleted,
			// otherwise the new listener appends to the existing file.
			if (System.IO.File.Exists(logFile) && System.IO.File.GetLastWriteTime(logFile).CompareTo(DateTime.Today) < 0)
			{
				System.IO.File.Delete(logFile);
			}
			// With AutoFlush on, each traced event is flushed to the file at once, so the log
			// survives a crash.
			Trace.AutoFlush = true;
			// Removes any listener the source already had, such as the default one, so output goes
			// only to the file.
			ts.Listeners.Clear();
			TextWriterTraceListener listener = new TextWriterTraceListener(logFile)
			{
				TraceOutputOptions = TraceOptions.DateTime
			};
			ts.Listeners.Add(listener);
			// All lets every event type through, Information and Verbose included.
			ts.Switch.Level = SourceLevels.All;
		}

		/// <summary>
		/// Creates a missing folder; with isFilePath the path names a file and its parent is
		/// created, e.g. C:\app\lib\x.dll creates C:\app\lib, intermediate folders included.
		/// </summary>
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

		/// <summary>
		/// Must be set before any GET request is sent, because SetProxy calls GetCredentials on it
		/// every time.
		/// </summary>
		private Credentials m_Credentials;

		public bool UseProxy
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

		/// <summary>
		/// Raised only while downloading a body of known length over 64000 bytes, with the
		/// percentage and the translated file name.
		/// </summary>
		public event EventHandler<System.ComponentModel.ProgressChangedEventArgs> ProgressChanged;

		/// <summary>
		/// Handlers receive the text after Translations.GetCaption; with no subscribers nothing
		/// happens.
		/// </summary>
		private void OnProgressChanged(int percent, string text)
		{
			ProgressChanged?.Invoke(this, new System.ComponentModel.ProgressChangedEventArgs(percent, Translations.GetCaption(text)));
		}

		/// <summary>
		/// Returns false only when a lookup fails. Literal IP hosts and hosts already in
		/// m_ResolvedHosts are skipped and return true. A success stores the addresses as one
		/// string, each followed by a space (two addresses give "a1 a2 "). Each lookup is logged
		/// with its duration.
		/// </summary>
		private bool ResolveDNS(HttpWebRequest w)
		{
			bool result = true;
			System.Uri requestUri = w.RequestUri;
			if (requestUri.HostNameType != UriHostNameType.IPv4 && requestUri.HostNameType != UriHostNameType.IPv6 && !m_ResolvedHosts.ContainsKey(requestUri.Host))
			{
				DateTime start = DateTime.Now;
				string resolution = "";
				try
				{
					foreach (IPAddress address in Dns.GetHostEntry(requestUri.Host).AddressList)
					{
						resolution = resolution + address.ToString() + " ";
					}
					// Only successful lookups are cached, so a failed host is looked up again on
					// the next request.
					m_ResolvedHosts[requestUri.Host] = resolution;
				}
				catch (Exception ex)
				{
					resolution = "Resolve error for " + requestUri.Host + ": " + ex.Message;
					result = false;
				}
				Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "DNS Preresolve " + requestUri.Host + " results: " + resolution + " in " + DateTime.Now.Subtract(start).TotalMilliseconds.ToString("0.000") + " ms");
			}
			return result;
		}

		private void SetProxy(HttpWebRequest req)
		{
			if (m_UseProxy)
			{
				WebProxy webProxy = null;
				// With no ProxyUrl the request keeps the proxy it was created with and only
				// credentials are attached to it.
				if (!string.IsNullOrEmpty(m_ProxyUrl))
				{
					webProxy = new WebProxy(m_ProxyUrl);
				}
				// The explicit proxy is used only when it has an address and the request URI is
				// not on its bypass list; a bypassed request keeps its current proxy and gets no
				// proxy credentials here.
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
			// When the proxy credentials are a CredentialCache with no NTLM entry for the proxy
			// URI, the logged-on user's NTLM credential is added; any exception from the lookup or
			// Add is ignored.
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
			// PreAuthenticate makes later requests to the same URI send credentials without
			// waiting for a challenge; Pipelined off sends one request at a time per connection.
			req.Credentials = m_Credentials.GetCredentials();
			req.PreAuthenticate = true;
			req.Pipelined = false;
		}

		/// <summary>
		/// Milliseconds added to each request's timeout. It grows by half of Timeout after every
		/// timeout and never shrinks for this instance, so later requests wait longer, up to
		/// TotalTimeout.
		/// </summary>
		private int m_addTimeout = 10;

		/// <summary>
		/// Returns the response on success and otherwise always throws. DNS, connect and IO
		/// failures become BW2ConnectFailedException. A timeout, or a 401 or 407 the user answers
		/// with credentials, throws BW2Exception "retry" so the caller sends a new request. Other
		/// web errors rethrow the original WebException.
		/// </summary>
		private HttpWebResponse GetResponse(HttpWebRequest req, int Timeout = 5000, int TotalTimeout = 10000, bool interactive = true, bool autofailover = false)
		{
			DateTime start = DateTime.Now;
			// Lets up to ten connections to the same host and port be open at once.
			req.ServicePoint.ConnectionLimit = 10;
			try
			{
				if (!ResolveDNS(req))
				{
					// A failed lookup is reported before any connection is tried, with the host
					// name as the inner exception's message.
					throw new BW2DNSException(new ArgumentException(req.RequestUri.Host));
				}
				if (req.Method == "GET")
				{
					SetProxy(req);
				}
				// Example: Timeout 5000, TotalTimeout 10000 and an allowance of 10 give 5010 ms;
				// after one timeout 7510; after two the allowance is 5010, giving 10010, capped at
				// 10000.
				req.Timeout = Math.Min(Timeout + m_addTimeout, TotalTimeout);
				return (HttpWebResponse)req.GetResponse();
			}
			catch (WebException ex)
			{
				// Refused, dropped and unresolvable connections are reported as connect failures,
				// which Test answers with failover.
				if (ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.NameResolutionFailure)
				{
					throw new BW2ConnectFailedException(ex);
				}
				// With autofailover, Test's 1000 and 3000 ms and a fresh allowance of 10 give up
				// on the sixth timeout, when the allowance reaches 3010. Without it, once this
				// attempt has run past TotalTimeout an interactive caller is asked Retry or Cancel
				// and a non-interactive one fails; otherwise the caller is told to retry.
				if (ex.Status == WebExceptionStatus.Timeout)
				{
					m_addTimeout += Timeout / 2;
					if (autofailover && (m_addTimeout >= TotalTimeout || DateTime.Now.Subtract(start).TotalMilliseconds > TotalTimeout))
					{
						throw new BW2ConnectFailedException(ex);
					}
					if (DateTime.Now.Subtract(start).TotalMilliseconds > TotalTimeout)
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
				// The response on a protocol error is closed in the finally block whatever branch
				// is taken; any case not turned into a new exception falls through to log and
				// rethrow.
				if (ex.Status == WebExceptionStatus.ProtocolError && ex.Response != null)
				{
					HttpWebResponse httpWebResponse = (HttpWebResponse)ex.Response;
					try
					{
						if (httpWebResponse.StatusCode == HttpStatusCode.Unauthorized)
						{
							string authenticate = httpWebResponse.Headers["WWW-Authenticate"];
							if (!string.IsNullOrEmpty(authenticate))
							{
								// Splits the challenge at " realm=": 'Basic realm="Files"' gives
								// type "Basic" and realm "Files", with 7 being the length of "
								// realm=". Without a realm the whole header is the type and a
								// translated caption is the realm.
								int realmIndex = authenticate.ToLower().IndexOf(" realm=");
								string authType = authenticate;
								string realm = Translations.GetCaption("Authentication");
								if (realmIndex >= 0)
								{
									authType = authenticate.Substring(0, realmIndex);
									realm = authenticate.Substring(realmIndex + 7).Trim('"');
								}
								// Retries only when the prompt returns true; otherwise the
								// original WebException is rethrown below.
								if (m_Credentials.PromptForUserCredentials(httpWebResponse.ResponseUri, authType, realm))
								{
									throw new BW2Exception("retry");
								}
							}
						}
						else if (httpWebResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
						{
							// Logs every response header and the proxy URI to help diagnose proxy
							// authentication problems.
							Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Proxy Authentication Required");
							foreach (string header in httpWebResponse.Headers.AllKeys)
							{
								Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Header." + header + "=" + httpWebResponse.Headers[header]);
							}
							try
							{
								Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, httpWebResponse.ResponseUri.ToString());
								Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, req.Proxy.GetProxy(httpWebResponse.ResponseUri).ToString());
							}
							catch
							{
							}
							string authenticate = httpWebResponse.Headers["Proxy-Authenticate"];
							if (!string.IsNullOrEmpty(authenticate))
							{
								int realmIndex = authenticate.ToLower().IndexOf(" realm=");
								string authType = authenticate;
								string realm = Translations.GetCaption("Proxy Authentication");
								if (realmIndex >= 0)
								{
									authType = authenticate.Substring(0, realmIndex);
									realm = authenticate.Substring(realmIndex + 7).Trim('"');
								}
								// Credentials are requested for the proxy's URI, not for the
								// server's.
								if (m_Credentials.PromptForUserCredentials(req.Proxy.GetProxy(httpWebResponse.ResponseUri), authType, realm))
								{
									throw new BW2Exception("retry");
								}
							}
						}
						else if (httpWebResponse.StatusCode == HttpStatusCode.InternalServerError)
						{
							Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "WebException: {0}", ex.Message);
							// A server error counts as a connect failure, so Test fails over to
							// another server.
							throw new BW2ConnectFailedException(null);
						}
					}
					finally
					{
						httpWebResponse.Close();
					}
				}
				Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "WebException: {0}", ex.Message);
				// 403, 404, 304 and unanswered 401 or 407 responses reach callers as the original
				// exception, so they can read its status code.
				throw;
			}
			catch (IOException ex)
			{
				throw new BW2ConnectFailedException(ex);
			}
		}

		/// <summary>
		/// filename is appended unchanged to both CurrentURL and Application.StartupPath, so any
		/// separator has to come from those strings or from filename; an empty CurrentURL means
		/// downloads are not set up.
		/// </summary>
		internal void DownloadFile(PortalInfo portal, string filename)
		{
			if (!string.IsNullOrEmpty(portal.CurrentURL))
			{
				DownloadFile(portal.CurrentURL + filename, Application.StartupPath + filename, "");
				return;
			}
			throw new WebException("Download not configured", WebExceptionStatus.ProtocolError);
		}

		/// <summary>
		/// Returns true when a new copy was written to localFilename + localExtension. Returns
		/// false when the server reports no change or the copy is not newer than tstamp. Without
		/// tstamp, If-Modified-Since comes from localFilename itself, not from the file with the
		/// extension. A 403 or 404 for an .exe is retried once under an alternate name.
		/// </summary>
		internal bool DownloadFile(string remoteFilename, string localFilename, string localExtension = "", object tstamp = null, int timeout = 0, bool interactive = true)
		{
			HttpWebResponse httpWebResponse = null;
			string alternateFilename = "";
			if (remoteFilename.EndsWith(".exe", StringComparison.CurrentCultureIgnoreCase))
			{
				alternateFilename = remoteFilename.Substring(0, remoteFilename.Length - 4) + ".e_x_e_";
			}
			try
			{
				// Backslashes in Windows-style relative paths are turned into URL separators.
				remoteFilename = remoteFilename.Replace("\\", "/");
				Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Downloading " + remoteFilename + " -> " + localFilename + localExtension);
				while (true)
				{
					// Each pass builds a new request, since an HttpWebRequest can't be sent twice;
					// a "retry" leaves the response null and loops.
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
					// A missing local file yields a very early placeholder time rather than an
					// exception, so the server sends the full file.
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
						// No timeout means 5000/10000 ms and a dialog on long timeouts; a positive
						// timeout is both the per-request and total limit, with autofailover, so
						// timeouts end in a connect failure without a dialog.
						httpWebResponse = ((timeout <= 0) ? GetResponse(httpWebRequest, 5000, 10000) : GetResponse(httpWebRequest, timeout, timeout, interactive, autofailover: true));
					}
					catch (BW2Exception ex)
					{
						if (ex.Message != "retry")
						{
							throw;
						}
						httpWebResponse = null;
					}
					catch (WebException ex)
					{
						httpWebResponse = ex.Response as HttpWebResponse;
						// The error response is kept only for 304, or for 403/404 while an
						// alternate name is still untried; any other error is rethrown.
						if (httpWebResponse != null && httpWebResponse.StatusCode != HttpStatusCode.NotModified && ((httpWebResponse.StatusCode != HttpStatusCode.Forbidden && httpWebResponse.StatusCode != HttpStatusCode.NotFound) || string.IsNullOrEmpty(alternateFilename)))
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
						// Copies the unchanged local file to the extended name, so the caller
						// finds the file there either way.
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
					// Only a 403 or 404 with an alternate name reaches here; the name is used once
					// and cleared, so a second failure throws.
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
						if (string.IsNullOrEmpty(alternateFilename))
						{
							throw new WebException("Download failed", WebExceptionStatus.ProtocolError);
						}
						remoteFilename = alternateFilename;
						alternateFilename = "";
					}
					else
					{
						// Writes the body unless tstamp is given and the server's Last-Modified is
						// set and not newer; e.g. tstamp 10:00 and Last-Modified 09:00 return
						// false.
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
				// Only a Content-Type equal to "text/html", ignoring case, matches; a value
				// carrying parameters does not.
				if (string.Compare(httpWebResponse.ContentType, "text/html", ignoreCase: true) == 0)
				{
					string extension = localFilename + localExtension;
					int dot = extension.LastIndexOf(".");
					// Example: C:\app\help.htm gives ".htm"; a name with no dot gives "".
					extension = dot >= 0 ? extension.Substring(dot) : "";
					if (string.Compare(extension, ".htm", ignoreCase: true) != 0 && string.Compare(extension, ".html", ignoreCase: true) != 0)
					{
						Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Received error page (HTML) instead of file content for: " + remoteFilename);
						string errorPageFile = Application.StartupPath + "\\ErrorPage.html";
						FileStream fileStream = new FileStream(errorPageFile, FileMode.Create, FileAccess.Write, FileShare.None);
						Stream responseStream = httpWebResponse.GetResponseStream();
						BufferedStream bufferedStream = new BufferedStream(responseStream);
						int contentLength = Convert.ToInt32(httpWebResponse.ContentLength);
						byte[] buffer = new byte[16384];
						try
						{
							int received = 0;
							// A length of -1 means unknown, so reading goes on until the stream
							// ends. Each read takes at most 1024 bytes: 2500 bytes arrive as 1024,
							// 1024 and 452.
							while (received < contentLength || contentLength == -1)
							{
								int read = bufferedStream.Read(buffer, 0, Math.Min(contentLength == -1 ? buffer.Length : contentLength - received, 1024));
								if (read == 0)
								{
									break;
								}
								fileStream.Write(buffer, 0, read);
								received += read;
							}
						}
						finally
						{
							bufferedStream.Close();
							responseStream.Close();
							fileStream.Close();
						}
						// Falls back to the system default encoding when the response's character
						// set can't be resolved.
						System.Text.Encoding encoding = System.Text.Encoding.Default;
						try
						{
							encoding = System.Text.Encoding.GetEncoding(httpWebResponse.CharacterSet);
						}
						catch
						{
						}
						StreamReader streamReader = new StreamReader(errorPageFile, encoding);
						string page = "";
						try
						{
							page = streamReader.ReadToEnd();
						}
						finally
						{
							streamReader.Close();
						}
						// Quoted-printable and base64 bodies are decoded before text extraction;
						// any other encoding is left as read.
						switch (httpWebResponse.ContentEncoding.ToLower())
						{
						case "quoted-printable":
						case "quoted printable":
						case "quoted/printable":
						case "quotedprintable":
							page = TextConversions.QuotedPrintableDecode(page);
							break;
						case "base64":
							page = TextConversions.Base64Decode(page);
							break;
						}
						// Gives each paragraph a trailing line break tag before the text is
						// extracted.
						page = page.Replace("</p>", "<br></p>");
						string pageText = TextConversions.ExtractTextFromHTML(page);
						// Only the first 2000 characters of the page text are logged.
						Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, pageText.Substring(0, Math.Min(pageText.Length, 2000)));
						new ErrorPage
						{
							ErrorMessage = Translations.GetCaption("A network component returned an error page instead of the requested file content."),
							ErrorText = pageText,
							LinkFilename = errorPageFile
						}.ShowDialog();
						throw new WebException("A network component returned an error page instead of the requested file content.", WebExceptionStatus.ConnectFailure);
					}
				}
				// The leading "/" ensures a separator is always found: C:\app\lib\x.dll and x.dll
				// both give "x.dll", used as the progress caption.
				string fileName = "/" + localFilename;
				fileName = fileName.Substring(fileName.LastIndexOfAny("\\/".ToCharArray()) + 1);
				Utils.AssertPathExists(localFilename, isFilePath: true);
				// The body goes to a .tmp file first, so an interrupted download leaves the
				// previous file in place until the move below.
				FileStream tempFileStream = new FileStream(localFilename + localExtension + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None);
				Stream downloadStream = httpWebResponse.GetResponseStream();
				BufferedStream bufferedDownloadStream = new BufferedStream(downloadStream);
				int downloadLength = Convert.ToInt32(httpWebResponse.ContentLength);
				byte[] downloadBuffer = new byte[16384];
				try
				{
					int received = 0;
					while (received < downloadLength || downloadLength == -1)
					{
						if (downloadLength > 64000)
						{
							// Percent uses the bytes received before this read, so 50000 of 100000
							// reports 50 and the last report is below 100.
							OnProgressChanged((int)(Convert.ToDouble(received) / downloadLength * 100.0), fileName);
						}
						int read = bufferedDownloadStream.Read(downloadBuffer, 0, Math.Min(downloadLength == -1 ? downloadBuffer.Length : downloadLength - received, 1024));
						if (read == 0)
						{
							break;
						}
						tempFileStream.Write(downloadBuffer, 0, read);
						received += read;
					}
				}
				finally
				{
					bufferedDownloadStream.Close();
					downloadStream.Close();
					tempFileStream.Close();
				}
				// Stamping the server's Last-Modified on the file lets the next If-Modified-Since,
				// read from the file's time, match the server.
				File.SetLastWriteTime(localFilename + localExtension + ".tmp", httpWebResponse.LastModified);
				FileInfo fileInfo = new FileInfo(localFilename + localExtension);
				if (fileInfo.Exists)
				{
					// A read-only flag would make the delete throw, so it is cleared first.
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
			catch (Exception ex)
			{
				Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Error while downloading " + remoteFilename + " -> " + localFilename + localExtension + ": {0}", ex);
				throw;
			}
			finally
			{
				// Closes a response still open after an exception; closing errors are ignored.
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

		/// <summary>
		/// Maps each resolved host name to its address string; checked only by ResolveDNS to avoid
		/// repeat lookups.
		/// </summary>
		private Hashtable m_ResolvedHosts = new Hashtable();

		public void Test(PortalInfo portal)
		{
			// Pings the portal by its PortalGuid through a fixed query path.
			this.Test(portal, "ping.bw2?action=PING&portal=" + portal.PortalGuid);
		}

		/// <summary>
		/// Loops until the portal answers. A "retry" resends at once; a connect failure waits 500
		/// ms, then retries while Failover returns true and rethrows once it returns false. A 403
		/// counts as reachable. A 404 shows a message and returns. Cancel and other web errors
		/// propagate.
		/// </summary>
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
					HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(portalinfo.CurrentURL + filename);
					httpWebRequest.Pipelined = false;
					httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;
					// Short limits with autofailover make a dead server fail fast; only the status
					// matters, so the response is closed unread.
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
							string portalName = portalinfo.Name + " (" + portalinfo.PortalGuid + ")";
							Utils.StartUpTraceSource.TraceEvent(TraceEventType.Warning, 1, "Portal not found:" + portalName);
							System.Windows.Forms.MessageBox.Show(Translations.GetCaption("Portal not found on server.") + "\r\n" + portalName);
							break;
						}
					}
					throw;
				}
				break;
			}
		}

		/// <summary>
		/// Returns the local path Remote_Portals_1.xml in the startup folder when the download
		/// succeeds, including when the server reports no change. Returns null on a 404, a cancel,
		/// an unexpected error, or two failed WebException attempts. A connect failure propagates.
		/// </summary>
		public string DownloadUpdatePortalXml(string uri)
		{
			uri = uri.TrimEnd("/".ToCharArray());
			uri = uri.TrimEnd("\\".ToCharArray());
			for (int i = 1; i <= 2; i++)
			{
				try
				{
					while (true)
					{
						try
						{
							string localFile = System.IO.Path.Combine(Application.StartupPath, "Remote_Portals_1.xml");
							// The first attempt allows 3000 ms and the second 8000 ms, with no
							// dialogs.
							DownloadFile(uri + "/download/Update_Portals.xml", localFile, "", null, 3000 + (i - 1) * 5000, interactive: false);
							return localFile;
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
				catch (WebException ex)
				{
					HttpWebResponse httpWebResponse = ex.Response as HttpWebResponse;
					if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.NotFound)
					{
						break;
					}
					Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Error while downloading Update_Portals.xml: {0}", ex.Message);
				}
				catch (BW2ConnectFailedCancelException ex)
				{
					Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Connect failed (cancel) while downloading Update_Portals.xml: {0}", ex.Message);
					break;
				}
				catch (BW2ConnectFailedException ex)
				{
					Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Connect failed while downloading Update_Portals.xml: {0}", ex.Message);
					throw;
				}
				catch (Exception ex)
				{
					Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Unexpected error while downloading Update_Portals.xmlL: {0}", ex);
					break;
				}
			}
			return null;
		}
	}
}
