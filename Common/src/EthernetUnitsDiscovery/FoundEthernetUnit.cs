/*
 * Holds the IP address string of a discovered device; two instances are equal, and hash alike,
 * exactly when their address strings match with ordinal string comparison.
 */
namespace Common.EthernetUnitsDiscovery
{
	/// <summary> Обнаруженное Устройство </summary>
	public class FoundEthernetUnit
	{
		private string __IpAddress;

		public FoundEthernetUnit(string ip)
		{
			__IpAddress = ip;
		}

		public string IpAddress
		{
			get
			{
				return __IpAddress;
			}
		}

		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is FoundEthernetUnit))
			{
				return false;
			}
			FoundEthernetUnit other = (FoundEthernetUnit)obj;
			return __IpAddress == other.__IpAddress;
		}

		public override int GetHashCode()
		{
			return __IpAddress.GetHashCode();
		}
	}
}
