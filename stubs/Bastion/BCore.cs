// Stand-in for the host platform: a plain in-memory host core behind the IBCore interfaces. A
// driver host and each workstation have a core; cores share one device tree (the database) and one
// in-process network. The host program's own work (loading drivers, showing events) is left to the
// program that uses it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Fors.Bastion.Com;
using TelnoLio.Bastion.IKDv2;
using TelnoLio.Bastion.IKDv2.Devices;
using TelnoLio.Bastion.IKDv2.OPSGroup.Config;
using TelnoLio.Bastion.IKDv2.Utils;

namespace Fors.Bastion.Host
{
    /// <summary>The in-process network between cores.</summary>
    public class BNetwork
    {
        public readonly List<BCore> Cores = new List<BCore>();
        /// <summary>Device locks taken through any core: port → (lock ID, holder).</summary>
        internal readonly Dictionary<int, (int LockID, string Holder)> Locks = new Dictionary<int, (int, string)>();
        internal int LastLockID;
    }

    public class BCore : IBCore4, IBDeviceManager2, IBDBManager, IBAppEnviron, IBLicenseManager, IBEventManager, IBNetManager, IBLockManager, IBOPSGroupConfig
    {
        private readonly bool FIsDriverHost;
        private readonly Dictionary<int, List<IBCustomDeviceClass>> FDriverClasses = new Dictionary<int, List<IBCustomDeviceClass>>();
        private readonly Dictionary<uint, List<uint>> FEntitiesLists = new Dictionary<uint, List<uint>>();
        private readonly Dictionary<int, BHWOPSGroupInfo> FHWGroups = new Dictionary<int, BHWOPSGroupInfo>();
        public readonly BDeviceTree Tree;
        public readonly BNetwork Network;
        public readonly string Name;

        /// <summary>The licence server's answer (list ID, licensed entities), for the host program to hand to the instance.</summary>
        public event Action<uint, int> LicenseAnswered;
        /// <summary>ReloadConfig: the host program reloads that driver's instances.</summary>
        public event Action<int> ReloadRequested;

        public BCore(BDeviceTree ATree, BNetwork ANetwork, bool AIsDriverHost, string AName)
        {
            Tree = ATree;
            Network = ANetwork;
            FIsDriverHost = AIsDriverHost;
            Name = AName;
            Network.Cores.Add(this);
            if (AIsDriverHost)
                Tree.IsServerRunning = true;
        }

        /// <summary>The host program registers each driver class it loaded, to receive net strings.</summary>
        public void RegisterDriverClass(int ADriverID, IBCustomDeviceClass AClass)
        {
            if (!FDriverClasses.TryGetValue(ADriverID, out List<IBCustomDeviceClass> LList))
                FDriverClasses[ADriverID] = LList = new List<IBCustomDeviceClass>();
            LList.Add(AClass);
        }

        public bool IsDriverHost() => FIsDriverHost;
        public IBDeviceManager DeviceManager => this;
        public IBDBManager DBManager => this;
        public IBAppEnviron AppEnviron => this;
        public IBLicenseManager LicenseManager => this;
        public IBEventManager EventManager => this;
        public IBNetManager NetManager => this;
        public IBLockManager LockManager => this;
        public IBOPSGroupConfig OPSGroupConfig => this;

        public bool IsDBConnected => true;
        public bool HaveModalForm { get; set; }

        // Device manager
        public IBSubDevice GetDriverDevice(int APort) => Tree.DriverDevices.FirstOrDefault(d => d.Port == APort);
        public IBSubDevice GetSubDeviceBySdn(int ASdn) => Tree.GetBySdn(ASdn);

        public object LogicDeviceListByDriverID(int ADriverID)
        {
            UnknownList LList = new UnknownList();
            foreach (BSubDevice LDevice in Tree.DriverDevices.Where(d => d.DriverID == ADriverID))
                LList.Add(LDevice);
            return LList;
        }

        public object CloneLogicDevices(IBUnknownList AList, CloneFlags AFlags)
        {
            UnknownList LList = new UnknownList();
            for (int i = 0; i < AList.Count; i++)
                LList.Add(Tree.Clone((BSubDevice)AList[i]));
            return LList;
        }

        public void SaveSubDevice(IBSubDevice ADevice) => Tree.SaveCopy((BSubDevice)ADevice);
        public void ReloadConfig(int ADriverID, bool AFlag) => ReloadRequested?.Invoke(ADriverID);

        // Licence manager: the licence server always refuses
        public void UnRegisterModule(uint AListID) => FEntitiesLists.Remove(AListID);
        public void ClearEntitiesList(uint AListID) => FEntitiesLists[AListID] = new List<uint>();

        public void AddEntitiyToList(uint AListID, uint AEntity)
        {
            if (!FEntitiesLists.ContainsKey(AListID))
                ClearEntitiesList(AListID);
            FEntitiesLists[AListID].Add(AEntity);
        }

        public IReadOnlyList<uint> EntitiesList(uint AListID) => FEntitiesLists.TryGetValue(AListID, out List<uint> LList) ? LList : new List<uint>();

        public void GetLicense(uint AListID) => LicenseAnswered?.Invoke(AListID, 0);

        // Event manager
        public IBMsgRecord CreateMessage(int ASdn, int AMsgID)
        {
            return new BMsgRecord { SDN = ASdn, MsgID = AMsgID, DeviceName = Tree.GetBySdn(ASdn)?.Name ?? "", Time = DateTime.Now };
        }

        public void ProcessMessage(IBMsgRecord AMsg) => Tree.OnMessage((BMsgRecord)AMsg);

        /// <summary>The time a message takes over the network, in ms.</summary>
        public const int NetworkDelay = 20;

        // Net manager: delivery on another thread, as over a network
        public void SendMessage(string AMsg, int ASocket, int ADriverID, int APort)
        {
            Deliver(AMsg, ADriverID, APort, c => c.FIsDriverHost);
        }

        public void BroadcastMessage(string AMsg, int ADriverID, int APort, bool AFlag)
        {
            Deliver(AMsg, ADriverID, APort, c => c.FIsDriverHost != FIsDriverHost);
        }

        private void Deliver(string AMsg, int ADriverID, int APort, Func<BCore, bool> ATarget)
        {
            foreach (BCore LCore in Network.Cores.Where(c => c != this && ATarget(c)))
                if (LCore.FDriverClasses.TryGetValue(ADriverID, out List<IBCustomDeviceClass> LClasses))
                    foreach (IBCustomDeviceClass LClass in LClasses)
                        new Thread(() => { Thread.Sleep(NetworkDelay); LClass.ReceiveNetString(AMsg, APort); }) { IsBackground = true }.Start();
        }

        // Lock manager
        public bool LockDevices(int APort, out int ALockID, out string ALockerName)
        {
            lock (Network.Locks)
            {
                if (Network.Locks.TryGetValue(APort, out (int LockID, string Holder) LLock))
                {
                    ALockID = 0;
                    ALockerName = $"Устройства заблокированы: {LLock.Holder}";
                    return false;
                }
                ALockID = ++Network.LastLockID;
                ALockerName = Name;
                Network.Locks[APort] = (ALockID, Name);
                return true;
            }
        }

        public void Unlock(int ALockID)
        {
            lock (Network.Locks)
                foreach (int LPort in Network.Locks.Where(l => l.Value.LockID == ALockID).Select(l => l.Key).ToList())
                    Network.Locks.Remove(LPort);
        }

        // OPS groups of the hardware, per driver device
        public IBHWOPSGroupInfo GetDriverInstHWGroupInfo(int ADeviceNo)
        {
            if (!FHWGroups.TryGetValue(ADeviceNo, out BHWOPSGroupInfo LInfo))
                FHWGroups[ADeviceNo] = LInfo = new BHWOPSGroupInfo();
            return LInfo;
        }
    }

    public class BHWOPSGroupInfo : IBHWOPSGroupInfo, IBHWOPSGroupList
    {
        private readonly List<IBHWOPSGroup> FGroups = new List<IBHWOPSGroup>();
        public IBHWOPSGroupList HWOPSGroupList => this;
        public int Count => FGroups.Count;
        public IBHWOPSGroup this[int AIndex] => FGroups[AIndex];

        public IBHWOPSGroup Add(int AAddress, bool ACanModify)
        {
            BHWOPSGroup LGroup = new BHWOPSGroup { Address = AAddress, CanModify = ACanModify, Name = $"ГУО {AAddress}" };
            FGroups.Add(LGroup);
            return LGroup;
        }

        public void DeleteGroup(IBHWOPSGroup AGroup) => FGroups.Remove(AGroup);
    }

    public class BHWOPSGroup : IBHWOPSGroup, IBHWOPSDeviceInfoList
    {
        private readonly List<IBHWOPSDeviceInfo> FDevices = new List<IBHWOPSDeviceInfo>();
        public int Address { get; set; }
        public string Name { get; set; }
        public bool CanModify { get; set; }
        public IBHWOPSDeviceInfoList DeviceInfoList => this;
        public int Count => FDevices.Count;
        public IBHWOPSDeviceInfo this[int AIndex] => FDevices[AIndex];
        public void Add(IBSubDevice ADevice, bool ACanDisarm) => FDevices.Add(new BHWOPSDeviceInfo { Device = ADevice, CanDisarm = ACanDisarm });
        public void Clear() => FDevices.Clear();
    }

    public class BHWOPSDeviceInfo : IBHWOPSDeviceInfo
    {
        public IBSubDevice Device { get; set; }
        public bool CanDisarm { get; set; }
    }
}
