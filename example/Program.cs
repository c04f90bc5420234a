// Example host: does the host framework's part, places one BEHC32Button on a form and runs it.
using System;
using System.Windows.Forms;
using BEHCCDC32;

namespace BEHC32Host {
	static class Program {
		/// <summary>Arguments: session server name, site agency code, facility, site URL.</summary>
		[STAThread]
		static void Main(string[] args) {
			CIA_CSS.CSS_Session.Current.HostName = args[0];
			CIA_CSS.CSS_Session.Current.Register(new CSS_Site.SiteClass { AgencyCode = args[1] });
			CIA_CSS.CSS_Session.Current.Register(new BEHC32Service.BEHC32TcpService());
			FENLEVEL.Server.RPCs.Answers["CIANBRPC GETINFO^1"] = new string[] { "CIAUCI=\"" + args[2] + "\"" };

			Form form = new Form();
			BEHC32Button button = new BEHC32Button();
			form.Controls.Add(button);
			button.SiteUrl = args[3];
			// The host disposes its buttons when their form closes: under Mono, a message box shown later, while Application.Run disposes the form, leaves it running.
			form.FormClosed += delegate { button.Dispose(); };
			Application.Run(form);
		}
	}
}
