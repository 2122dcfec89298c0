/*
 * Abstract base for a driver instance. CreateInit binds the instance to its port, socket, owning
 * driver class and the core taken from that class. Later calls use that core for device lookup and
 * licensing, and DestroyDone releases it, so CreateInit must come before UpdateLicenseLimit and
 * DestroyDone. The class also walks the device tree to collect children of a chosen type and
 * depth, and supplies permissive defaults for optional driver callbacks. Subclasses must implement
 * the abstract control and lifecycle members. DriverName and RibbonName are held in static fields,
 * so one value is shared by every instance of every subclass.
 */
using TelnoLio.Bastion.IKDv2;
using TelnoLio.Bastion.IKDv2.Utils;
using System;
using System.Collections.Generic;
using Fors.Bastion.Com;

namespace TelnoLio.Drivers.BaseDrv
{
    public abstract class BaseDrvInst : IBCustomDevice, IBaseDrvInst
    {
        /// <summary>
        /// Static fields live once per process for this non-generic base, so setting DriverName or
        /// RibbonName on any instance changes it for all of them.
        /// </summary>
        private static string FDriverName = "";
        private static string FRibbonName = "";
        private int FPort;                   // номер порта
        private int FSocket;                 // номер сокета

        private IBCustomDeviceClass FOwnerDriverClass;           // родитель экземпляра драйвера. Класс

        public string DriverName
        {
            get { return FDriverName; }
            set { FDriverName = value; }
        }

        public string RibbonName
        {
            get { return FRibbonName; }
            set { FRibbonName = value; }
        }
        #region IBCustomDevice Members
        /// <summary>
        /// Set from the owner class in CreateInit or through the Core setter, and cleared in
        /// DestroyDone. Methods that call into it throw while it is null.
        /// </summary>
        private IBCore FCore;
        public IBCore Core
        {
            get { return FCore; }
            set { FCore = value; }
        }
        /// <summary>
        /// Only the LicenseEntitiesListID setter assigns this in this class, and both DestroyDone
        /// and UpdateLicenseLimit pass it to the license manager.
        /// </summary>
        private UInt32 FLicenseEntitiesListID;
        public UInt32 LicenseEntitiesListID
        {
            get { return FLicenseEntitiesListID; }
            set { FLicenseEntitiesListID = value; }
        }

        public int Port
        {
            get { return FPort; }
            set { FPort = value; }
        }
        public int Socket
        {
            get { return FSocket; }
            set { FSocket = value; }
        }
        public IBCustomDeviceClass OwnerClass
        {
            get { return FOwnerDriverClass; }
            set { FOwnerDriverClass = value; }
        }

        /// <summary>
        /// Binds the instance to its port, socket and driver class, and takes the core from the class.
        /// </summary>
        public void CreateInit(int aPort, int aSocket, Object aDriverClass)
        {
            FPort = aPort;
            FSocket = aSocket;
            // When aDriverClass is null or not an IBCustomDeviceClass, the as-cast yields null and
            // the next line leaves FCore null without throwing.
            FOwnerDriverClass = aDriverClass as IBCustomDeviceClass;
            FCore = FOwnerDriverClass?.Core;
        }
        /// <summary>
        /// рекурсивная функция для получения списка дочерних устройств указанного устройства и его дочерних подустройств
        /// </summary>
        /// <param name="ADevice">Устройство, с которого нужно снять список</param>
        /// <param name="AChildDevType">Тип устройств, как детей в требуемом списке</param>
        /// <param name="ALevel">Уровень, с которого требуется брать дочерние устройства указанного типа</param>
        /// <returns>Список устройств типа AChildDevType, спускаясь вниз по иерархии на ALevel уровней.
        /// Если AChildDevType = -1, то будут возвращено ALevel уровней детей</returns>
        public IBUnknownList GetChildDeviceList(IBSubDevice ADevice, int AChildDevType = -1, byte ALevel = 0)
        {
            // A new list is built on every call, so callers get their own list and results from
            // earlier calls are not mixed in.
            IBUnknownList ResultList = new UnknownList();
            // The list is passed by ref, but the recursion only adds to it and never replaces it,
            // so every level fills this same list.
            RecurseFillChildList(ADevice, AChildDevType, ALevel, ref ResultList);
            return ResultList;
        }

        /// <summary>
        /// Each level above 1 steps one generation down, and the last step collects the direct
        /// children of each reached device, so ALevel 0 and 1 both return direct children. For
        /// example, with D having children A and B, A having a1 and a2 of type 6, and B having b1
        /// of type 5, a call with type 6 and level 2 recurses into A and B at level 1 and returns
        /// a1 and a2. A null device, or a Childs value that is not an IBUnknownList, ends in a
        /// NullReferenceException.
        /// </summary>
        private void RecurseFillChildList(IBSubDevice ADevice, int AChildDevType, int ALevel, ref IBUnknownList AResultList)
        {
            IBUnknownList recDevice;
            if (ALevel > 1)
            {
                // нужно спустить с ветвей дерева устройств
                recDevice = ADevice.Childs as IBUnknownList;
                for (int i = 0; i < recDevice.Count; i++)
                {
                    this.RecurseFillChildList(recDevice[i] as IBSubDevice, AChildDevType, ALevel - 1, ref AResultList);
                }
            }
            else
            {
                // нужно снять список детей с последней ветви, отфильтровав их по типу
                IBUnknownList subChilds = ADevice.Childs as IBUnknownList;
                for (int i = 0; i < subChilds.Count; i++)
                {
                    IBSubDevice subDevice = subChilds[i] as IBSubDevice;
                    // -1 turns filtering off, so every direct child at this depth is added.
                    if (AChildDevType == -1)
                    {
                        AResultList.Add(subDevice);
                    }
                    else
                    {
                        if (subDevice.DevType == AChildDevType)
                        {
                            AResultList.Add(subDevice);
                        }
                    }
                }
            }
        }
        #endregion

        #region IBDriver Members

        /// <summary>
        /// This uses FCore before clearing it, so it needs a prior CreateInit and fails if called a
        /// second time. Overrides that call the base version should finish using Core first,
        /// because Core is null afterwards.
        /// </summary>
        public virtual void DestroyDone()
        {
            FCore.LicenseManager.UnRegisterModule(this.FLicenseEntitiesListID);
            FOwnerDriverClass = null;
            FCore = null;
        }
        /// <summary>
        /// The default accepts every control request. Subclasses override this to refuse actions.
        /// </summary>
        public virtual bool CanControlDevice(int aDeviceNo, int aActionCode, string AParams)
        {
            return true;
        }
        public virtual bool DeletePort(int aPort, int aSocketNo)
        {
            return true;
        }
        /// <summary>
        /// Returns the shared static RibbonName, so every instance reports the same name.
        /// </summary>
        public virtual string GetActionListName()
        {
            return RibbonName;
        }

        /// <summary>
        /// The default reports state 0 for any device number.
        /// </summary>
        public virtual sbyte GetDeviceState(int aDevice)
        {
            return (sbyte)0; 
        }

        /// <summary>
        /// Rebuilds the license entity list from scratch. It clears the list, finds the driver
        /// device for Port, and adds the SDN of every descendant whose type is LicDevType or
        /// LicDevType2, then requests the license. When no driver device exists for the port, the
        /// list stays empty and no license is requested. The owner class must implement
        /// IBaseDrvClass, or the cast yields null and reading LicDevType throws.
        /// </summary>
        public virtual void UpdateLicenseLimit(uint aEntitiesListId)
        {
            FCore.LicenseManager.ClearEntitiesList(this.FLicenseEntitiesListID);
            IBSubDevice driverDevice = FCore.DeviceManager.GetDriverDevice(Port);
            if (driverDevice != null)
            {
                List<IBSubDevice> licDevices = BaseDrvCommon.GetChildsRecursive(driverDevice, new int[] { (OwnerClass as IBaseDrvClass).LicDevType });
                List<IBSubDevice> licDevices2 = BaseDrvCommon.GetChildsRecursive(driverDevice, new int[] { (OwnerClass as IBaseDrvClass).LicDevType2 });

                // When LicDevType equals LicDevType2, each matching device appears in both lists,
                // so its SDN is added twice, once per loop.
                foreach (IBSubDevice device in licDevices)
                {
                    FCore.LicenseManager.AddEntitiyToList(this.FLicenseEntitiesListID, (uint)device.SDN);
                }
                foreach (IBSubDevice device in licDevices2)
                {
                    FCore.LicenseManager.AddEntitiyToList(this.FLicenseEntitiesListID, (uint)device.SDN);
                }
                // This runs only after both loops, so the license request sees the complete list.
                FCore.LicenseManager.GetLicense(this.FLicenseEntitiesListID);
            }
        }

        public virtual bool UpdatePort(int aPort, int aSocketNo)
        {
            return true;
        }

        #endregion

        /// <summary>
        /// Abstract members that every concrete driver instance must supply. They cover device
        /// control, global and driver-list reloads, wait and restore, clock and synchronisation,
        /// and receiving the granted license limit.
        /// </summary>
        public abstract bool ControlDevice(int aDevice, int aDevType, int aActionCode, string aUserName, TControlSource aSource, string AParamValue);

        public abstract void OnReloadGlobals();

        public abstract void Wait();

        public abstract void Restore();

        public abstract void SetDate(DateTime aDate);

        public abstract void Synchronize();

        public abstract void ReceiveLimit(uint aEntitiesListId, int aCount);

        public abstract void Reload();

        public abstract void OnUpdateDrvList(ushort aDrvOperation, bool aNoReload);

    }
}
