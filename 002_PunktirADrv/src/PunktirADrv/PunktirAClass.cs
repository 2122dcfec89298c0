/*
 * Serves as the COM-visible driver class: it creates network clients (PunktirANet) and local
 * device instances (TPunktirAInt), owns the configuration object that PunktirANet.ControlDevice
 * reaches through IPunktirAClass, and routes JSON network messages. InitDriverClass must run
 * before the configuration is used, and DoneDriverClass drops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BastionCommonConst;
using DriverConfig;                                                                  // Область параметров драйвера
using TelnoLio.Drivers.BaseDrv;        
using Fors.Bastion.Com;                                                              // Универсальные интерфейсы
using Newtonsoft.Json;

namespace PunktirADrv
{
    /// <summary>
    /// Класс драйвера
    /// </summary>
    // GUID для класса драйвера необходимо генерировать заново для каждого драйвера!
    [Guid("09464B98-6DDF-4822-8A1A-4AFD8589BAF9")]
    [ComVisible(true)]
    public sealed class PunktirAClass : BaseDrvClass, IPunktirAClass
    {
        /// <summary>
        /// Stays null when TDriverConfig construction throws in InitDriverClass, and after
        /// DoneDriverClass, so readers going through IPunktirAClass can get null.
        /// </summary>
        IDriverConfigVer3 FPunktirAConfig;
        List<IBNetDriver> FNetInstanceList => NetInstanceList;

        /// <summary>
        /// Explicit implementations, visible only through an IPunktirAClass reference such as the
        /// cast in PunktirANet.ControlDevice.
        /// </summary>
        IDriverConfigVer3 IPunktirAClass.PunktirAConfig => FPunktirAConfig;
        List<IBNetDriver> IPunktirAClass.NetInstanceList => FNetInstanceList;

        public PunktirAClass()
        {
            DriverName = TParameters.DriverName;
            DRIVERID = TParameters.DriverID;
            RibbonName = TParameters.RibbonName;
            DriverCID = TParameters.DriverCID;
            LicDevType = TParameters.LicensedDevType;
        }

        public override IBNetDriver CreateClient(int APort, int ASocket)
        {
            // The core must implement IBCore3 for this cast; each client gets its own TNetProxy
            // over the core's net manager.
            IBNetDriver Client = new PunktirANet((Core as IBCore3).NetManager);

            AddNetDriver(Client);
            Client.CreateInit(APort, ASocket, this);

            return Client;
        }
        
        public override object CreateInst(int APort, int ASocket)
        {
            IBCustomDevice Inst = new TPunktirAInt();
            
            AddLocalDriver(Inst);
            Inst.CreateInit(APort, ASocket, this);
            
            return Inst;
        }

        /// <summary>
        /// Every port and socket gets the same action list name.
        /// </summary>
        public override string GetNetActionListName(int APort, int ASocket)
        {
            return TParameters.RibbonName;
        }

        public override void InitDriverClass()
        {
            try
            {
              // A failure is only logged, so the driver keeps loading without a configuration.
              FPunktirAConfig = new TDriverConfig();
            }
            catch (Exception ex)
            {
                TLogCommonFunc.ErrorMes($"Ошибка в InitDriverClass: {ex.Message}");
            }
        }

        public override void DoneDriverClass()
        {
            FPunktirAConfig = null;
            base.DoneDriverClass();
        }

        
        public override void ReceiveNetString(string AStr, int AID)
        {
          TNetMessage Message = JsonConvert.DeserializeObject<TNetMessage>(AStr);
          if (Message == null) return;
          // The host handles only queries and other processes handle only replies; a reply
          // arriving at the host, or a query arriving elsewhere, is dropped.
          if ((Core as IBCore4).IsDriverHost())
          {
            if (Message.IsQuery) // Запрос от сетевого драйвера
            {
              if (AID == -1) // Broadcast
              {                
                // AID -1 fans the query out to every local instance without awaiting; otherwise
                // only the first instance whose Port equals AID gets it, and no match means no
                // action. Instances not implementing IPunktirAInt are skipped.
                LocalInstanceList.ForEach((Inst)=>(Inst as IPunktirAInt)?.ProcessCommandRequestAsync(Message));
              }
              else // Локальный драйвер с известным Port (для внешних команд управления)
                (LocalInstanceList.FirstOrDefault(Inst => Inst.Port == AID) as IPunktirAInt)?.ProcessCommandRequestAsync(Message);
            }
          }
          else
          if (!Message.IsQuery) // Ответ на запрос этого (локального) драйвера
          {
            // Each network client gets every reply; TNetProxy.ProcessServerResponse ignores
            // replies carrying another HostGUID, so only the requesting proxy's pending wait
            // completes.
            NetInstanceList.ForEach(Net => (Net as IPunktirANet)?.NetMessanger.ProcessServerResponse(AStr));
          }
        }

        public override string GetHelpFileName() { return ""; }
        public override void DrvWindows(int AAction) { }
        public override void OnDrvServerConnectionLost(int APort, int ASocket) {}
        public override void OnDrvServerConnectionRestore(int APort, int ASocket) {}
        public override void OnDBConnectionLost() {}
        public override void OnDBConnectionRestore() {}
        public override void OnUpdateDrvList(ushort ADrvOperation, bool ANoReload) {}
        public override void UpdateLicenseObject(int AObjectID, bool AFlag) {}
    }
}
