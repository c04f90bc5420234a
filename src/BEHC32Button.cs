/*
 * A COM-visible button that works out, at load time, which local IPv4 address to give a TCP
 * listening service, and on click opens a viewer form for the configured site URL. The constructor
 * obtains the session and site objects and copies stylesheets into C:\C32. Outside CareView, Load
 * does several things in turn: it rewrites a numeric-IP SiteUrl to a host name, checks the URL
 * host and namespace against the session, picks a local address and stores the endpoint returned
 * by the service. When SiteUrl is empty or not an absolute URI, deferedLoad is set and the SiteUrl
 * setter reruns Load. Click needs CareView mode or a non-empty localIpPort. A static flag blocks
 * further requests until the form calls SetDone.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections;

using System.Collections.Generic;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.IO;
using System.Runtime.InteropServices;

using FENLEVEL.VC.ActiveForms;
using FENLEVEL.VC.Common;
using FENLEVEL.Server;

using BEHC32Service;

namespace BEHCCDC32 {
	[ProgId("BEHCCDC32.BEHC32Button"), Guid("4C14F261-B6B2-4401-A89A-D73EA46951C7"), ComVisible(true), ProvideProperty("BEHC32Button 1.0", "BEHC32Button")]


	public class BEHC32Button : TvcButton, vcActiveForms.IvcButton {

		private const string MODULE_NAME = "BEH32Button";

		/// <summary>
		/// Created on the first successful click and reused by later clicks; closed and disposed in
		/// Dispose.
		/// </summary>
		internal BEHCCDC32Comp actionForm = null;
		public CIA_CSS.ICSS_Session gSession = null;

		internal bool IsCareView = false;
		internal CSS_Site.ICSS_Site gSite = null;

		internal string configSiteUrl = string.Empty;
		internal string localIpPort = string.Empty;
		private Color normalResultCellColor = Color.White;
		/// <summary>
		/// Static, so it is shared by every button instance in the process: one outstanding request
		/// blocks clicks on all of them until SetDone clears it.
		/// </summary>
		public static bool requestOutstanding = false;
		internal IBEHC32TcpService tcp = null;
		/// <summary>
		/// True when Load could not finish because SiteUrl was empty or not an absolute URI; the
		/// SiteUrl setter then reruns Load.
		/// </summary>
		internal bool deferedLoad = false;
		/// <summary>
		/// disposedT and disposedF guard Dispose(true) and Dispose(false) separately, so each path
		/// runs at most once.
		/// </summary>
		internal bool disposed = false, disposedT = false, disposedF = false;

		public BEHC32Button() {
			// Only the session is kept; the server object is released straight away, while the
			// session reference is held until Dispose.
			CIA_CSS.ICSS_Server server = new CIA_CSS.CSS_ServerClass();
			gSession = server.Session;
			Marshal.ReleaseComObject(server);

			if (gSession == null) throw new ApplicationException("Unable to access Session object.");
			gSite = gSession.FindServiceByCLSID(typeof(CSS_Site.SiteClass).GUID) as CSS_Site.ICSS_Site;
			if (gSite == null) throw new ApplicationException("Unable to access Site object.");

			InitializeComponent();
			base.HelpFile = "C32_Viewer_Launch_Button.chm";
			base.BorderStyle = BorderStyle.Fixed3D;
			base.Button.Click += new EventHandler(this.BEHC32Button_Click);

			// Requires a non-empty AgencyCode; a first character of 'I' means not CareView, and
			// any other character selects CareView.
			IsCareView = (gSite.AgencyCode[0] == 'I') ? false : true;

			//-----------------------------------------------------
			if (!Directory.Exists(@"C:\C32")) {
				// Stylesheets come from the current working directory; the overwrite flag equals
				// whether the target exists, so existing copies are replaced and missing ones
				// created.
				Directory.CreateDirectory(@"C:\C32");
			}
			if (File.Exists(@".\ccd.xsl")) {
				File.Copy(@".\ccd.xsl", @"C:\C32\ccd.xsl", File.Exists(@"C:\C32\ccd.xsl"));
			}
			if (File.Exists(@".\xml.xsl")) {
				File.Copy(@".\xml.xsl", @"C:\C32\xml.xsl", File.Exists(@"C:\C32\xml.xsl"));
			}
			if (IsCareView && File.Exists(@".\ccr-fenlevel.xsl")) {
				File.Copy(@".\ccr-fenlevel.xsl", @"C:\C32\ccr-fenlevel.xsl", File.Exists(@"C:\C32\ccr-fenlevel.xsl"));
			}
			//-----------------------------------------------------

		}//BEHC32Button

		#region IvcButton_Members
		/// <summary>Create local interface instance.Call local interface implementing method.</summary>
		/// <param name="sender">Object that raised this method.</param>
		/// <param name="e">Event data.</param>
		private void BEHC32Button_Load(object sender, System.EventArgs e) {

			// All of Load applies only outside CareView; CareView needs no listener endpoint, and
			// Click accepts it without one.
			if (!this.IsCareView) {
				tcp = gSession.FindServiceByCLSID(typeof(BEHC32Service.BEHC32TcpService).GUID) as IBEHC32TcpService;

				// Returning here leaves localIpPort empty, so every later click shows the
				// not-initialized warning.
				if (tcp == null) {
					MessageBox.Show("BEHC32Button: Unable to access C32 Viewer Listening Service.  It is a required service for this component. Please remove this button, select the required service and re-add the button.", "BEHC32Button - Configuration.", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				
				if (this.SiteUrl != null && this.SiteUrl.Length > 0) {
					IPAddress ipaddr = null;
					string scrubbedIp = this.SiteUrl;

					//I we enter the property dialog, the default may be numeric.  We only come in here once the properties dialog has closed.
					//Handle this condition by replacing the IP address with the machine.domain host name.

					Regex expr = new Regex(@"^(?<proto>\w+)://(?<ipPart>\d+\.\d+\.\d+\.\d+)(?<rest>.+)", RegexOptions.Compiled);
					Match m = expr.Match(scrubbedIp);
					if (m.Success) {
						IPHostEntry hostEntry = null;
						try {
							hostEntry = Dns.GetHostEntry(m.Groups["ipPart"].Value);
						} catch (SocketException) {
							// No reverse entry: reported below as unresolved.
						}

						if (hostEntry != null && !string.IsNullOrEmpty(hostEntry.HostName)) {
							scrubbedIp = m.Result(m.Groups["proto"].Value + "://" + hostEntry.HostName + m.Groups["rest"].Value);
						} else {
							string statmnt = @"BEHC32Button: SiteUrl is numeric IP address.  Unable to resolve to server's machine.domain name.";

							MessageBox.Show(statmnt, "BEHC32Button - Configuration.", MessageBoxButtons.OK, MessageBoxIcon.Error);

							base.Enabled = false;
						}
					}

					// From here on, this.SiteUrl returns this scrubbed value, because the getter
					// reads configSiteUrl.
					configSiteUrl = scrubbedIp;

					try {
						string srvrNrmIP = string.Empty;
						Uri uri;

						if (Uri.TryCreate(this.SiteUrl, UriKind.Absolute, out uri)) {

							if (!this.IsCareView) {
								/*****************************************************
								 *		E N S E M B L E     S E R V E R
								 * ****************************************************
								 * Inside network - Site URL hostname must be same as
								 * facility configured server host.
								 * ***************************************************/
								if (string.Compare(uri.Host.Replace('-', '.'), this.gSession.HostName.Replace('-', '.'), true) != 0) {
									string statmnt = string.Format("BEHC32Button: SiteUrl host '{0}' is not the same as session host '{1}'.",
														   uri.Host.Replace('-', '.').ToUpper(), this.gSession.HostName);
									MessageBox.Show(statmnt, "BEHC32Button - Configuration.", MessageBoxButtons.OK, MessageBoxIcon.Error);

									base.Enabled = false;
								}

								ArrayList returnlist = new ArrayList();
								string fac = string.Empty;

                                // Each returned element is a "KEY=VALUE" string; the CIAUCI entry
                                // supplies the facility code, e.g. CIAUCI="ABC" yields ABC once
                                // the surrounding quotes are removed.
                                RPCs.CallRPCList("CIANBRPC GETINFO", out returnlist, 1);
								foreach (string ele in returnlist) {
									if (ele.Length > "CIAUCI=".Length && string.Compare(ele.Substring(0, "CIAUCI=".Length), "CIAUCI=", false) == 0) {
										fac = ele.Split('=')[1];

										if (fac[0] == '"') {
											fac = fac.Substring(1, fac.Length - 2);
										}
										break;
									}
								}

								/*****************************************************
								 *	 E N S E M B L E   S E R V E R Site URL Qualifier
								 * ****************************************************
								 * Site URL namespace qualifier (query node) should be same
								 * as session facility with 'C32' prefix.
								 * ***************************************************/
								string[] facicodes = uri.LocalPath.Split('/');
								// LocalPath "/csp/C32ABC/x" splits to "", "csp", "C32ABC", "x", so
								// index 2 is the second path segment and must equal "C32" plus the
								// facility; a shorter path throws into the outer catch.
								if (string.Compare(facicodes[2], "C32" + fac, true) != 0) {
									string statmnt = string.Format("BEHC32Button: SiteUrl Ensemble namespace '{0}' does not have required relationship to session host namespace '{1}'.",
														   facicodes[2].ToUpper(), fac.ToUpper());
									MessageBox.Show(statmnt, "BEHC32Button - Configuration.", MessageBoxButtons.OK, MessageBoxIcon.Error);

									base.Enabled = false;
								}
							}

							// For a non-loopback host, a lone IPv4 address in the local host entry
							// is used directly; otherwise the address is picked by matching DNS
							// suffixes.
							if (uri.Host.CompareTo("127.0.0.1") != 0 && uri.Host.ToLower().CompareTo("localhost") != 0) {
								IPHostEntry localHostEntry = Dns.GetHostEntry(Dns.GetHostName());
								int cnt = 0;
								int idx = 0;
								for (int i = 0; i < localHostEntry.AddressList.Length; i++) {
									if (localHostEntry.AddressList[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
										if (cnt == 0) idx = i;
										cnt++;
									}
								}

								if (cnt == 1) {
									srvrNrmIP = localHostEntry.AddressList[idx].ToString();
								} else {
									string[] hostparts = uri.DnsSafeHost.Split(new char[1] { '.' });
									// The domain is the last two host labels, e.g.
									// "srv.example.org" gives "example.org"; a single-label host
									// throws into the outer catch.
									string domain = hostparts[hostparts.Length - 2] + '.' + hostparts[hostparts.Length - 1];

									NetworkInterface[] Interfaces = NetworkInterface.GetAllNetworkInterfaces();

									if (Interfaces == null || Interfaces.Length < 1) {
										string msg = @"BEHC32Button.Load: No network interfaces found.";
										MessageBox.Show(msg, "BEHC32Button - Configuration.", MessageBoxButtons.OK, MessageBoxIcon.Error);

										base.Enabled = false;
										return;
									}

									bool done = false;

									List<string> descStrings = new List<string>();
									List<string> ipAddrStrings = new List<string>();
									List<string> ifaceNameStrings = new List<string>();

									foreach (NetworkInterface iface in Interfaces) {
										if (iface.OperationalStatus == OperationalStatus.Up) {
											IPInterfaceProperties ifaceIpProps = iface.GetIPProperties();

											if (iface.Supports(NetworkInterfaceComponent.IPv4) && ifaceIpProps.DnsSuffix != null && ifaceIpProps.DnsSuffix.Length > 0) {
												// DnsSuffix may hold several space-separated
												// suffixes; any one matching the domain selects this
												// interface.
												string[] dnsSuffix = ifaceIpProps.DnsSuffix.Split(' ');

												done = false;
												foreach (string ds in dnsSuffix) {
													if (ds.ToLower().CompareTo(domain.ToLower()) == 0) {
														done = true;
														break;
													}
												}
												if (done) {
													done = false;
													UnicastIPAddressInformationCollection ipInfoColl = ifaceIpProps.UnicastAddresses;

													if (ipInfoColl != null && ipInfoColl.Count > 0) {

														foreach (UnicastIPAddressInformation ipInfo in ipInfoColl) {
															string ifaceAddr = ipInfo.Address.ToString();

															// Addresses containing ':' or '%' (IPv6 forms) are
															// skipped, and only the first IPv4 address is taken;
															// the outer break stops at the first matching
															// interface, so each list holds at most one entry.
															if (ifaceAddr.IndexOf(':') < 0 && ifaceAddr.IndexOf('%') < 0) {
																ipAddrStrings.Add(ifaceAddr);
																descStrings.Add(iface.Description);
																ifaceNameStrings.Add(iface.Name);
																done = true;
																break;
															}
														}
													}
													if (done) break;
												}
											}
										}
									}

									// Reached with done false when no up interface with IPv4
									// support had a matching suffix and an IPv4 address.
									if (!done || descStrings.Count < 1 || descStrings.Count != ipAddrStrings.Count) {
										string msg = @"BEHC32Button: Internal error. Mismatch in network connections versus IP addresses.";
										MessageBox.Show(msg, "BEHC32Button - Configuration.", MessageBoxButtons.OK, MessageBoxIcon.Error);
										base.Enabled = false;
										return;
									}
									srvrNrmIP = ipAddrStrings[0];
									this.deferedLoad = false;
								}
							} else {
								// A loopback SiteUrl makes the service use the loopback interface.
								srvrNrmIP = "127.0.0.1";
							}

							Int64 nrmInterfaceAddr = 0;

							string[] sa = srvrNrmIP.Split(new char[1] { '.' });

							nrmInterfaceAddr = (byte.Parse(sa[3]));
							nrmInterfaceAddr <<= 8;
							nrmInterfaceAddr += (byte.Parse(sa[2]));
							nrmInterfaceAddr <<= 8;
							nrmInterfaceAddr += (byte.Parse(sa[1]));
							nrmInterfaceAddr <<= 8;
							nrmInterfaceAddr += (byte.Parse(sa[0]));
							ipaddr = new IPAddress(nrmInterfaceAddr);
							// The stored result is handed to the viewer form on click; a non-empty
							// value is what lets Click proceed outside CareView.
							this.localIpPort = this.tcp.GetIpPort(ipaddr);
						} else {
							MessageBox.Show("SiteUrl property value: '" + this.SiteUrl + "' is not a valid URI.Please configure a valid SiteUrl value.", "BEHC32Button - Configuration.", MessageBoxButtons.OK, MessageBoxIcon.Error);
							// Leaves the button enabled but waiting; assigning a new non-empty
							// SiteUrl reruns Load.
							this.deferedLoad = true;
						}
					} catch (Exception exc) {
						string statmnt = @"BEHC32Button: Unable to resolve server information in Load: " + exc.Message;
						MessageBox.Show(statmnt, "Unexpected Exception.", MessageBoxButtons.OK, MessageBoxIcon.Error);
						base.Enabled = false;
					}
				} else {
					this.deferedLoad = true;
				}
			}
		}//BEHC32Button_Load

		/// <summary>Load document to browser.</summary>
		/// <param name="sender">Object that raised this method.</param>
		/// <param name="e">Event data.</param>
		protected void BEHC32Button_Click(object sender, System.EventArgs e) {
			// Proceeds in CareView, or once Load has stored a listener endpoint.
			if (this.IsCareView || !string.IsNullOrEmpty(this.localIpPort)) {
				if (requestOutstanding == false) {
					if (actionForm == null) {
						// SetDone is handed to the form as its completion callback, which is the
						// only path shown that clears requestOutstanding.
						actionForm = new BEHCCDC32Comp(OpModeType.Classic, configSiteUrl, gSession, this.localIpPort, new BEHCCDC32Comp.SetCompleteType(this.SetDone));
						actionForm.Text = configSiteUrl;
						actionForm.Show();
					}
					// Set before Begin, so a second click during the request hits the warning
					// branch.
					requestOutstanding = true;
					actionForm.BEHCCDC32Comp_Begin();
					return;
				} else {
					MessageBox.Show("A C32 request is outstanding. Please complete prior display before continuing.", "C32 Viewer Launch Button", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			}
			MessageBox.Show("The C32 Listening Service has not completed inialization.  Please try again in a moment.", "C32 Viewer Launch Button", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}//BEHC32Button_Click

		protected void SetDone() {
			requestOutstanding = false;
		}
		#endregion IvcButton_Members

		#region IvcButton_Properties

		public string SiteUrl {
			get { return configSiteUrl; }

			set {
				// In CareView a non-empty server parameter overrides the assigned value; the
				// assigned value is used only when the parameter is empty.
				if (IsCareView) {
					string val = VCInit.CallRPCStr("CIAVMRPC GETPAR", "DOCUMENT SERVICE URL", "ALL");
					if (!string.IsNullOrEmpty(val))
						configSiteUrl = val;
					else
						configSiteUrl = value;
				} else
					configSiteUrl = value;

				// Tests the assigned value, not configSiteUrl; the flag is cleared first so a Load
				// that defers again can set it back.
				if (this.deferedLoad == true && !string.IsNullOrEmpty(value)) {
					this.deferedLoad = false;
					this.BEHC32Button_Load(this, new EventArgs());
				}

			}
		}
		/// <summary>Caption</summary>
		public string CAPTION {
			get { return base.Button.Text; }
			set { base.Button.Text = value; }
		}

		public int BACKGROUNDCOLOR {
			// The colour is exchanged with the host as a Win32 COLORREF integer.
			get { return ColorTranslator.ToWin32(normalResultCellColor); }
			set {
				normalResultCellColor = ColorTranslator.FromWin32(value);
				base.BackColor = normalResultCellColor;
			}
		}
		#endregion IvcButton_Properties

		/// <summary>
		/// Sets the default "CCD" caption and size, and hooks the Load handler that performs the
		/// network checks.
		/// </summary>
		private void InitializeComponent() {
			this.SuspendLayout();
			// 
			// Button
			// 
			this.Button.BackColor = Color.Yellow;
			this.Button.Size = new System.Drawing.Size(75, 52);
			this.Button.Text = "CCD";
			this.Button.UseVisualStyleBackColor = false;
			// 
			// BEHC32Button
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.Caption = "CCD";
			this.Name = "BEHC32Button";
			this.Size = new System.Drawing.Size(75, 52);
			this.Load += new System.EventHandler(this.BEHC32Button_Load);
			this.ResumeLayout(false);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			// Tracks the two disposing modes separately, so a finalizer call after an explicit
			// Dispose still reaches base.Dispose(false).
			if (disposing) {
				if (disposedT) return;
				disposedT = true;
			} else {
				if (disposedF) return;
				disposedF = true;
			}

			if (disposing) {
				try {
					if (gSession != null) {
						gSession.SessionID.ToString();
					}

					// Form, session and site are released in turn; each failure is shown and the
					// reference still nulled, so later releases still run.
					if (actionForm != null) {
						try {
							actionForm.Close();
							actionForm.Dispose();
						} catch (Exception exc) {
							string statmnt = "BEHC32Button:actionForm.Close: " + exc.Message;
							MessageBox.Show(statmnt, "BEHC32Button Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
						} finally {
							actionForm = null;
						}
					}
					if (gSession != null) {
						try {
							Marshal.ReleaseComObject(gSession);
						} catch (Exception exc) {
							string statmnt = "BEHC32Button.Dispose:Marshal.ReleaseComObject:Session: " + exc.Message;
							MessageBox.Show(statmnt, "BEHC32Button Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
						} finally {
							gSession = null;
						}
					}
					if (gSite != null) {
						try {
							Marshal.ReleaseComObject(gSite);
						} catch (Exception exc) {
							string statmnt = "BEHC32Button.Dispose:Marshal.ReleaseComObject:Site: " + exc.Message;
							MessageBox.Show(statmnt, "BEHC32Button Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
						} finally {
							gSite = null;
						}
					}
					if (tcp != null) tcp = null;
				} catch (Exception exc) {
					MessageBox.Show(exc.Message, "BEHC32Button Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
				} finally {
					// Runs even when releasing fails, so base cleanup always happens on the
					// disposing path.
					base.Dispose(disposing);
				}
			} else
				base.Dispose(disposing);
		}

	}//class BEHC32Button
}//namespace BEHCCDC32
