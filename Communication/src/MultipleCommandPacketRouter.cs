/*
 * Sends commands to discovered Ethernet units through one shared MultipleTcpPacketManager. It
 * picks a byte-level quick path or a standard packet path by command name. The manager's UnitFound
 * events are passed on to this class's subscribers. Both send paths turn an exception answer into
 * ErrorOnUnitException.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using Common.EthernetUnitsDiscovery;
using Communication.Tcp;

namespace Communication
{
	public class MultipleCommandPacketRouter
	{
		private readonly MultipleTcpPacketManager __PacketManager;

		/// <summary>
		/// Lets Initialize call Listen only once. Stop never clears it, so calling Initialize after
		/// Stop does nothing.
		/// </summary>
		private bool __IsInitialized;

		public event UnitFoundDelegate UnitFound;

		private readonly string[] __QuickCommands;

		public MultipleCommandPacketRouter(string[] quickCommands)
		{
			Contract.Requires<ArgumentNullException>(quickCommands != null);

			__QuickCommands = quickCommands;
			__PacketManager = new MultipleTcpPacketManager();
			__PacketManager.UnitFound += PacketManager_UnitFound;
			__IsInitialized = false;
		}

		public FoundEthernetUnit[] AvailableUnits
		{
			// Returns a copy of the keys, so it includes units whose gateway is null or
			// disconnected.
			get { return __PacketManager.UnitToGatewayMap.Keys.ToArray(); }
		}

		protected CommandPacket SendQuickCommand(FoundEthernetUnit unit, CommandPacket command)
		{
			var serializer = new QuickCommandSerializer();
			var data = serializer.TransformToBytes(command);
			var returnedData = __PacketManager.SendQuickCommand(unit, data);
			var returnedPacket = serializer.ToCommonAnswer(returnedData);

			if (returnedPacket.IsException)
			{
				// A first parameter "timeout" gives "[Cossack Unit] timeout". An empty or
				// non-string first parameter leaves only the prefix.
				var message = "[Cossack Unit] ";
				if (returnedPacket.Parameters.Length > 0 &&
					returnedPacket.Parameters[0] is string)
				{
					message += (string)returnedPacket.Parameters[0];
				}

				throw new ErrorOnUnitException(message);
			}

			return returnedPacket;
		}

		protected CommandPacket SendStandardCommand(FoundEthernetUnit unit, CommandPacket command)
		{
			var adapter = new CommandPacketAdapter();
			var packet = adapter.TransformToDataPacket(command);
			var returnedPacket = __PacketManager.Send(unit, packet);
			var returnedCommand = adapter.TransformToCommandPacket(returnedPacket);

			if (returnedCommand.IsException)
			{
				var message = "[Cossack Unit] ";
				if (returnedCommand.Parameters.Length > 0 &&
					returnedCommand.Parameters[0] is string)
				{
					message += (string)returnedCommand.Parameters[0];
				}

				throw new ErrorOnUnitException(message);
			}

			return returnedCommand;
		}

		public void Initialize()
		{
			if (__IsInitialized)
			{
				return;
			}

			__PacketManager.Listen();
			__IsInitialized = true;
		}

		public bool IsConnected(FoundEthernetUnit unit)
		{
			Contract.Requires<ArgumentNullException>(unit != null);

			// The key is checked first so the indexer is never read for an unknown unit, and the
			// null check comes before IsConnected.
			return __PacketManager.UnitToGatewayMap.ContainsKey(unit) &&
				__PacketManager.UnitToGatewayMap[unit] != null &&
				__PacketManager.UnitToGatewayMap[unit].IsConnected;
		}

		public CommandPacket Send(FoundEthernetUnit unit, CommandPacket command)
		{
			CommandPacket packet;
			// An exact, case-sensitive match against the constructor's list routes the command
			// through QuickCommandSerializer; any other name uses CommandPacketAdapter.
			if (__QuickCommands.Contains(command.CommandName))
			{
				packet = SendQuickCommand(unit, command);
			}
			else
			{
				packet = SendStandardCommand(unit, command);
			}

			return packet;
		}

		public void Stop()
		{
			__PacketManager.Stop();
		}

		public void UpdateIPFilter(string newIPFilter)
		{
			Contract.Requires<ArgumentNullException>(newIPFilter != null);

			__PacketManager.UpdateIPFilter(newIPFilter);
		}

		private void PacketManager_UnitFound(FoundEthernetUnit unit)
		{
			// With no subscribers the found unit is dropped.
			if (UnitFound != null)
			{
				UnitFound(unit);
			}
		}
	}
}
