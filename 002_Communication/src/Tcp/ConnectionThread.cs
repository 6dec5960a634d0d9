using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Threading;

using Common;
using EthernetUnitsDiscovery = Common.EthernetUnitsDiscovery;

namespace Communication.Tcp
{
    [ManageableJobStopableAttribute]
    class ConnectionThread : ManagableThreadJob
    {
        Dictionary<EthernetUnitsDiscovery.FoundEthernetUnit, OneUnitTcpPacketGateway> __UnitToGatewayMap;

        internal ConnectionThread(Dictionary<EthernetUnitsDiscovery.FoundEthernetUnit, OneUnitTcpPacketGateway> unitToGatewayMap)
        {
            Contract.Requires<ArgumentNullException>(unitToGatewayMap != null, "unitToGatewayMap");
            

            __UnitToGatewayMap = unitToGatewayMap;
        }

        protected override void JobProc(Object Context)
        {           
            while (CompleteonStatus != JobCompleteonStatus.Stopped)
            {
                EthernetUnitsDiscovery.FoundEthernetUnit exceptionUnit = null;

                foreach (var unit in __UnitToGatewayMap.Keys)
                {
                    try
                    {
                        var router = __UnitToGatewayMap[unit];

                        if (!(router.IsConnected))
                        {
                            router.ConnectToServer();
                        }
                    }
                    catch (TcpCommunicationException)
                    {
                        exceptionUnit = unit;
                    }
                    catch (Exception)
                    {
                        exceptionUnit = unit;
                    }
                    if (exceptionUnit != null)
                    {
                        break;
                    }
                }
                if (exceptionUnit != null)
                {
                    __UnitToGatewayMap.Remove(exceptionUnit);
                }
                Thread.Sleep(100);
            }
        }

        internal void Start()
        {
            Start(null);
        }

        public override void Stop() //must be unpublic but we used old ManagableThreadJob class
        {
            __TargetThread.Abort();
            base.Stop();
        }
    }
}
