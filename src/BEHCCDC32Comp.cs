/*
 * Downloads the site's C32 XML into a fixed folder, turns it into HTML with a fixed stylesheet
 * there, and shows the result in a browser that fills the form. The constructor stores the URL,
 * the listening "address:port" and a completion callback. Begin shows the form first and then runs
 * the download, transform and navigate steps, reporting any failure in a message box rather than
 * throwing. Every close runs the callback, but a user's close only hides the form so the same
 * instance can serve the next request.
 */
using System;
using System.Net;
using System.Windows.Forms;
using System.Xml.Xsl;

namespace BEHCCDC32 {
	public enum OpModeType { Classic }

	/// <summary>C32 viewer: loads the site's C32 document, transformed to HTML, to a browser.</summary>
	public class BEHCCDC32Comp : Form {
		public delegate void SetCompleteType();

		internal WebBrowser browser = new WebBrowser();
		private string siteUrl;
		private string localIpPort;
		private SetCompleteType setComplete;

		public BEHCCDC32Comp(OpModeType opMode, string siteUrl, CIA_CSS.ICSS_Session session, string localIpPort, SetCompleteType setComplete) {
			this.siteUrl = siteUrl;
			this.localIpPort = localIpPort;
			this.setComplete = setComplete;
			this.browser.Dock = DockStyle.Fill;
			this.Controls.Add(this.browser);
			this.FormClosing += new FormClosingEventHandler(this.BEHCCDC32Comp_FormClosing);
		}

		/// <summary>Request the C32 document and show it.</summary>
		public void BEHCCDC32Comp_Begin() {
			this.Show();
			try {
				string url = this.siteUrl;
				if (!string.IsNullOrEmpty(this.localIpPort)) {
					url += (url.IndexOf('?') < 0 ? "?" : "&") + "IpPort=" + Uri.EscapeDataString(this.localIpPort);
				}
				using (WebClient client = new WebClient()) {
					client.DownloadFile(url, @"C:\C32\c32.xml");
				}
				XslCompiledTransform xslt = new XslCompiledTransform();
				xslt.Load(@"C:\C32\ccd.xsl");
				xslt.Transform(@"C:\C32\c32.xml", @"C:\C32\c32.html");
				this.browser.Navigate(@"C:\C32\c32.html");
			} catch (Exception exc) {
				MessageBox.Show("BEHCCDC32Comp: Unable to load C32 document from '" + this.siteUrl + "': " + exc.Message, "BEHCCDC32Comp - Request.", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>The user's close hides the viewer for the next request; either close completes this one.</summary>
		private void BEHCCDC32Comp_FormClosing(object sender, FormClosingEventArgs e) {
			if (e.CloseReason == CloseReason.UserClosing) {
				e.Cancel = true;
				this.Hide();
			}
			this.setComplete();
		}
	}
}
