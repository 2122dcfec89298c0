/*
 * Implements the network-side control commands. For the config action, ControlDevice locks the
 * devices and asks each network instance's host, through TNetProxy, for its configuration state.
 * It then gathers unreachable drivers and returned hashes, asks the user how to proceed, and opens
 * the configurator owned by PunktirAClass. The update-states action broadcasts a GetDevStates
 * query. Replies reach NetMessanger through PunktirAClass.ReceiveNetString.
 */
using Fors.Bastion.Com;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using BastionCommonConst;
using DriverConfig;
using TelnoLio.Drivers.BaseDrv;

namespace PunktirADrv
{
    /// <summary>
    /// Класс сетевого взаимодействия
    /// </summary>
    // GUID для класса необходимо генерировать заново для каждого драйвера!
    [Guid("66C45ED2-CA40-4172-80D8-A4335B8F70A9")]
    [ComVisible(true)]
    [ComDefaultInterface(typeof(IPunktirANet))]
    public class PunktirANet : BaseDrvNet, IPunktirANet
    {
        /// <summary>
        /// One proxy per instance, each with its own HostGUID, so replies to another instance's
        /// requests are ignored here.
        /// </summary>
        public TNetProxy NetMessanger { get; set; }
        public PunktirANet(IBNetManager ANetManager) : base()
        {
            NetMessanger = new TNetProxy(ANetManager);
        }
        
        /// <inheritdoc />
        public override void ReceiveLimit(int AModuleCID, int ACount) {}
        public override void UpdateLicenseObject(int AObjectID, bool AFlag) {}
        
        public override bool ControlDevice(int ADevice, int ADevType, int AActionCode, string AUserName, TControlSource ASource, string AParamValue)
        {
          // Only device type 0 is handled; any other is refused.
          if (ADevType != 0)
          {
                return false;
          }
           
          switch (AActionCode)
          {
            case TParameters.cmdConfig: //Action code==0 ==> drvConfig
              {
                try
                {
                  if (OwnerClass.Core is IBCore3)
                  {
                    // If the lock is refused, the locker's name is logged and the method ends with
                    // true; once the lock is taken, the finally block releases it on every return
                    // below.
                    if ((OwnerClass.Core as IBCore3).LockManager.LockDevices(Port, out int lockID, out string lockerName))
                    {
                      try
                      {
                        if (OwnerClass is IPunktirAClass OwnerClassCasted)
                        {
                          Dictionary<int, string> DeviceIDHashDict = new Dictionary<int, string>();
                          HashSet<string> errorList = new HashSet<string>();
                          
                          // Instances are queried one after another, so each reachable but silent
                          // host adds GetConfig's 5000 ms wait; three such hosts cost about 15
                          // seconds.
                          foreach (IBNetDriver NetDrv in OwnerClassCasted.NetInstanceList)
                          {
                            IBSubDevice LocalDrv = (OwnerClass.Core as IBCore3).DeviceManager.GetDriverDevice(NetDrv.Port);
                            // Instances whose device is not server-connected are not queried and
                            // are reported by name instead.
                            if (!(LocalDrv as IBSubDeviceExtendedState).IsServerConnected)
                            {
                              errorList.Add(LocalDrv.Name);
                              continue;
                            }
                            try
                            {
                              // A null result from GetConfig (no reply in time) or a malformed
                              // reply throws here and lands in the catch below, which adds the
                              // name to errorList.
                              Tuple<bool, string> ConfigResult = GetConfig(NetDrv.Socket, NetDrv.Port);
                              // An offline SDK prompts the user. Answer 2 unlocks and returns
                              // false without opening the configurator; any other answer moves on
                              // without recording this instance's hash.
                              if (!ConfigResult.Item1)
                              {
                                if (OwnerClassCasted.PunktirAConfig.ShowMessage($"Не удалось подключиться к драйверу оборудования{Environment.NewLine}Всё равно запустить конфигуратор?", "Проблема при подключении к драйверу", 48, 1) == 2)
                                {
                                  (OwnerClass.Core as IBCore3).LockManager.Unlock(lockID);
                                  return false;
                                }
                              }
                              // Keyed by the device's SDN, so two instances resolving to the same
                              // SDN keep only the later hash.
                              if ((ConfigResult.Item1) && (ConfigResult.Item2 != ""))
                                DeviceIDHashDict[LocalDrv.SDN] = ConfigResult.Item2; // Hash
                            }
                            catch
                            { 
                              errorList.Add(LocalDrv.Name);
                            }
                          }
                          
                          try
                          {
                            // errorList is a set, so a repeated name is listed once; answer 2
                            // returns true without opening the configurator.
                            if (errorList.Count > 0)
                            {
                              string Suffix = errorList.Count == 1 ? "а" : "ов";
                              if ((OwnerClassCasted.PunktirAConfig).ShowMessage($"Не удалось получить дерево устройств драйвер{Suffix}:{Environment.NewLine}{String.Join(", ", errorList.ToArray())}{Environment.NewLine}Запустить конфигуратор?", "Ошибка подключения к оборудованию", 48, 1) == 2)
                                return true;
                            }

                            if (DeviceIDHashDict.Count > 0)
                            {
                              var showMessageResult = OwnerClassCasted.PunktirAConfig.ShowMessage("Конфигурация оборудования не соответствует сохраненным настройкам драйвера" + Environment.NewLine + "Обновить конфигурацию драйвера?", "Изменения в конфигурации оборудования", 32, 3);
                              // Any stored hash triggers this prompt. Answer 2 returns true with
                              // no configurator; answer 7 clears the hashes so the configurator
                              // opens without them; any other answer passes them on.
                              if (showMessageResult == 2)
                              {
                                return true; // Cancel
                              }
                              if (showMessageResult == 7) // No
                              {
                                DeviceIDHashDict.Clear(); 
                              }
                            } 
                            return OwnerClassCasted.PunktirAConfig.Show(OwnerClass.Core, TParameters.DriverID, DeviceIDHashDict);
                          }
                          catch(Exception ex)
                          {
                            THelpers.ToLog($"Ошибка получения конфигураций от драйверов при открытиии конфигуратора: {ex.Message}", "сеть");
                            OwnerClassCasted.PunktirAConfig.ShowMessage("Ошибка получения конфигураций от драйверов", "Ошибка", 16);
                          }
                          return false;
                        }
                        // An owner that does not implement IPunktirAClass gets no configurator.
                        return false;
                      }
                      finally
                      {
                        (OwnerClass.Core as IBCore3).LockManager.Unlock(lockID);
                      }
                    }
                    else
                      TLogCommonFunc.ErrorMes(lockerName);
                  }
                  else
                  {
                    // Without IBCore3 there is no lock and no host query; the configurator opens
                    // through IDriverConfig without hashes.
                    if (OwnerClass is IPunktirAClass OwnerClassCasted)
                    (OwnerClassCasted.PunktirAConfig as IDriverConfig).Show(OwnerClass.Core, TParameters.DriverID);
                  }
                }
                catch (Exception ex)
                {
                  TLogCommonFunc.ErrorMes($"{TLogMessage.NoConfig}: {ex.Message}");
                }
                break;
              } // Action code==0 ==> drvConfig 
            // Sent without waiting; on a driver host, PunktirAClass.ReceiveNetString passes a
            // query with AID -1 to every local instance.
            case TParameters.cmdUpdStates: //Action code==1 ==> refreshed devices
              // отправляем broadcast GetDevStates этого драйвера GetDevStates
              NetMessanger.SendNetCommandWOAnswer(TNetRequestType.GetDevStates);
              break;
          }

          // Reached for any other action code, after the broadcast, and when the config case
          // breaks out on a refused lock, the non-IBCore3 path or a logged exception.
          return true;
        }
        
        /// <summary>
        /// Returns null when no reply arrives within SendNetRequest's default 5000 ms; otherwise
        /// Item1 is the host's IsSDKOnline flag and Item2 its Data string.
        /// </summary>
        private Tuple<bool, string> GetConfig(int ASocket, int APort)
        {
          string ResponseStr = NetMessanger.SendNetRequest(ASocket, APort, TNetRequestType.GetDriverConfig);
          if (ResponseStr != null)
          {
            TNetMessage msg = JsonConvert.DeserializeObject<TNetMessage>(ResponseStr);
            return new Tuple<bool, String>(msg.IsSDKOnline, msg.Data); // Hash
          }

          return null;
        }
    }
}
