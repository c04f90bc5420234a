// Stand-in for the host forms framework (its session, site, button base and RPC broker), which cannot be had here.
// It is not the host: it holds only the members that BEHC32Button calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CIA_CSS {
	[ComImport, Guid("0E5C6A52-3F0B-4C57-9E57-3C2A1B7D0C01"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ICSS_Server {
		ICSS_Session Session { get; }
	}

	[ComImport, Guid("0E5C6A52-3F0B-4C57-9E57-3C2A1B7D0C02")]
	public class CSS_Server : ICSS_Server {
		public virtual extern ICSS_Session Session { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }
	}

	/// <summary>The server object: a COM wrapper whose calls reach the host's one session.</summary>
	public class CSS_ServerClass : CSS_Server {
		static CSS_ServerClass() {
			ExtensibleClassFactory.RegisterObjectCreationCallback(delegate { return Marshal.GetIUnknownForObject(new Server()); });
		}

		private class Server : ICSS_Server {
			public ICSS_Session Session { get { return CSS_Session.Current; } }
		}
	}

	public interface ICSS_Session {
		string HostName { get; }
		int SessionID { get; }
		object FindServiceByCLSID(Guid clsid);
	}

	/// <summary>The host's one session: the server it is joined to and the services registered in it.</summary>
	public class CSS_Session : ICSS_Session {
		public static readonly CSS_Session Current = new CSS_Session();
		public readonly Dictionary<Guid, object> Services = new Dictionary<Guid, object>();

		public string HostName { get; set; }
		public int SessionID { get { return 1; } }

		public void Register(object service) {
			this.Services[service.GetType().GUID] = service;
		}

		public object FindServiceByCLSID(Guid clsid) {
			object service;
			this.Services.TryGetValue(clsid, out service);
			return service;
		}
	}
}

namespace CSS_Site {
	public interface ICSS_Site {
		string AgencyCode { get; }
	}

	[Guid("0E5C6A52-3F0B-4C57-9E57-3C2A1B7D0C03")]
	public class SiteClass : ICSS_Site {
		public string AgencyCode { get; set; }
	}
}

namespace vcActiveForms {
	public interface IvcButton {
	}
}

namespace FENLEVEL.VC.ActiveForms {
	public class TvcButton : UserControl {
		public Button Button { get; } = new Button { Dock = DockStyle.Fill };
		public string HelpFile { get; set; }
		public string Caption { get; set; }

		public TvcButton() {
			this.Controls.Add(this.Button);
		}
	}
}

namespace FENLEVEL.Server {
	/// <summary>The broker: answers each call from the table the host fills, keyed "name^param^...".</summary>
	public static class RPCs {
		public static readonly Dictionary<string, string[]> Answers = new Dictionary<string, string[]>();

		public static string[] Call(params object[] nameAndParams) {
			string[] answer;
			return Answers.TryGetValue(string.Join("^", nameAndParams), out answer) ? answer : new string[0];
		}

		public static void CallRPCList(string name, out ArrayList list, int param) {
			list = new ArrayList(Call(name, param));
		}
	}
}

namespace FENLEVEL.VC.Common {
	public static class VCInit {
		public static string CallRPCStr(string name, string param1, string param2) {
			return string.Join("\n", FENLEVEL.Server.RPCs.Call(name, param1, param2));
		}
	}
}
