// Stand-in for the host security platform's plug-in API: the interfaces and types that the driver
// and the configurator call, with the members they call. The host program itself is not rebuilt;
// BCore.cs is a plain in-memory core behind these interfaces.
using System;
using TelnoLio.Bastion.IKDv2;
using TelnoLio.Bastion.IKDv2.OPSGroup.Config;

namespace Fors.Bastion.Com
{
    public interface IBCore
    {
        IBDeviceManager DeviceManager { get; }
        IBDBManager DBManager { get; }
        IBAppEnviron AppEnviron { get; }
        IBLicenseManager LicenseManager { get; }
        IBEventManager EventManager { get; }
        IBNetManager NetManager { get; }
    }

    public interface IBCore2 : IBCore
    {
        IBOPSGroupConfig OPSGroupConfig { get; }
    }

    public interface IBCore3 : IBCore2
    {
        IBLockManager LockManager { get; }
    }

    public interface IBCore4 : IBCore3
    {
        bool IsDriverHost();
    }

    public interface IBDBManager
    {
        bool IsDBConnected { get; }
    }

    public interface IBAppEnviron
    {
        bool HaveModalForm { get; set; }
    }

    public interface IBDeviceManager
    {
        IBSubDevice GetDriverDevice(int APort);
        IBSubDevice GetSubDeviceBySdn(int ASdn);
        object LogicDeviceListByDriverID(int ADriverID);
        void SaveSubDevice(IBSubDevice ADevice);
        void ReloadConfig(int ADriverID, bool AFlag);
    }

    public interface IBDeviceManager2 : IBDeviceManager
    {
        object CloneLogicDevices(IBUnknownList AList, TelnoLio.Bastion.IKDv2.Devices.CloneFlags AFlags);
    }

    public interface IBLicenseManager
    {
        void UnRegisterModule(uint AListID);
        void ClearEntitiesList(uint AListID);
        void AddEntitiyToList(uint AListID, uint AEntity);
        void GetLicense(uint AListID);
    }

    public interface IBState { }

    public interface IBMsgRecord
    {
        DateTime Time { get; set; }
        IBState State { get; set; }
        int ExtInt { get; set; }
        double ExtDouble { get; set; }
    }

    public interface IBEventManager
    {
        IBMsgRecord CreateMessage(int ASdn, int AMsgID);
        void ProcessMessage(IBMsgRecord AMsg);
    }

    public interface IBNetManager
    {
        void SendMessage(string AMsg, int ASocket, int ADriverID, int APort);
        void BroadcastMessage(string AMsg, int ADriverID, int APort, bool AFlag);
    }

    public interface IBLockManager
    {
        bool LockDevices(int APort, out int ALockID, out string ALockerName);
        void Unlock(int ALockID);
    }

    public interface IBOPSGroupConfig
    {
        IBHWOPSGroupInfo GetDriverInstHWGroupInfo(int ADeviceNo);
    }

    public interface IBSpecificParams
    {
        string ReadStr(string AName, string ADefault);
        void WriteStr(string AName, string AValue);
        void WriteDouble(string AName, double AValue);
        void BeginUpdate();
        void EndUpdate();
    }

    public interface IBSubDevice
    {
        int SDN { get; }
        int DeviceNo { get; }
        int Address { get; set; }
        string Name { get; set; }
        int DevType { get; set; }
        int State { set; }
        bool Visible { set; }
        IBSubDevice ParentDevice { get; set; }
        object SpecificParams { get; }
        object Childs { get; }
        IBSubDevice AddChild(int ADevType, bool AFlag);
        void RemoveChild(IBSubDevice ADevice);
        object GetGroupChilds(int AGroupID);
        void RemoveGroupChild(int AGroupID, IBSubDevice ADevice);
    }

    public interface IBSubDeviceExtendedState
    {
        bool IsServerConnected { get; }
        void ClearState();
        object GetParamsForState();
        IBState AddStateWithParams(int AState, DateTime ATime, IBSpecificParams AParams);
        object PersistentState { get; }
    }

    /// <summary>Where a control command comes from; the driver only passes it on.</summary>
    public enum TControlSource { User, Script, Net }

    public interface IBDriverInfo { }

    /// <summary>A driver class as the host loads it.</summary>
    public interface IBCustomDeviceClass
    {
        IBCore Core { get; set; }
        void InitDriverClass();
        void DoneDriverClass();
        object CreateInst(int APort, int ASocket);
        IBNetDriver CreateClient(int APort, int ASocket);
        void ReceiveNetString(string AStr, int AID);
    }

    /// <summary>A local driver instance as the host drives it.</summary>
    public interface IBCustomDevice
    {
        int Port { get; }
        void CreateInit(int APort, int ASocket, object ADriverClass);
        void Reload();
        void Restore();
        void Wait();
        void UpdateLicenseLimit(uint AEntitiesListId);
        void ReceiveLimit(uint AEntitiesListId, int ACount);
        bool ControlDevice(int ADevice, int ADevType, int AActionCode, string AUserName, TControlSource ASource, string AParamValue);
        void DestroyDone();
    }

    /// <summary>A workstation (network) driver instance.</summary>
    public interface IBNetDriver
    {
        int Port { get; }
        int Socket { get; }
        void CreateInit(int APort, int ASocket, object ADriverClass);
        bool ControlDevice(int ADevice, int ADevType, int AActionCode, string AUserName, TControlSource ASource, string AParamValue);
    }
}

namespace TelnoLio.Bastion.IKDv2
{
    public interface IBUnknownList
    {
        int Count { get; }
        object this[int AIndex] { get; }
        void Add(object AItem);
    }
}

namespace TelnoLio.Bastion.IKDv2.Devices
{
    [Flags]
    public enum CloneFlags
    {
        DoNotClonePortsAnDrivers = 1,
        DoNotClonePlaceholders = 2
    }
}

namespace TelnoLio.Bastion.IKDv2.OPSGroup.Config
{
    using Fors.Bastion.Com;

    public interface IBHWOPSGroupInfo
    {
        IBHWOPSGroupList HWOPSGroupList { get; }
    }

    public interface IBHWOPSGroupList
    {
        int Count { get; }
        IBHWOPSGroup this[int AIndex] { get; }
        IBHWOPSGroup Add(int AAddress, bool ACanModify);
        void DeleteGroup(IBHWOPSGroup AGroup);
    }

    public interface IBHWOPSGroup
    {
        int Address { get; }
        string Name { get; set; }
        bool CanModify { get; }
        IBHWOPSDeviceInfoList DeviceInfoList { get; }
    }

    public interface IBHWOPSDeviceInfoList
    {
        int Count { get; }
        IBHWOPSDeviceInfo this[int AIndex] { get; }
        void Add(IBSubDevice ADevice, bool ACanDisarm);
        void Clear();
    }

    public interface IBHWOPSDeviceInfo
    {
        IBSubDevice Device { get; }
        bool CanDisarm { get; }
    }
}
