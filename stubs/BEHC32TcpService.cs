// Stand-in for the host's C32 listening service, which cannot be had here: it only listens, once per address.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace BEHC32Service {
	public interface IBEHC32TcpService {
		string GetIpPort(IPAddress address);
	}

	[Guid("0E5C6A52-3F0B-4C57-9E57-3C2A1B7D0C04")]
	public class BEHC32TcpService : IBEHC32TcpService {
		private readonly Dictionary<IPAddress, TcpListener> listeners = new Dictionary<IPAddress, TcpListener>();

		/// <summary>Starts listening on the address, on a port the system picks, and answers "address:port".</summary>
		public string GetIpPort(IPAddress address) {
			TcpListener listener;
			if (!this.listeners.TryGetValue(address, out listener)) {
				listener = new TcpListener(address, 0);
				listener.Start();
				this.listeners[address] = listener;
			}
			return listener.LocalEndpoint.ToString();
		}
	}
}
