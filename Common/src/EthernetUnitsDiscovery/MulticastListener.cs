using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Common.EthernetUnitsDiscovery
{
	/// <summary>
	/// Hears the units' announcements: datagrams a unit sends to the multicast group on DISCOVERY_PORT.
	/// The unit is known by the address it sends from. The group is joined on the interface named by the
	/// "MulticastInterface" application setting (by default the system's choice).
	/// </summary>
	public class MulticastListener
	{
		public const int DISCOVERY_PORT = 7777;
		public const string INTERFACE_SETTING = "MulticastInterface";

		private readonly IPAddress __GroupAddress;
		private UdpClient __Client;
		private volatile Wildcard __IPFilter;

		public event UnitFoundDelegate UnitFound;

		public MulticastListener(string groupAddress)
		{
			__GroupAddress = IPAddress.Parse(groupAddress);
		}

		/// <summary> Only units whose address matches this pattern (* and ?) are found. </summary>
		public string IPFilter
		{
			set { __IPFilter = new Wildcard(value); }
		}

		/// <summary> Joins the group and listens in the background until Stop. </summary>
		public void ServeForever()
		{
			__Client = new UdpClient();
			// ReuseAddress must be set before Bind to take effect; it lets other listeners on this
			// machine bind DISCOVERY_PORT too.
			__Client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			__Client.Client.Bind(new IPEndPoint(IPAddress.Any, DISCOVERY_PORT));
			__Client.JoinMulticastGroup(__GroupAddress, IPAddress.Parse(ConfigurationManager.AppSettings[INTERFACE_SETTING] ?? "0.0.0.0"));

			var thread = new Thread(Serve);
			thread.IsBackground = true;
			thread.Name = GetType().Name;
			thread.Start(__Client);
		}

		private void Serve(object client)
		{
			var endPoint = new IPEndPoint(IPAddress.Any, 0);
			try
			{
				while (true)
				{
					((UdpClient)client).Receive(ref endPoint);
					string ip = endPoint.Address.ToString();
					// The filter and handler are read once per datagram, so a concurrent filter
					// change or unsubscribe cannot happen between the check and the call.
					var filter = __IPFilter;
					var handler = UnitFound;
					if (handler != null && (filter == null || filter.IsMatch(ip)))
						handler(new FoundEthernetUnit(ip));
				}
			}
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
		}

		/// <summary>
		/// Closing the client makes the blocking Receive throw, and Serve ends quietly on that
		/// exception.
		/// </summary>
		public void Stop()
		{
			if (__Client != null)
				__Client.Close();
			__Client = null;
		}
	}
}
