/*
 * Background job that keeps every gateway in a shared unit-to-gateway map connected. Each pass
 * copies the map under the shared lock, calls ConnectToServer on disconnected gateways, removes
 * the first failing unit from the shared map, and sleeps 100 ms. Passes repeat until the job
 * status becomes Stopped; the map and its lock come from the creator.
 */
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
        readonly object __MapLock;

        internal ConnectionThread(Dictionary<EthernetUnitsDiscovery.FoundEthernetUnit, OneUnitTcpPacketGateway> unitToGatewayMap, object mapLock)
        {
            Contract.Requires<ArgumentNullException>(unitToGatewayMap != null, "unitToGatewayMap");
            

            __UnitToGatewayMap = unitToGatewayMap;
            __MapLock = mapLock;
        }

        protected override void JobProc(Object Context)
        {           
            while (CompleteonStatus != JobCompleteonStatus.Stopped)
            {
                EthernetUnitsDiscovery.FoundEthernetUnit exceptionUnit = null;
                Dictionary<EthernetUnitsDiscovery.FoundEthernetUnit, OneUnitTcpPacketGateway> unitToGatewayMap;
                lock (__MapLock)
                {
                    // Copying under the lock lets connection attempts run without holding it, so
                    // other threads can change the map during the pass.
                    unitToGatewayMap = new Dictionary<EthernetUnitsDiscovery.FoundEthernetUnit, OneUnitTcpPacketGateway>(__UnitToGatewayMap);
                }

                foreach (var unit in unitToGatewayMap.Keys)
                {
                    try
                    {
                        var gateway = unitToGatewayMap[unit];

                        if (!(gateway.IsConnected))
                        {
                            gateway.ConnectToServer();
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
                    // The pass stops at the first failing unit, so at most one unit is dropped per
                    // pass and units later in the copy wait for the next pass.
                    if (exceptionUnit != null)
                    {
                        break;
                    }
                }
                if (exceptionUnit != null)
                {
                    // Removal applies to the shared map, not the copy, and the unit is not retried
                    // unless it is added to the map again.
                    lock (__MapLock)
                    {
                        __UnitToGatewayMap.Remove(exceptionUnit);
                    }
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
            // The worker thread is aborted before the base Stop runs, so the loop ends even during
            // Thread.Sleep.
            __TargetThread.Abort();
            base.Stop();
        }
    }
}
