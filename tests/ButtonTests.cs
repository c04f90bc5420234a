/*
 * Exercises BEHC32Button on a form, with a Python HTTP server on a loopback port as the site. A
 * class fixture starts that server once for all tests and collects its request log, which
 * Requested searches to prove a request arrived. Each test first calls Place, which resets the
 * static session, broker answers and stylesheet copy that all tests share. Show, Click and
 * Messages then drive the button while a timer closes every message box and records its caption
 * and text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using BEHC32Service;
using BEHCCDC32;
using CIA_CSS;
using CSS_Site;
using FENLEVEL.Server;
using Xunit;

/// <summary>BEHC32Button as a host places it: the stand-in session, broker and listening service, the site server stand-in on 127.0.0.1.</summary>
public class ButtonTests : IClassFixture<ButtonTests.SiteServer> {
	public class SiteServer : IDisposable {
		public readonly string DocumentUrl;
		public readonly List<string> Requests = new List<string>();
		private readonly Process server;

		public SiteServer() {
			// The viewer downloads and transforms into C:\C32, so the folder must exist before any
			// click.
			Directory.CreateDirectory("C:/C32");
			int port = FreePort();
			string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ensemble");
			// Python's http.server writes one log line per request to stderr, such as "GET
			// /csp/C32TEST/ccd.xml HTTP/1.1", so redirecting stderr is what gives Requested its
			// evidence.
			this.server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + folder) { UseShellExecute = false, RedirectStandardError = true });
			// The handler runs on a worker thread, so adding to Requests takes the same lock that
			// Requested uses to read it.
			this.server.ErrorDataReceived += (sender, e) => { lock (this.Requests) this.Requests.Add(e.Data); };
			this.server.BeginErrorReadLine();
			this.DocumentUrl = "http://localhost:" + port + "/csp/C32TEST/ccd.xml";
			// Tries to connect up to 100 times, 100 ms apart (about 10 s), so that tests start
			// once the server accepts connections.
			for (int i = 0; i < 100; i++) {
				try {
					new TcpClient("127.0.0.1", port).Close();
					return;
				} catch (SocketException) {
					System.Threading.Thread.Sleep(100);
				}
			}
		}

		public void Dispose() {
			this.server.Kill();
		}
	}

	private readonly SiteServer siteServer;
	/// <summary>
	/// xUnit builds a new class instance for each test, so each test gets its own listening service
	/// and listener table.
	/// </summary>
	private readonly BEHC32TcpService listening = new BEHC32TcpService();

	public ButtonTests(SiteServer siteServer) {
		this.siteServer = siteServer;
	}

	/// <summary>Waits for the site server's log of a request for the path.</summary>
	bool Requested(string path) {
		// Checks up to 50 times, 100 ms apart (about 5 s). The trailing space in the match pins
		// the whole path: "GET /csp/C32TEST/ccd.xml " does not match a request that ends in
		// "?IpPort=...".
		for (int i = 0; i < 50; i++) {
			lock (this.siteServer.Requests) if (this.siteServer.Requests.Any(line => line != null && line.Contains("GET " + path + " "))) return true;
			System.Threading.Thread.Sleep(100);
		}
		return false;
	}

	/// <summary>
	/// Port 0 makes the system pick a free port; the port is read and released, and later either
	/// serves the site server or, in one test, stands for an address where nothing listens.
	/// </summary>
	static int FreePort() {
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>The host's part: the session joined to "localhost" and facility TEST, the site, the listening service when registered.</summary>
	BEHC32Button Place(string agencyCode, bool listeningRegistered = true) {
		CSS_Session.Current.HostName = "localhost";
		// Register only adds or replaces services by GUID, so clearing is what removes an earlier
		// test's listening service when listeningRegistered is false.
		CSS_Session.Current.Services.Clear();
		CSS_Session.Current.Register(new SiteClass { AgencyCode = agencyCode });
		if (listeningRegistered) CSS_Session.Current.Register(this.listening);
		RPCs.Answers.Clear();
		// Facility TEST is what lets the button accept C32TEST paths and reject C32OTHER ones.
		RPCs.Answers["CIANBRPC GETINFO^1"] = new string[] { "CIAUCI=\"TEST\"" };
		// Under Mono File.Exists does not map C:\C32\ccd.xsl, so the button's copy, not told to overwrite, would fail on an earlier copy.
		File.Delete("C:/C32/ccd.xsl");
		return new BEHC32Button();
	}

	/// <summary>Runs a step, closing each message box it shows; answers their captions and texts.</summary>
	static List<string> Messages(Action step) {
		List<string> shown = new List<string>();
		// A Windows Forms timer ticks through the message loop, which also runs while a modal
		// message box is open. Each tick closes the open boxes, which lets the step return, and
		// reads each box's text from a non-public field.
		Timer timer = new Timer { Interval = 100 };
		timer.Tick += delegate {
			foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray()) {
				shown.Add(box.Text + " " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
				box.Close();
			}
		};
		timer.Start();
		try {
			step();
			Application.DoEvents();
		} finally {
			timer.Stop();
		}
		return shown;
	}

	/// <summary>Sets the site URL and shows the button's form, which loads it.</summary>
	static List<string> Show(BEHC32Button button, string siteUrl) {
		Form form = new Form();
		form.Controls.Add(button);
		button.SiteUrl = siteUrl;
		return Messages(form.Show);
	}

	static List<string> Click(BEHC32Button button) {
		return Messages(button.Button.PerformClick);
	}

	[Fact]
	public void PlacingJoinsSessionAndSiteDecidesCareViewAndCopiesStylesheet() {
		BEHC32Button button = this.Place("IHS");
		Assert.Same(CSS_Session.Current, button.gSession);
		Assert.False(button.IsCareView);
		Assert.True(File.Exists("C:/C32/ccd.xsl"));
		Assert.True(this.Place("CVA").IsCareView);

		CSS_Session.Current.Services.Clear();
		Assert.Equal("Unable to access Site object.", Assert.Throws<ApplicationException>(() => new BEHC32Button()).Message);
	}

	[Fact]
	public void NumericSiteUrlBecomesHostNameAndGetsListeningIpPort() {
		BEHC32Button button = this.Place("IHS");
		Assert.Empty(Show(button, this.siteServer.DocumentUrl.Replace("localhost", "127.0.0.1")));
		Assert.Equal(this.siteServer.DocumentUrl, button.SiteUrl);
		// GetIpPort returns the existing listener for an address it has seen, so calling it again
		// returns the same "address:port" that the button was given.
		Assert.Equal(this.listening.GetIpPort(IPAddress.Loopback), button.localIpPort);
		Assert.True(button.Enabled);
	}

	[Fact]
	public void SiteUrlThatIsNoUriDefersLoadUntilNextSiteUrl() {
		BEHC32Button button = this.Place("IHS");
		Assert.Contains("is not a valid URI", Assert.Single(Show(button, "no uri")));
		Assert.Empty(button.localIpPort);

		// Setting a valid SiteUrl on the shown button loads it with no message and fills
		// localIpPort.
		Assert.Empty(Messages(() => button.SiteUrl = this.siteServer.DocumentUrl));
		Assert.NotEmpty(button.localIpPort);
	}

	[Theory]
	[InlineData("otherhost", "/csp/C32TEST/ccd.xml", "is not the same as session host 'otherhost'")]
	[InlineData("localhost", "/csp/C32OTHER/ccd.xml", "namespace 'C32OTHER' does not have required relationship to session host namespace 'TEST'")]
	public void SiteUrlOffTheSessionServerOrFacilityDisablesButton(string sessionHost, string path, string message) {
		BEHC32Button button = this.Place("IHS");
		CSS_Session.Current.HostName = sessionHost;
		// Keeps the server's port but swaps in the given path.
		Assert.Contains(message, Assert.Single(Show(button, new Uri(new Uri(this.siteServer.DocumentUrl), path).ToString())));
		Assert.False(button.Enabled);
	}

	[Fact]
	public void WithoutListeningServiceClickWarnsAndOpensNothing() {
		BEHC32Button button = this.Place("IHS", false);
		Assert.Contains("Unable to access C32 Viewer Listening Service", Assert.Single(Show(button, this.siteServer.DocumentUrl)));
		Assert.Contains("has not completed inialization", Assert.Single(Click(button)));
		Assert.Null(button.actionForm);
	}

	[Fact]
	public void ClickShowsDocumentAndHoldsNextRequestUntilViewerCloses() {
		BEHC32Button button = this.Place("IHS");
		Show(button, this.siteServer.DocumentUrl);
		// Deleting the old HTML file proves that the file read below was written by this click.
		File.Delete("C:/C32/c32.html");
		Assert.Empty(Click(button));
		Assert.Equal(this.siteServer.DocumentUrl, button.actionForm.Text);
		string html = File.ReadAllText("C:/C32/c32.html");
		Assert.Contains("Jane Testpatient", html);
		Assert.Contains("Allergies", html);
		Assert.Contains("Medications", html);
		Assert.True(this.Requested("/csp/C32TEST/ccd.xml?IpPort=" + Uri.EscapeDataString(button.localIpPort)));

		BEHCCDC32Comp viewer = button.actionForm;
		// While the viewer is open, the request has not completed, so a second click only warns.
		Assert.Contains("A C32 request is outstanding", Assert.Single(Click(button)));
		// A user close is cancelled and only hides the viewer, but it completes the request. The
		// next click therefore reuses the same viewer and shows it again.
		viewer.Close();
		Assert.False(viewer.Visible);
		Assert.Empty(Click(button));
		Assert.Same(viewer, button.actionForm);
		Assert.True(viewer.Visible);
		viewer.Close();
	}

	[Fact]
	public void SiteServerThatDoesNotAnswerGivesViewerMessage() {
		BEHC32Button button = this.Place("IHS");
		// The download fails here, but the viewer was shown before the download, so it is still
		// visible when its message appears.
		Show(button, "http://localhost:" + FreePort() + "/csp/C32TEST/ccd.xml");
		Assert.Contains("Unable to load C32 document", Assert.Single(Click(button)));
		Assert.True(button.actionForm.Visible);
		button.actionForm.Close();
	}

	[Fact]
	public void CareViewTakesDocumentServiceUrlAndOpensViewerWithoutListeningService() {
		BEHC32Button button = this.Place("CVA", false);
		button.SiteUrl = "http://localhost/given";
		Assert.Equal("http://localhost/given", button.SiteUrl);

		// For a CareView site, showing the button replaces the given URL with this broker answer,
		// and no listening service is needed.
		RPCs.Answers["CIAVMRPC GETPAR^DOCUMENT SERVICE URL^ALL"] = new string[] { this.siteServer.DocumentUrl };
		Assert.Empty(Show(button, "http://localhost/given"));
		Assert.Equal(this.siteServer.DocumentUrl, button.SiteUrl);
		Assert.Empty(Click(button));
		Assert.Equal(this.siteServer.DocumentUrl, button.actionForm.Text);
		Assert.Contains("Jane Testpatient", File.ReadAllText("C:/C32/c32.html"));
		// Matches only a request with no query string, because no IpPort is added here.
		Assert.True(this.Requested("/csp/C32TEST/ccd.xml"));
		button.actionForm.Close();
	}

	[Fact]
	public void DesignerPropertiesSetCaptionAndBackColor() {
		BEHC32Button button = this.Place("IHS");
		button.CAPTION = "C32";
		// The low byte 0xFF maps to red, so the value is read as blue, green, red from high byte
		// to low byte.
		button.BACKGROUNDCOLOR = 0x0000FF;
		Assert.Equal("C32", button.Button.Text);
		Assert.Equal(Color.Red.ToArgb(), button.BackColor.ToArgb());
	}
}
