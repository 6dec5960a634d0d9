/*
 * Keeps one TCP gateway for each unit announced by multicast discovery and sends packets to a
 * chosen unit. The listener's UnitFound event creates a gateway for a new unit under __MapLock,
 * and the same dictionary and lock are handed to ConnectionThread. Sends read a locked snapshot of
 * the map, reject a unit that has no gateway or a disconnected one, and otherwise pass bytes to
 * that unit's gateway. Listen starts discovery and then the connection thread; Stop halts both and
 * then stops each connected gateway.
 */
namespace Communication.Tcp
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Net.Sockets;
    using Common.EthernetUnitsDiscovery;

    class MultipleTcpPacketManager
    {
        private const string COSSACK_UNIT_GROUP_ADDRESS = "224.2.0.5";

        /// <summary>
        /// Guards __UnitToGatewayMap here and in ConnectionThread, which receives this same object.
        /// </summary>
        private readonly object __MapLock = new object();

        private readonly MulticastListener                                __MulticastListener;
        private readonly Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway> __UnitToGatewayMap;
        private readonly ConnectionThread    __ConnectionThread;

        public event UnitFoundDelegate UnitFound;

        internal MultipleTcpPacketManager()
        {
            __MulticastListener = new MulticastListener(COSSACK_UNIT_GROUP_ADDRESS);
            __MulticastListener.UnitFound += MulticastListener_UnitFound;

            __UnitToGatewayMap = new Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway>();

            __ConnectionThread = new ConnectionThread(__UnitToGatewayMap, __MapLock);
        }

        /// <summary>
        /// Returns a shallow copy taken under the lock, so callers can look up units without
        /// holding it; the gateways themselves are shared, not copied.
        /// </summary>
        internal Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway> UnitToGatewayMap
        {
            get
            {
                Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway> result;
                lock (__MapLock)
                {
                    result = new Dictionary<FoundEthernetUnit, OneUnitTcpPacketGateway>(__UnitToGatewayMap);
                }
                return result;
            }
        }


        internal void Listen()
        {
            __MulticastListener.ServeForever();

            __ConnectionThread.Start();
        }

        internal void Stop()
        {
            __MulticastListener.Stop();

            __ConnectionThread.Stop();

            lock (__MapLock)
            {
                foreach (var gateway in __UnitToGatewayMap.Values)
                {
                    if (gateway.IsConnected)
                    {
                        gateway.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Looks the unit up in the snapshot; a missing gateway throws MissingGatewayException and
        /// a disconnected one throws NotConnectedGatewayException, both before anything is
        /// serialized.
        /// </summary>
        internal DataPacket Send(FoundEthernetUnit unit, DataPacket dataPacket)
        {
            __ContractsRuntime.Requires<ArgumentNullException>(unit != null, "unit", "unit != null");
            __ContractsRuntime.Requires<ArgumentNullException>(dataPacket != null, "dataPacket", "dataPacket != null");

            UnitToGatewayMap.TryGetValue(unit, out var gateway);

            if (gateway == null)
            {
                throw new MissingGatewayException();
            }
            if (!gateway.IsConnected)
            {
             throw new NotConnectedGatewayException();   
            }

            var formatter = new BinaryDataFormatter();

            var request = formatter.Serialize(dataPacket);
            var answerBytes = gateway.Send(request);

            return formatter.Deserialize(answerBytes);
        }

        /// <summary>
        /// Same checks as Send, but the bytes go to the gateway and come back without packet
        /// formatting.
        /// </summary>
        internal byte[] SendQuickCommand(FoundEthernetUnit unit, byte[] byteData)
        {
            __ContractsRuntime.Requires<ArgumentNullException>(unit != null, "unit", "unit != null");
            __ContractsRuntime.Requires<ArgumentNullException>(byteData != null, "byteData", "byteData != null");

            UnitToGatewayMap.TryGetValue(unit, out var gateway);
            
            if (gateway == null)
            {
                throw new MissingGatewayException();
            }
            if (!gateway.IsConnected)
            {
               throw new NotConnectedGatewayException();   
            }

            return gateway.Send(byteData);
        }

        /// <summary>
        /// Sends one byte and returns the first byte of the answer; an empty answer makes the
        /// indexing throw IndexOutOfRangeException.
        /// </summary>
        internal byte Ping(FoundEthernetUnit unit, byte b)
        {
            var answer = SendQuickCommand(unit, new[] { b });
            return answer[0];
        }

        /// <summary>
        /// Null is rejected; any other string is handed to the listener as is.
        /// </summary>
        internal void UpdateIPFilter(string newIPFilter)
        {
            __ContractsRuntime.Requires<ArgumentNullException>(newIPFilter != null, "newIPFilter", "newIPFilter != null");
            
            __MulticastListener.IPFilter = newIPFilter;
        }


        /// <summary>
        /// Only the first sighting of a unit creates a gateway, on the default send/receive port;
        /// UnitFound is raised inside the lock, so subscribers run while the map is held.
        /// </summary>
        private void MulticastListener_UnitFound(FoundEthernetUnit unit)
        {
            lock (__MapLock)
            {
                if (!__UnitToGatewayMap.ContainsKey(unit))
                {
                    var gateway = new OneUnitTcpPacketGateway(unit.IpAddress, CommunicationConstants.DEFAULT_SEND_RECEIVE_PORT);
                    __UnitToGatewayMap.Add(unit, gateway);

                    if (UnitFound != null)
                    {
                        UnitFound(unit);
                    }
                }
            }
        }

    }

    /// <summary>
    /// Thrown when the unit's gateway exists but is not connected.
    /// </summary>
    public class NotConnectedGatewayException : ErrorOnUnitException
    {
        public NotConnectedGatewayException(string message) : base(message) {}
        public NotConnectedGatewayException() : this("Socket is not connected.") {}
    }    

    /// <summary>
    /// Thrown when no gateway has been created for the unit.
    /// </summary>
    public class MissingGatewayException : ErrorOnUnitException
    {
        public MissingGatewayException(string message) : base(message) {}
        public MissingGatewayException()               : this("TCP client not found.") {}
    }
}
