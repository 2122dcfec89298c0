/*
 * Base a concrete driver class derives from. It holds settable identity and core properties and
 * two instance lists, and it leaves every host callback abstract. The lists are only added to
 * through AddNetDriver and AddLocalDriver and are emptied by DoneDriverClass.
 */
using System;
using System.Collections.Generic;
using Fors.Bastion.Com;

namespace TelnoLio.Drivers.BaseDrv
{
    /// <summary>
    /// Base of a driver class as the host loads it: identity, the core, and the lists of local
    /// (driver host) and network (workstation) instances it created.
    /// </summary>
    public abstract class BaseDrvClass : IBaseDrvClass, IBCustomDeviceClass
    {
        /// <summary>
        /// The readonly fields are returned as they are by the properties, so callers share and can
        /// change these same lists.
        /// </summary>
        private readonly List<IBNetDriver> FNetInstanceList = new List<IBNetDriver>();
        private readonly List<IBCustomDevice> FLocalInstanceList = new List<IBCustomDevice>();

        public string DriverName { get; set; }
        public int DRIVERID { get; set; }
        public string RibbonName { get; set; }
        public UInt32 DriverCID { get; set; }
        public int LicDevType { get; set; }
        public int LicDevType2 { get; set; }
        public IBCore Core { get; set; }

        public List<IBNetDriver> NetInstanceList
        {
            get { return FNetInstanceList; }
        }

        public List<IBCustomDevice> LocalInstanceList
        {
            get { return FLocalInstanceList; }
        }

        public void AddNetDriver(IBNetDriver ANetDriver)
        {
            FNetInstanceList.Add(ANetDriver);
        }

        public void AddLocalDriver(IBCustomDevice ALocalDriver)
        {
            FLocalInstanceList.Add(ALocalDriver);
        }

        public int LocalDrvCount
        {
            get { return FLocalInstanceList.Count; }
        }

        /// <summary>
        /// The index must lie in 0..LocalDrvCount-1, or the list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public IBCustomDevice LocalDrv(int index)
        {
            return FLocalInstanceList[index];
        }

        /// <summary>
        /// Forgets the instances; the host has already destroyed them.
        /// </summary>
        public virtual void DoneDriverClass()
        {
            // Only the references are dropped; nothing is called on the instances. An override
            // should call this base method, or the lists keep their entries.
            FNetInstanceList.Clear();
            FLocalInstanceList.Clear();
        }

        public abstract IBNetDriver CreateClient(int APort, int ASocket);
        public abstract object CreateInst(int APort, int ASocket);
        public abstract string GetNetActionListName(int APort, int ASocket);
        public abstract void InitDriverClass();
        public abstract void ReceiveNetString(string AStr, int AID);
        public abstract string GetHelpFileName();
        public abstract void DrvWindows(int AAction);
        public abstract void OnDrvServerConnectionLost(int APort, int ASocket);
        public abstract void OnDrvServerConnectionRestore(int APort, int ASocket);
        public abstract void OnDBConnectionLost();
        public abstract void OnDBConnectionRestore();
        public abstract void OnUpdateDrvList(ushort ADrvOperation, bool ANoReload);
        public abstract void UpdateLicenseObject(int AObjectID, bool AFlag);
    }
}
