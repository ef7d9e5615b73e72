/*
 * Drives a login dialog that lets the user pick a portal, sign in, and launch the client
 * executable that belongs to that portal. Choosing a portal in the drop-down runs
 * DropDownPortal_SelectedIndexChanged, which fails over through the portal's URLs, merges any
 * updated portal XML, tests the connection and shows a cached or freshly downloaded logo. OK turns
 * the password into an encrypted hex token, then ProceedLogin checks for a startup update, updates
 * the portal's assemblies and passes control to StartPrimeClient, which starts the client and
 * kills this process. The m_busy flag is shared by the selection and login handlers so that
 * neither runs while the other is in progress. m_refreshingPI keeps selection handling quiet while
 * RefreshPortalInfo rebuilds the list. Load order matters: credentials, portal list, history,
 * captions, Init, then a startup update check.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Drawing;
using System.Resources;
using System.Web.Services.Protocols;
using System.Security.Cryptography;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Collections;
using Microsoft.Win32;
using Nortavex.Startup.Security;
using Microsoft.VisualBasic;

namespace Nortavex.Startup
{
	public class LoginForm : System.Windows.Forms.Form
	{
		#region Data

		private System.Windows.Forms.Button ButtonOK;
		private PictureBox picLogo;
		private TextBox TextBoxUsername;
		private TextBox TextBoxPassword;
		private ComboBox DropDownPortal;
		private ProgressBar ProgressBarDownload;
		private Label LabelProgress;
		private Label LabelUsername;
		private Label LabelPassword;
		private Label LabelPortal;
		private Button ButtonExit;
		private MenuItem MenuItem1;
		private MenuItem MenuItem6;
		private ContextMenu ContextMenu1;
		private MenuItem MenuItem7;
		private MenuItem MenuItemClearCache;
		private MenuItem MenuItemAddPortals;
		private MenuItem MenuItemRemovePortal;
		private MenuItem MenuItemShowLog;
		private MenuItem MenuItemInfo;
		private MenuItem MenuItem9;

		/// <summary>
		/// Web service proxy handed to ClientDownloader for the startup update check and the
		/// assembly download; the constructor sets it up once.
		/// </summary>
		private WebAppService.BW2WebAppService ws = null;

		private PortalConfigurations m_PortalConfigurations = null;
		private WebAppServiceConnection m_Connection = null;

		/// <summary>
		/// Designer resource logo, kept so it can be restored whenever no portal logo loads; it is
		/// never disposed when the picture box image is swapped.
		/// </summary>
		private Image m_startupImage;

		private StartUpArguments m_Arguments;
		/// <summary>
		/// URLs whose update portal XML has already been downloaded in this session, so later
		/// selections of the same portal skip that download.
		/// </summary>
		private HashSet<string> m_SkipUpdatePortalXmlURLs;

		/// <summary>
		/// Maps user names to history entries with case-insensitive keys; LoadHistory fills it and
		/// SaveHistory writes it back, and Init uses the value for a user as the portal to select.
		/// </summary>
		private Hashtable m_HistoryEntries = CollectionsUtil.CreateCaseInsensitiveHashtable();
		private string m_LastUser = "";

		private System.ComponentModel.IContainer components;
		/// <summary>
		/// True while the password box shows the integrated-security caption instead of a real
		/// password, so UpdateIntegratedSecurity knows to clear that caption.
		/// </summary>
		private bool m_pwdIsIS = false;
        /// <summary>
        /// Re-entrancy and deletion guard for username auto-complete: it is set while auto-complete
        /// writes the text and while Back, Clear or Delete is held down.
        /// </summary>
        private bool m_UsernameChanging = false;
		/// <summary>
		/// Set while a portal selection or a login is being processed; both handlers return at once
		/// if it is already set.
		/// </summary>
		private bool m_busy;

		#endregion

		#region Initialization
		
		public LoginForm(StartUpArguments args)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			//
			m_Arguments = args;
			// Filled by DropDownPortal_SelectedIndexChanged; it is empty at start, so every URL
			// gets one update attempt.
			m_SkipUpdatePortalXmlURLs = new HashSet<string>();

			// WebService initialization
            ws = new WebAppService.BW2WebAppService();
			// Standard SOAP client settings: accept compressed responses, send credentials with
			// the first request, and identify the caller with a fixed user agent string.
			ws.EnableDecompression = true;
			ws.PreAuthenticate = true;
			ws.UserAgent = "BW2Startup";
			
			// Store startup Image
			m_startupImage = picLogo.Image;

			// Create connection instance
			m_Connection = new WebAppServiceConnection();

			// Create startup configuration instance
			m_PortalConfigurations = new PortalConfigurations();
		}
		
		private void Startup_Error(PortalInfo portal)
		{
			// Relative path with forward slashes, appended directly to the startup path; the same
			// layout is used for the logo in DropDownPortal_SelectedIndexChanged.
			String prefix = "/Data/Objects/" + portal.PortalGuid;
			// set old startup logo
			if (File.Exists(Application.StartupPath + prefix + "/portal_logo.gif"))
			{
				try
				{
					picLogo.Image = ImageFromFile(Application.StartupPath + prefix + "/portal_logo.gif");
				}
				catch (Exception) 
				{
					// An unreadable cached logo is deleted so the next attempt does not fail on it
					// again; a failed delete is ignored.
					try 
					{
						File.Delete(Application.StartupPath + prefix + "/portal_logo.gif");
					}
					catch 
					{}
				}
			}

			// Enable ALL Input controls ...
			TextBoxUsername.Enabled = true;
			TextBoxPassword.Enabled = true;
			LabelUsername.Enabled = true;
			LabelPassword.Enabled = true;

			// Runs after the inputs are enabled, so an empty username disables the password box
			// again in integrated-security mode.
			UpdateIntegratedSecurity();
			
			// Brings the form back if the login path hid it.
			Show();

			// Undoes the m_busy flag and the disabled OK button that ButtonOK_Click left set
			// before the failed login.
			m_busy = false;
			ButtonOK.Enabled = true;
		}

		/// <summary>
		/// Returns the translation for key, or key itself if the translation lookup throws, so
		/// message boxes always get some text.
		/// </summary>
		private string GetCaption(string key)
		{
			try 
			{
				return Translations.GetCaption(key);
			}
			catch 
			{}
			return key;
		}
		#endregion

		#region Protected
		protected System.Drawing.Image ImageFromFile(String fn) 
		{
			// the image reads from its stream while it lives, so the stream stays open
			MemoryStream stream = new MemoryStream(File.ReadAllBytes(fn), false);
			return System.Drawing.Image.FromStream(stream);
		}
		#endregion
		
		#region Eventhandler
		
		#region ProgressChange on separate thread
		/// <summary>
		/// Progress events can come from a worker thread; Invoke runs SetProgress on the UI thread
		/// and waits for it, and a null UserState becomes empty text, which hides the label.
		/// </summary>
		private void HandleProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (this.InvokeRequired) 
			{
				this.Invoke(new MethodInvoker(delegate() { SetProgress(e.UserState != null ? e.UserState.ToString() : "", e.ProgressPercentage); }));
				return;
			}
			SetProgress(e.UserState != null ? e.UserState.ToString() : "", e.ProgressPercentage);
		}

		/// <summary>
		/// percent must be at most 100, because Maximum is 100 and ProgressBar.Value throws for
		/// larger values; zero or negative hides the bar, e.g. SetProgress("", -1) hides both bar
		/// and label.
		/// </summary>
		private void SetProgress(string text, int percent) 
		{
			// Do not show the progress-bar if it would cause its own display-size change ...
			if (percent <= 0) 
			{
				ProgressBarDownload.Visible = false;
			} else 
			{
				ProgressBarDownload.Maximum = 100;
				ProgressBarDownload.Value = percent;
				ProgressBarDownload.Visible = true;
			}

			if (string.IsNullOrEmpty(text)) 
			{
				LabelProgress.Visible = false;
			} else
			{
				LabelProgress.Text = text;
				LabelProgress.Visible = true;
			}

			// Pumps pending messages so the bar and label repaint while the caller keeps the UI
			// thread busy with downloads.
			Application.DoEvents();
		}
		#endregion

		/// <summary>
		/// Saves history even when the user quits without logging in; any failure there is
		/// swallowed so the process still exits with code 0.
		/// </summary>
		private void ButtonExit_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Save history entries ...
				History history = new History();
				history.SaveHistory(m_HistoryEntries, TextBoxUsername.Text, (DropDownPortal.SelectedItem as PortalInfo));

				Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Exiting startup process... (Exit button pressed)");
			}
			catch { }

			// Leave with errorlevel 0 ...
			Environment.Exit(0);
		}

		/// <summary>
		/// Auto-completes the username from history when the caret is at the end with no selection.
		/// Example: history key "jsmith", typed "js", caret at 2 gives text "jsmith" with
		/// characters 2 to 5 selected, so the next keystroke replaces the suggestion.
		/// </summary>
		private void TextBoxUsername_TextChanged(object sender, System.EventArgs e)
		{
			UpdateIntegratedSecurity();

			if (!m_UsernameChanging) 
			{
				// Setting Text below raises TextChanged again; the flag makes that nested call
				// skip auto-complete.
				m_UsernameChanging = true;
				try 
				{
					string sName = TextBoxUsername.Text;
					
					// Check if this is a known entry ...
					if (m_HistoryEntries.ContainsKey(sName)) return; 

					// Check if auto-complete is allowed ...
					if (TextBoxUsername.SelectionStart == sName.Length && TextBoxUsername.SelectionLength == 0) 
					{
						// Actually auto-complete entry with first matching entry ...
						foreach (DictionaryEntry HistoryEntry in m_HistoryEntries) 
						{
							// Keys containing a backslash (domain-qualified names) are never
							// offered, and the prefix match ignores case.
							if ((Convert.ToString(HistoryEntry.Key).IndexOf("\\") < 0) &&
								(Convert.ToString(HistoryEntry.Key).ToLower().StartsWith(sName.ToLower()))) 
							{
								TextBoxUsername.Text = Convert.ToString(HistoryEntry.Key);
								TextBoxUsername.Select(sName.Length, TextBoxUsername.Text.Length - sName.Length);
								break;
							}
						}
					}
				} 
				catch (Exception) { /* nothing to do */ } 
				finally 
				{
					m_UsernameChanging = false;
				}
			}
		}

		/// <summary>
		/// PasswordChar '\0' turns masking off so the caption is readable; the box is disabled
		/// because no password is used in this mode.
		/// </summary>
		private void SetIntegratedSecurity () 
		{
			TextBoxPassword.Text = GetCaption("Windows Integrated Security");
			m_pwdIsIS = true;
			TextBoxPassword.PasswordChar = '\0';
			TextBoxPassword.Enabled = false;
		}

		/// <summary>
		/// Called on every username change: an empty username switches to integrated security, and
		/// any other value restores a masked, editable password box, clearing it only if it still
		/// holds the caption.
		/// </summary>
		private void UpdateIntegratedSecurity() 
		{
			if (string.IsNullOrEmpty(TextBoxUsername.Text)) 
			{
				SetIntegratedSecurity();
				return;
			}
			
			if (m_pwdIsIS) 
			{
				TextBoxPassword.Text = "";
				m_pwdIsIS = false;
			}

			TextBoxPassword.PasswordChar = '*';
			TextBoxPassword.Enabled = true;
		}

		/// <summary>
		/// While a deleting key is held, TextChanged skips auto-complete; otherwise deleting the
		/// selected suggestion would bring it straight back.
		/// </summary>
		private void TextBoxUsername_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if ( e.KeyCode == Keys.Back || e.KeyCode == Keys.Clear || e.KeyCode == Keys.Delete)
				m_UsernameChanging = true;
		}

		private void TextBoxUsername_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			m_UsernameChanging = false;
		}
		/// <summary>
		/// True while RefreshPortalInfo rebuilds the drop-down, so the Clear and Add calls do not
		/// start connection tests.
		/// </summary>
		private bool m_refreshingPI = false;
        /// <summary>
        /// Last item the user kept selected, used to undo a pick of the "Add more portals..." entry
        /// when the dialog is cancelled.
        /// </summary>
        private object m_lastSelection;
		private void DropDownPortal_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (m_refreshingPI) return;

			if (m_busy) return;
			m_busy = true;
			try 
			{
				// The only string item is the "Add more portals..." entry that RefreshPortalInfo
				// appends; every other item is a PortalInfo.
				if (DropDownPortal.SelectedItem is string)
				{
					bool proceed = AddPortal();
					if (!proceed)
					{
						// Restoring the previous item raises this handler again, but m_busy is
						// still set, so that call returns at once.
						DropDownPortal.SelectedItem = m_lastSelection;
						return;
					}
				}

				m_lastSelection = DropDownPortal.SelectedItem;
				SetProgress("", -1);
				PortalInfo portalInfo = DropDownPortal.SelectedItem as PortalInfo;
				if (portalInfo == null) return;

				ButtonOK.Enabled = true;

				//
				SetProgress(portalInfo.Description, -1);
				portalInfo.Reconnect();
				// try a connection ..
				while (!string.IsNullOrEmpty(portalInfo.CurrentURL)) 
				{
					try 
					{
						bool isFirstStartupPortal = portalInfo.CurrentURL.TrimEnd('\\','/').ToLower() == Strings.LCase(m_PortalConfigurations.StartupURL).TrimEnd('\\','/') || portalInfo.PrimaryURL.TrimEnd('\\','/').ToLower() == Strings.LCase(m_PortalConfigurations.StartupURL).TrimEnd('\\','/');

						// try to download updated portal configuration from startup URL
						if (!m_SkipUpdatePortalXmlURLs.Contains(portalInfo.CurrentURL))
						{
							string tempPortalFile = null;
							try 
							{
								tempPortalFile = m_Connection.DownloadUpdatePortalXml(portalInfo.CurrentURL);
								// Recorded right after a download that did not throw, whether or
								// not a file came back, so this URL is not asked again in this
								// session.
								m_SkipUpdatePortalXmlURLs.Add(portalInfo.CurrentURL);
								if (!string.IsNullOrEmpty(tempPortalFile))
								{
									// Merges the downloaded XML; an empty result means no other
									// portal should be chosen, so the current portal's guid is
									// reselected after the list is rebuilt.
									string selectedGuid = m_PortalConfigurations.UpdateXML(tempPortalFile, true, isFirstStartupPortal);
									if (string.IsNullOrEmpty(selectedGuid)) 
									{
										selectedGuid = portalInfo.PortalGuid;
									}

									// RefreshPortalInfo replaces every item, so the matching entry
									// is found again by guid without regard to case; the nested
									// selection change returns early because m_busy is set.
									RefreshPortalInfo(selectedGuid);
									for (int i = 0; i < DropDownPortal.Items.Count; i ++)
									{
										var item = DropDownPortal.Items[i] as PortalInfo;
										if (item != null)
										{
											if (string.Compare(item.PortalGuid, selectedGuid, true) == 0)
											{
												DropDownPortal.SelectedIndex = i;
												break;
											}
										}
									}
									break;
								}
							} 
							finally 
							{
								if (!string.IsNullOrEmpty(tempPortalFile))
								{
									// The temporary XML file is removed whether the merge
									// succeeded or threw.
									File.Delete(tempPortalFile);
								}
							}
						}

						break;
					} 
					catch 
					{ /* ignore errors here. This is a test ... */ 
						// Any failure, including a failed merge, moves on to the next URL; when
						// none is left the loop ends and the logo step below runs on whatever URL
						// is current.
						if (!portalInfo.Failover())
							break;
					}
				}

				// Read again because a refresh above may have replaced the selected object.
				portalInfo = DropDownPortal.SelectedItem as PortalInfo;
				if (portalInfo == null) return;

				// filename: picLogo.Image.
				String fn = "/Data/Objects/" + portalInfo.PortalGuid + "/portal_logo.gif";
				// The previous portal logo is disposed to release its image, but the shared
				// startup image is kept for later fallbacks.
				if (picLogo.Image != null && picLogo.Image != m_startupImage) 
				{
					picLogo.Image.Dispose();
					picLogo.Image = null;
				}
			
				// Download portal logo in the file ...
				if (!string.IsNullOrEmpty(portalInfo.CurrentURL)) 
				{
					try 
					{
						// try a connection .. exception is cached by the InnerCatch
						m_Connection.Test(portalInfo);

						// if we got here we have a working startup connection. try to download the logo. else use offline cached one if avail
						try 
						{
							// Download errors for the logo are only traced; the cached copy on
							// disk, if any, is used below.
							m_Connection.DownloadFile(portalInfo, fn);
						} 
						catch (Exception ex) 
						{
							Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 1, "Startup logo: {0}", ex.Message);
						}

						SetProgress("", -1);
					} 
					catch (BW2ConnectFailedCancelException ex) 
					{
						Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "URL-Test: {0}", ex);
					} 
					catch (BW2ConnectFailedException ex) 
					{ 
						/* Inform user... no valid portal usable ... */ 
						Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "URL-Test; {0}", ex);
						// Only a failed connection test shows a message box; cancellations and
						// other errors are traced only.
						Interaction.MsgBox(portalInfo.Name + "    \r\n" + GetCaption("Connection failed") + ".   ", MsgBoxStyle.SystemModal | MsgBoxStyle.Critical, GetCaption("Connection failed"));
					}
					catch (Exception ex)
					{
						Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "URL-Test: {0}", ex);
					}
				}
				// Check if startup logo can be found ..
				if (File.Exists(Application.StartupPath + fn)) 
				{
					try 
					{
						picLogo.Image = ImageFromFile(Application.StartupPath + fn);
					} 
					catch (Exception) 
					{
						try 
						{
							File.Delete(Application.StartupPath + fn);
						}
						catch 
						{}
						// A file that exists but cannot be decoded is deleted and replaced on
						// screen by the startup image.
						picLogo.Image = m_startupImage;
					}
				}
				else 
				{ 
					picLogo.Image = m_startupImage;
				}
			} 
			catch (Exception ex) 
			{
				Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Startup portal changed: {0}", ex);
			}
			finally 
			{
				// Reset on every path, including the early returns above, because they all pass
				// through this finally.
				m_busy = false;
			}
		}

		/// <summary>
		/// Login entry point: m_busy and the disabled OK button block a second click until
		/// Startup_Error or the catch below resets them; on success the process exits and neither
		/// is reset.
		/// </summary>
		private void ButtonOK_Click(object sender, System.EventArgs e)
		{
			if (m_busy) return;
			m_busy = true;
			try 
			{
				ButtonOK.Enabled = false;

				// A direct cast: a selected "Add more portals..." string throws here and is
				// reported by the catch below.
				PortalInfo portal = (PortalInfo)DropDownPortal.SelectedItem;
				if (portal != null) 
				{
					String password = TextBoxPassword.Text;
					String username = TextBoxUsername.Text;

					// Password handling is different for any authentication method
					if (m_Arguments.StartUpUser == "IntegratedSecurity") 
					{
						// Using Windows NT to authenticate
						password = "";
						username = "";
					} 
					
					CryptoProvider crypto = new CryptoProvider();
					// Create MAC of Password
					Byte[] bPassword = crypto.GetMAC( crypto.GetMAC( password ), "pw" );
					int i = 0;
					// My MAC - Key and Salt
					String key = Environment.UserName.ToLower() + " " + Environment.MachineName.ToLower();
					long val = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond; // truncate to seconds
					val += 10 - val % 10; // make sure the salt value will not change for the next 10 seconds (usually also through midnight)
					// This assignment replaces the value computed above, so the key ends with the
					// ticks of today's local midnight and the same token is produced for the whole
					// calendar day.
					val = DateTime.Today.Ticks; // this is a change to strenghten the login through midnight
					key += " " + Convert.ToString(val);
					bPassword = crypto.Encrypt(bPassword, key, EncryptionMethod.RC2_128Bit, CompressionMethod.None, MessageAuthenticationMethod.SHA1);

					// Finally convert to hexadecimal ...
					password = "";
					// Hex-encodes each byte with two uppercase digits: Conversion.Hex gives no
					// leading zero, so byte 10 becomes "0" plus "A" = "0A", while byte 255 gives
					// "FF".
					for(i = 0; i <= bPassword.GetUpperBound(0); i++) 
					{
						if (bPassword[i] < 16) 
							password = password + "0";
						password = password + Conversion.Hex(bPassword[i]);
					}

					if (ProceedLogin(portal, username, password) == false) 
					{
						Startup_Error(portal);
					} 
					else 
					{
						// Finish startup process
						Utils.StartUpTraceSource.TraceEvent(TraceEventType.Warning, 1, "Exiting startup process...");
						Environment.Exit(0);
					}
				}
			} 
			catch (Exception ex) 
			{
				Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "Login: {0}", ex);
				// The exception message is used as a translation key; GetCaption shows it
				// unchanged if no translation exists.
				Interaction.MsgBox(GetCaption(ex.Message), MsgBoxStyle.SystemModal, GetCaption("Login"));
				Show();
				m_busy = false;
				ButtonOK.Enabled = true;
			}
		}

		/// <summary>
		/// Rebuilds the drop-down from the merged portal configuration and selects the portal with
		/// selectedGuid, if given. Sorted is on while adding, so Add returns each item's sorted
		/// position and the remembered index is moved down when an item lands at or before it.
		/// Example: selected item at 1, next item inserted at 0 makes the index 2.
		/// </summary>
		private void RefreshPortalInfo( string selectedGuid = "")
		{
			// Read startup information (local and portalinfo.xml, merge)
			m_PortalConfigurations.ReadPortalInfo();

			// Adjust connection parameters ...
			m_Connection.UseProxy = m_PortalConfigurations.UseProxy;
			// Proxy settings come from the portal configuration and must be applied before any
			// connection made through m_Connection.
			m_Connection.ProxyUrl = m_PortalConfigurations.ProxyUrl;

			// Populate drop-down with portal configurations ...
			m_refreshingPI = true;
			DropDownPortal.Items.Clear();
			DropDownPortal.Sorted = true;
			int index = -1;
			foreach (PortalInfo portalInfo in m_PortalConfigurations.Portals) 
			{
				int i = DropDownPortal.Items.Add(portalInfo);
				if (!string.IsNullOrEmpty(selectedGuid) && string.Compare(portalInfo.PortalGuid, selectedGuid, true) == 0)
				{
					index = i;
				}
				else if (i <= index)
				{
					index++; // sorted in before the selected one
				}
			}
			// Sorting is turned off before the add entry is appended, so it always stays last.
			DropDownPortal.Sorted = false;

			// Append 'Add more portals...' entry ...
			DropDownPortal.Items.Add(GetCaption("Add more portals..."));
			// Cleared before the final selection so that this selection does run the selection
			// handler and its connection test.
			m_refreshingPI = false;

			// select the current;
			if (index >= 0)
			{
				DropDownPortal.SelectedIndex = index;
			}
		}


		/// <summary>
		/// Runs the update steps in order; any step returning false makes the caller show the form
		/// again. The progress handler is attached only for the duration of these calls and always
		/// removed in the finally.
		/// </summary>
		private bool ProceedLogin(PortalInfo portal, string user, string pwd)
		{
			// proceed login ...
			string path = "/Data/Objects/" + portal.PortalGuid + "/Assemblies";
			ClientDownloader clientDownloader = new ClientDownloader();

			// hook update progress...
			clientDownloader.ProgressChanged += HandleProgressChanged;
			try 
			{
				// check for StartUp update ...
				if (!clientDownloader.CheckForUpdateStartup(m_PortalConfigurations.StartUpPortal, m_Connection, ws, m_Arguments.StartUpMode == StartUpArguments.Mode.Restart, m_Arguments.ForceUpdateAssemblies, m_Arguments.RestartArguments))
				{
					return false;
				}

				// update Assemblies if allowed ...
				if (portal.AutoUpdate) 
				{
					if (m_Arguments.DownloadOptimization)
					{
						Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Requesting assembly updates with download optimization....");
					}
					else
					{
						Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Download optimization is disabled by the configuration. Requesting assembly updates....");
					}

					Stopwatch sw = Stopwatch.StartNew();
					// Retries the whole assembly update as long as it throws an exception whose
					// message is exactly "retry"; there is no retry limit.
					while (true)
					{
						try
						{
							clientDownloader.UpdateAssemblies(ws, path, portal, m_Arguments.DownloadOptimization);
							break;
						}
						catch (SoapException ex)
						{
							string msg = ex.Message;
							if (msg.IndexOf("---> ") >= 0) 
							{
								// Shows only the text after the first "---> " marker, e.g. "Server
								// was unable to process request. ---> Quota exceeded" becomes
								// "Quota exceeded".
								msg = msg.Substring(msg.IndexOf("---> ") + 5);
							}
							Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "UpdateBrowser: {0}", ex);
							Interaction.MsgBox(GetCaption(msg), MsgBoxStyle.SystemModal, GetCaption("Download failed"));
							return false;
						}
						catch (Exception ex) 
						{ 
							if (ex.Message == "retry")
							{
								Utils.StartUpTraceSource.TraceEvent(TraceEventType.Warning, 1, "Retry browser download.");
								continue;
							}

							Utils.StartUpTraceSource.TraceEvent(TraceEventType.Error, 1, "UpdateBrowser: {0}", ex);
							Interaction.MsgBox (GetCaption(ex.Message), MsgBoxStyle.SystemModal, GetCaption("Download failed"));
							return false;
						}
					}
					sw.Stop();
					Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Completed assembly update in {0} ms", sw.ElapsedMilliseconds);
				} 
				else 
				{
					// using local browser ...
					Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Using local browser, not updating...");
				}
			}
			finally 
			{
				clientDownloader.ProgressChanged -= HandleProgressChanged;
			}
			
			return StartPrimeClient(portal, user, pwd, path);
		}


		/// <summary>
		/// Starts the client process with quoted arguments: portal guid, user, password token,
		/// startup path and current URL, followed by any extra client arguments.
		/// </summary>
		private bool StartPrimeClient(PortalInfo portal, string user, string pwd, string assemblyPath)
		{
            const string filename64 = "/PrimeClient.exe";
            const string filename32 = "/PrimeClient32.exe";

            string parameters =
                "\"" + portal.PortalGuid + "\" " + // Portal
                "\"" + (user ?? "").Replace("\"", "\\\"") + "\" " + // User
                "\"" + pwd + "\" " +               // Password
                "\"" + Application.StartupPath + "\" " +
                "\"" + portal.CurrentURL + "\"" + m_Arguments.ClientArguments; // Startup URL

			// Only the 64-bit executable is checked; if it is missing the whole assembly folder
			// for this portal is deleted and false sends the caller to Startup_Error.
			if (!File.Exists(Application.StartupPath + assemblyPath + filename64))
            {
                Interaction.MsgBox(
                    GetCaption("Download failed"), MsgBoxStyle.SystemModal, GetCaption("Download failed"));
				if (Directory.Exists(Application.StartupPath + assemblyPath))
					Directory.Delete(Application.StartupPath + assemblyPath, true);
				return false;
			}

			// OK, download succeeded, so save this portal and user to the history for next time
			History history = new History();
			// History is written only once the client files were found, so it records the last
			// portal and user that reached launch.
			history.SaveHistory(m_HistoryEntries, user, portal);

			Application.DoEvents();

			// DoEvents before and after Hide lets pending paints and the hide take effect before
			// the process is launched.
			Hide();

			Application.DoEvents();

			Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Starting browser with portal '" + portal.Name + "' as " + user);


            // The 32-bit executable is used on a 32-bit OS or when the arguments force it.
            bool use32Bit = !Environment.Is64BitOperatingSystem || m_Arguments.Force32Bit;

            int pid = -1;

            if (use32Bit) 
            {
                // The registry value name is the executable's file name without the leading slash.
                SetBrowserEmulation(filename32.Substring(1));
                pid = Interaction.Shell(Application.StartupPath + assemblyPath + filename32 + " " + parameters, AppWinStyle.NormalFocus, false);
            } 
            else 
            {
                SetBrowserEmulation(filename64.Substring(1));
                pid = Interaction.Shell(Application.StartupPath + assemblyPath + filename64 + " " + parameters, AppWinStyle.NormalFocus, false);
            }

			// Sleep (let splash screen disappear)
			Thread.Sleep(400);

			// Kill this process ...
			Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Exiting startup process... (started process " + Convert.ToString(pid) + ")");
			
			// Ends this process immediately after the client starts, without running FormClosed or
			// other shutdown code.
			Process.GetCurrentProcess().Kill(); // You can never say what happens ... did see errors like well MSFT improves PM through patches .. so ...

			return true;
		}

		private void Init()
		{
			string username = "";
			if ( !string.IsNullOrEmpty( m_Arguments.StartUpPortal ) && m_PortalConfigurations.PortalGuidLookup.ContainsKey( m_Arguments.StartUpPortal ) ) 
			{
				// Initialize with start up portal
				if ( !string.IsNullOrEmpty( m_Arguments.StartUpUser ) ) 
				{
					// The "IntegratedSecurity" marker is never shown as a username.
					if ( m_Arguments.StartUpUser != "IntegratedSecurity" ) 
						m_LastUser = m_Arguments.StartUpUser; 
					else 
						m_LastUser = "";
				}

				// PortalGuidLookup was checked to contain this guid in the condition above.
				DropDownPortal.SelectedItem = m_PortalConfigurations.PortalGuidLookup[ m_Arguments.StartUpPortal ];
				
				TextBoxUsername.Text = m_LastUser;
				if ( m_Arguments.StartUpUser == "IntegratedSecurity" ) 
				{
					// If last selected user entry or startup argument for username has been IS set screen to automatic
					// login according to users windows policies ...
					TextBoxUsername.Text = "";
					SetIntegratedSecurity();

					// Automatic start here is dangerous - startup could be "backtiggered" by any user that just wants to send a note ;)
					ButtonOK_Click( null , null );
					return;
				}
			} 
			else 
			{
				// Select last used history entry by user, if any
				if ( string.IsNullOrEmpty( m_LastUser ) )
				{
					username = System.Environment.UserDomainName + "\\" + System.Environment.UserName;
				}
				else
				{
					username = m_LastUser;
				}
				// An unknown key yields null from the Hashtable, which leaves no portal selected
				// until the fallback below.
				DropDownPortal.SelectedItem = m_HistoryEntries[username.ToLower()]; // Automatically set last use portal ...
				TextBoxUsername.Text = m_LastUser;
			}

			TextBoxPassword.Text = "";

			// Enable ALL Input controls ...
			TextBoxUsername.Enabled = true;
			TextBoxPassword.Enabled= true; 
			LabelUsername.Enabled = true;
			LabelPassword.Enabled = true;

			// Continue initialize now..
			UpdateIntegratedSecurity();

			// Make sure a portal is selected
			if ( DropDownPortal.SelectedItem == null && m_PortalConfigurations.Portals.Count > 0) 
			{
				// Falls back to the first configured portal so a selection always exists when at
				// least one portal is configured.
				DropDownPortal.SelectedItem = m_PortalConfigurations.Portals[0];
			}

			// set focus...
			if ( TextBoxUsername.Text == "" ) 
			{
				TextBoxUsername.Focus();
			} 
			else 
			{
				TextBoxPassword.Focus();
			}
		}

		/// <summary>
		/// Invoke AddPortal form and ask user to add portal items...
		/// </summary>
		/// <returns>True on success.</returns>
		private bool AddPortal()
		{
			// The dialog shares this form's connection and configuration objects; on OK the list
			// is rebuilt with the new portal selected.
			var form = new AddPortal(m_Connection, m_PortalConfigurations);
			form.Owner = this;
			if (form.ShowDialog() == DialogResult.OK) 
			{
				RefreshPortalInfo(form.AddedPortalGuid);
				return true;
			}
			return false;
		}

        /// <summary>
        /// Removes the selected portal from the XML and from the list, then selects index 0, which
        /// runs the selection handler; if no portals remain, index 0 is the "Add more portals..."
        /// entry and the add dialog opens. Errors are shown as translated messages.
        /// </summary>
        private void RemovePortal() 
        {
            try
            {
                PortalInfo portalInfo = DropDownPortal.SelectedItem as PortalInfo;
                m_PortalConfigurations.RemovePortalFromXML(portalInfo.PortalGuid);
                DropDownPortal.Items.RemoveAt(DropDownPortal.SelectedIndex);
                DropDownPortal.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                Interaction.MsgBox(GetCaption(ex.Message), MsgBoxStyle.Critical, null);
            }

        }

		/// <summary>
		/// Clears the translation cache and reloads every caption; if a lookup throws, the
		/// remaining controls keep their earlier texts.
		/// </summary>
		private void Retranslate()
		{
			// Flush current translations ...
			Translations.Clear();

			// Update interface ...
			try 
			{
				ButtonOK.Text = Translations.GetCaption("OK");
				ButtonExit.Text = Translations.GetCaption("Exit");
				LabelUsername.Text = Translations.GetCaption("Username");
				LabelPassword.Text = Translations.GetCaption("Password");
				LabelPortal.Text = Translations.GetCaption("Portal");
				Text = Translations.GetCaption("Login");

				MenuItemClearCache.Text = Translations.GetCaption("Clear all local data");
				MenuItemAddPortals.Text = Translations.GetCaption("Add more portals...");
				MenuItemRemovePortal.Text = Translations.GetCaption("Remove Portal...");
				MenuItemShowLog.Text = Translations.GetCaption("Show logfile");
			}
			catch
			{ }
		}

		/// <summary>
		/// Form is being loaded
		/// </summary>
		private void LoginForm_Load(object sender, System.EventArgs e)
		{
			// Create credentials instance if not provided
			if(m_Connection.Credentials == null)
			{
				// Credentials are stored per Windows user, in a file named after the lowercased
				// user name under Data\Credentials.
				m_Connection.Credentials = new Credentials(Application.StartupPath + "\\Data\\Credentials\\" + Environment.UserName.ToLower() + ".dat");
				m_Connection.Credentials.Load();
			}

			// Read startup information
			RefreshPortalInfo();

			// Load Settings
			History history = new History();
			// Runs after RefreshPortalInfo because history entries are resolved through
			// PortalGuidLookup, which that call fills.
			m_LastUser = history.LoadHistory(m_HistoryEntries, m_PortalConfigurations.PortalGuidLookup);

            if ((m_LastUser) != null && m_LastUser != "")
            {
                TextBoxUsername.Text = m_LastUser;
            }

            //Initialize the internal translations of this application ...
            Retranslate();

			// Init runs after history and captions are loaded, since it reads m_LastUser and the
			// history entries.
			Init();

			// Start check for update
			ClientDownloader clientDownloader = new ClientDownloader();
			clientDownloader.ProgressChanged += HandleProgressChanged;
			try 
			{
				// The result is ignored here; ProceedLogin repeats this check and stops the login
				// if it returns false.
				clientDownloader.CheckForUpdateStartup(m_PortalConfigurations.StartUpPortal, m_Connection, ws, m_Arguments.StartUpMode == StartUpArguments.Mode.Restart, m_Arguments.ForceUpdateAssemblies, m_Arguments.RestartArguments);
			} 
			finally 
			{
				clientDownloader.ProgressChanged -= HandleProgressChanged;
			}
			// Hides the progress bar and label left over from the update check and the portal
			// selection.
			SetProgress("", 0);
		}

		private void LoginForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Exiting startup process... (Form closed)");

			// Closing the window ends the message loop; the Exit button and a successful login end
			// the process with Environment.Exit instead.
			Application.Exit();
		}

		/// <summary>
		/// The list is owner-drawn: the "Add more portals..." string in bold, portals by Name;
		/// index -1 only draws the background.
		/// </summary>
		private void DropDownPortal_DrawItem(object sender, DrawItemEventArgs e)
		{
			e.DrawBackground();
			if (e.Index >= 0) 
			{
				object item = DropDownPortal.Items[e.Index];
				using (Brush brush = new SolidBrush(e.ForeColor)) 
				{
					if (item is string) 
					{
						using (Font boldFont = new Font(e.Font, FontStyle.Bold)) 
						{
							e.Graphics.DrawString(Convert.ToString(item), boldFont, brush, e.Bounds);
						}
					}
					else
					{
						PortalInfo portal = (PortalInfo)item;
						e.Graphics.DrawString(portal.Name, e.Font, brush, e.Bounds);
					}
				}
			}
		}

		/// <summary>
		/// Deletes the selected portal's cached user data and every "Copy" folder under its
		/// documents folder after confirmation.
		/// </summary>
		private void MenuItemClearCache_Click(object sender, EventArgs e)
		{
			try
			{
				PortalInfo portalInfo = (PortalInfo)DropDownPortal.SelectedItem;
				if (portalInfo == null) return;

				if (Interaction.MsgBox(GetCaption("Do you really want to delete all cached data?"), MsgBoxStyle.OkCancel | MsgBoxStyle.Question, portalInfo.Name) == MsgBoxResult.Ok) 
				{
					// Delete cache data ...
					foreach (String relOverlayPath in new string[] { "Data\\Objects\\" + portalInfo.PortalGuid + "\\Users" }) 
					{
						String overlayPath = Application.StartupPath + "\\" + relOverlayPath;
						if (Directory.Exists(overlayPath)) 
						{
							// Each folder is renamed to a unique temporary name first; if the
							// rename fails the method stops with a message before anything is
							// deleted.
							String tmpPath = overlayPath + "_" + Guid.NewGuid().ToString();
							try 
							{
								Directory.Move(overlayPath, tmpPath);
							} 
							catch (Exception ex) 
							{
								Interaction.MsgBox(ex.Message, MsgBoxStyle.SystemModal);
								return;
							}
							Directory.Delete(tmpPath, true);
						}
					}

					// Delete "Copy" folders ...
					foreach (String relDocumentsPath in new string[] { "Documents\\" + portalInfo.PortalGuid }) 
					{
						String documentsPath = Application.StartupPath + "\\" + relDocumentsPath;
						if (Directory.Exists(documentsPath)) 
						{
							DirectoryInfo d = new DirectoryInfo(documentsPath);
							foreach (DirectoryInfo d2 in d.GetDirectories()) 
							{
								String copyPath = d2.FullName + "\\Copy";
								if (Directory.Exists(copyPath)) 
								{
									String tmpPath = copyPath + "_" + Guid.NewGuid().ToString();
									try 
									{
										Directory.Move(copyPath, tmpPath);
									} 
									catch (Exception ex) 
									{
										Interaction.MsgBox(ex.Message, MsgBoxStyle.SystemModal);
										return;
									}
									Directory.Delete(tmpPath, true);
								}
							}
						}
					}
				}
			}
			catch (Exception ex) 
			{
				Interaction.MsgBox(ex.Message, MsgBoxStyle.SystemModal);
			}
		}

        /// <summary>
        /// The result is not needed here; AddPortal already rebuilds the list when the dialog
        /// returns OK.
        /// </summary>
        private void MenuItemAddPortals_Click(object sender, EventArgs e)
        {
            AddPortal();
        }
	
        /// <summary>
        /// Asks for confirmation, then calls RemovePortal; any exception, including a failed cast
        /// of a selected string item, is swallowed.
        /// </summary>
        private void MenuItemRemovePortal_Click(object sender, EventArgs e)
        {
            try
            {
                PortalInfo portalInfo = (PortalInfo)DropDownPortal.SelectedItem;
                if (portalInfo == null) return;

                if (Interaction.MsgBox(GetCaption("Do you really want to remove the selected Portal?"), MsgBoxStyle.OkCancel | MsgBoxStyle.Question, portalInfo.Name) == MsgBoxResult.Ok)
                {
                    // Delete cache data ...
                    RemovePortal();
                }
            }
            catch { }

        }

		private void MenuItemShowLog_Click(object sender, EventArgs e)
		{
			try
			{
				// Do not use Tracer.Flush here ... this might cause a deadlock (see MSDN)
				if (File.Exists(Application.StartupPath + "\\Data\\Tracer\\startup.log"))
				{
					// Opens the log in Notepad only if the file exists; launch errors are ignored.
					Interaction.Shell("Notepad.exe \"" + Application.StartupPath + "\\Data\\Tracer\\startup.log\"", AppWinStyle.NormalFocus, false);
				}
			}
			catch {}
		}
        #endregion

        /// <summary>
        /// see for more https://msdn.microsoft.com/library/ee330730.aspx
        /// </summary>
        private void SetBrowserEmulation(string appName) {
            // Writes this user's browser emulation value for appName. An argument of "0" skips the
            // change, any other argument is written even over an existing value, and without an
            // argument the default below is written only when no value exists yet. All errors are
            // swallowed.
            try
            {
                string supportedVersion = "11001";

                if (!string.IsNullOrEmpty(m_Arguments.BrowserEmulation))
                {
                    Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Argument browseremulation has value {0}", m_Arguments.BrowserEmulation);

                    if (0 == string.Compare(m_Arguments.BrowserEmulation, "0"))
                    {
                        return;
                    }
                    else
                    {
                        supportedVersion = m_Arguments.BrowserEmulation;
                    }
                }

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\\\Microsoft\\\\Internet Explorer\\\\Main\\\\FeatureControl\\\\FEATURE_BROWSER_EMULATION", true))
                {
                    if (key != null)
                    {
                        string value = Convert.ToString(key.GetValue(appName));

                        if (string.IsNullOrEmpty(value) || !string.IsNullOrEmpty(m_Arguments.BrowserEmulation))
                        {
                            // The value is written as a DWord, so the string must convert to an
                            // integer; a non-numeric argument throws and is caught below, leaving
                            // the registry unchanged.
                            key.SetValue(appName, supportedVersion, RegistryValueKind.DWord);
                            Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Browser emulation registry setting is set to {0}", supportedVersion);
                        }
                        else
                        {
                            Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Skipping overriding exising browser emulation registry setting {0}", value);
                        }
                    }
                    else
                    {
                        Utils.StartUpTraceSource.TraceEvent(TraceEventType.Information, 0, "Registry key for setting browser emulation parameter is not found for current user");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Disposes designer-created components when called from Dispose(); the base class then
        /// releases the form itself.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoginForm));
            this.ButtonOK = new System.Windows.Forms.Button();
            this.ButtonExit = new System.Windows.Forms.Button();
            this.TextBoxUsername = new System.Windows.Forms.TextBox();
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.ContextMenu1 = new System.Windows.Forms.ContextMenu();
            this.MenuItemClearCache = new System.Windows.Forms.MenuItem();
            this.MenuItem6 = new System.Windows.Forms.MenuItem();
            this.MenuItemAddPortals = new System.Windows.Forms.MenuItem();
            this.MenuItemRemovePortal = new System.Windows.Forms.MenuItem();
            this.MenuItem7 = new System.Windows.Forms.MenuItem();
            this.MenuItemShowLog = new System.Windows.Forms.MenuItem();
            this.MenuItem9 = new System.Windows.Forms.MenuItem();
            this.MenuItemInfo = new System.Windows.Forms.MenuItem();
            this.TextBoxPassword = new System.Windows.Forms.TextBox();
            this.LabelUsername = new System.Windows.Forms.Label();
            this.LabelPassword = new System.Windows.Forms.Label();
            this.DropDownPortal = new System.Windows.Forms.ComboBox();
            this.LabelPortal = new System.Windows.Forms.Label();
            this.ProgressBarDownload = new System.Windows.Forms.ProgressBar();
            this.LabelProgress = new System.Windows.Forms.Label();
            this.MenuItem1 = new System.Windows.Forms.MenuItem();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // ButtonOK
            // 
            this.ButtonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ButtonOK.Enabled = false;
            this.ButtonOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.ButtonOK.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.ButtonOK.Location = new System.Drawing.Point(236, 299);
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.Size = new System.Drawing.Size(88, 23);
            this.ButtonOK.TabIndex = 1;
            this.ButtonOK.Click += new System.EventHandler(this.ButtonOK_Click);
            // 
            // ButtonExit
            // 
            this.ButtonExit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ButtonExit.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonExit.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.ButtonExit.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.ButtonExit.Location = new System.Drawing.Point(342, 299);
            this.ButtonExit.Name = "ButtonExit";
            this.ButtonExit.Size = new System.Drawing.Size(88, 23);
            this.ButtonExit.TabIndex = 2;
            this.ButtonExit.Click += new System.EventHandler(this.ButtonExit_Click);
            // 
            // TextBoxUsername
            // 
            this.TextBoxUsername.Enabled = false;
            this.TextBoxUsername.Location = new System.Drawing.Point(94, 188);
            this.TextBoxUsername.Name = "TextBoxUsername";
            this.TextBoxUsername.Size = new System.Drawing.Size(336, 20);
            this.TextBoxUsername.TabIndex = 4;
            this.TextBoxUsername.TextChanged += new System.EventHandler(this.TextBoxUsername_TextChanged);
            this.TextBoxUsername.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TextBoxUsername_KeyDown);
            this.TextBoxUsername.KeyUp += new System.Windows.Forms.KeyEventHandler(this.TextBoxUsername_KeyUp);
            // 
            // picLogo
            // 
            this.picLogo.BackColor = System.Drawing.Color.White;
            this.picLogo.ContextMenu = this.ContextMenu1;
            this.picLogo.Enabled = false;
            this.picLogo.ErrorImage = null;
            this.picLogo.Image = ((System.Drawing.Image)(resources.GetObject("picLogo.Image")));
            this.picLogo.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.picLogo.Location = new System.Drawing.Point(0, 0);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(450, 150);
            this.picLogo.TabIndex = 7;
            this.picLogo.TabStop = false;
            // 
            // ContextMenu1
            // 
            this.ContextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.MenuItemClearCache,
            this.MenuItem6,
            this.MenuItemAddPortals,
            this.MenuItemRemovePortal,
            this.MenuItem7,
            this.MenuItemShowLog,
            this.MenuItem9,
            this.MenuItemInfo});
            // 
            // MenuItemClearCache
            // 
            this.MenuItemClearCache.Index = 0;
            this.MenuItemClearCache.Text = "Clear Cache";
            this.MenuItemClearCache.Click += new System.EventHandler(this.MenuItemClearCache_Click);
            // 
            // MenuItem6
            // 
            this.MenuItem6.Index = 1;
            this.MenuItem6.Text = "-";
            // 
            // MenuItemAddPortals
            // 
            this.MenuItemAddPortals.Index = 2;
            this.MenuItemAddPortals.Text = "Add Portals";
            this.MenuItemAddPortals.Click += new System.EventHandler(this.MenuItemAddPortals_Click);
            // 
            // MenuItemRemovePortal
            // 
            this.MenuItemRemovePortal.Index = 3;
            this.MenuItemRemovePortal.Text = "Remove Portal";
            this.MenuItemRemovePortal.Click += new System.EventHandler(this.MenuItemRemovePortal_Click);
            // 
            // MenuItem7
            // 
            this.MenuItem7.Index = 4;
            this.MenuItem7.Text = "-";
            // 
            // MenuItemShowLog
            // 
            this.MenuItemShowLog.Index = 5;
            this.MenuItemShowLog.Text = "Show Logfile";
            this.MenuItemShowLog.Click += new System.EventHandler(this.MenuItemShowLog_Click);
            // 
            // MenuItem9
            // 
            this.MenuItem9.Index = 6;
            this.MenuItem9.Text = "-";
            // 
            // MenuItemInfo
            // 
            this.MenuItemInfo.Enabled = false;
            this.MenuItemInfo.Index = 7;
            this.MenuItemInfo.Text = "Info";
            // 
            // TextBoxPassword
            // 
            this.TextBoxPassword.Enabled = false;
            this.TextBoxPassword.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.TextBoxPassword.Location = new System.Drawing.Point(94, 212);
            this.TextBoxPassword.MaxLength = 32;
            this.TextBoxPassword.Name = "TextBoxPassword";
            this.TextBoxPassword.PasswordChar = '*';
            this.TextBoxPassword.Size = new System.Drawing.Size(336, 20);
            this.TextBoxPassword.TabIndex = 0;
            this.TextBoxPassword.Text = "**********";
            this.TextBoxPassword.WordWrap = false;
            // 
            // LabelUsername
            // 
            this.LabelUsername.BackColor = System.Drawing.Color.Transparent;
            this.LabelUsername.Enabled = false;
            this.LabelUsername.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.LabelUsername.Location = new System.Drawing.Point(12, 190);
            this.LabelUsername.Name = "LabelUsername";
            this.LabelUsername.Size = new System.Drawing.Size(64, 16);
            this.LabelUsername.TabIndex = 9;
            this.LabelUsername.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // LabelPassword
            // 
            this.LabelPassword.BackColor = System.Drawing.Color.Transparent;
            this.LabelPassword.Enabled = false;
            this.LabelPassword.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.LabelPassword.Location = new System.Drawing.Point(12, 214);
            this.LabelPassword.Name = "LabelPassword";
            this.LabelPassword.Size = new System.Drawing.Size(64, 16);
            this.LabelPassword.TabIndex = 10;
            this.LabelPassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // DropDownPortal
            // 
            this.DropDownPortal.ContextMenu = this.ContextMenu1;
            this.DropDownPortal.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.DropDownPortal.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.DropDownPortal.ItemHeight = 13;
            this.DropDownPortal.Location = new System.Drawing.Point(94, 164);
            this.DropDownPortal.Name = "DropDownPortal";
            this.DropDownPortal.Size = new System.Drawing.Size(336, 19);
            this.DropDownPortal.TabIndex = 3;
            this.DropDownPortal.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.DropDownPortal_DrawItem);
            this.DropDownPortal.SelectedIndexChanged += new System.EventHandler(this.DropDownPortal_SelectedIndexChanged);
            // 
            // LabelPortal
            // 
            this.LabelPortal.BackColor = System.Drawing.Color.Transparent;
            this.LabelPortal.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.LabelPortal.Location = new System.Drawing.Point(12, 166);
            this.LabelPortal.Name = "LabelPortal";
            this.LabelPortal.Size = new System.Drawing.Size(64, 16);
            this.LabelPortal.TabIndex = 9;
            this.LabelPortal.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ProgressBarDownload
            // 
            this.ProgressBarDownload.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.ProgressBarDownload.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.ProgressBarDownload.Location = new System.Drawing.Point(182, 274);
            this.ProgressBarDownload.Name = "ProgressBarDownload";
            this.ProgressBarDownload.Size = new System.Drawing.Size(246, 16);
            this.ProgressBarDownload.TabIndex = 13;
            this.ProgressBarDownload.Visible = false;
            // 
            // LabelProgress
            // 
            this.LabelProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.LabelProgress.ForeColor = System.Drawing.SystemColors.ControlText;
            this.LabelProgress.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.LabelProgress.Location = new System.Drawing.Point(184, 244);
            this.LabelProgress.Name = "LabelProgress";
            this.LabelProgress.Size = new System.Drawing.Size(246, 26);
            this.LabelProgress.TabIndex = 14;
            this.LabelProgress.UseMnemonic = false;
            this.LabelProgress.Visible = false;
            // 
            // MenuItem1
            // 
            this.MenuItem1.Index = -1;
            this.MenuItem1.Text = "File";
            // 
            // LoginForm
            // 
            this.AcceptButton = this.ButtonOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.ButtonExit;
            this.ClientSize = new System.Drawing.Size(450, 332);
            this.ContextMenu = this.ContextMenu1;
            this.Controls.Add(this.ProgressBarDownload);
            this.Controls.Add(this.DropDownPortal);
            this.Controls.Add(this.LabelPassword);
            this.Controls.Add(this.LabelUsername);
            this.Controls.Add(this.TextBoxPassword);
            this.Controls.Add(this.TextBoxUsername);
            this.Controls.Add(this.ButtonExit);
            this.Controls.Add(this.ButtonOK);
            this.Controls.Add(this.LabelPortal);
            this.Controls.Add(this.LabelProgress);
            this.Controls.Add(this.picLogo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "LoginForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.LoginForm_FormClosed);
            this.Load += new System.EventHandler(this.LoginForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion
	}
}
