// Stand-in for the host platform: its device database, kept in memory and read from / written
// back to a plain XML file. Devices, specific params, groups, states and the event log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Fors.Bastion.Com;
using TelnoLio.Bastion.IKDv2;
using TelnoLio.Bastion.IKDv2.Utils;

namespace Fors.Bastion.Host
{
    public class BSpecificParams : IBSpecificParams
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public string ReadStr(string AName, string ADefault) => Values.TryGetValue(AName, out string LValue) ? LValue : ADefault;
        public void WriteStr(string AName, string AValue) => Values[AName] = AValue;
        public void WriteDouble(string AName, double AValue) => Values[AName] = AValue.ToString(CultureInfo.InvariantCulture);
        public void BeginUpdate() { }
        public void EndUpdate() { }
        public override string ToString() => string.Join(", ", Values.Select(v => v.Key + "=" + v.Value));
    }

    public class BState : IBState
    {
        public int State;
        public DateTime Time;
        public IBSpecificParams Params;
        public override string ToString() => $"{State} ({Params})";
    }

    public class BMsgRecord : IBMsgRecord
    {
        public int SDN, MsgID;
        public string DeviceName;
        public DateTime Time { get; set; }
        public IBState State { get; set; }
        public int ExtInt { get; set; }
        public double ExtDouble { get; set; }
        public override string ToString() => $"{Time:HH:mm:ss} SDN={SDN} {DeviceName}: event {MsgID} ExtInt={ExtInt} ExtDouble={ExtDouble.ToString(CultureInfo.InvariantCulture)}" + (State != null ? $" state={State}" : "");
    }

    /// <summary>
    /// A device of the tree. A device added to a clone has SDN -1 until the clone is saved.
    /// </summary>
    public class BSubDevice : IBSubDevice, IBSubDeviceExtendedState
    {
        internal BDeviceTree Tree;
        internal readonly UnknownList ChildList = new UnknownList();
        internal readonly Dictionary<int, UnknownList> Groups = new Dictionary<int, UnknownList>();
        public int SDN { get; internal set; }
        public int DriverID { get; set; }
        public int Port { get; set; }
        public int Address { get; set; }
        public string Name { get; set; } = "";
        public int DevType { get; set; }
        public bool IsVisible = true;
        public bool Visible { set { IsVisible = value; } }
        public int CurrentState { get; private set; }
        public BState LastState { get; private set; }
        public IBSubDevice ParentDevice { get; set; }
        public BSpecificParams Params { get; internal set; } = new BSpecificParams();
        public object SpecificParams => Params;
        public object Childs => ChildList;
        public BSpecificParams Persistent { get; } = new BSpecificParams();
        public object PersistentState => Persistent;

        /// <summary>The number of the driver device this device belongs to.</summary>
        public int DeviceNo => ParentDevice == null ? SDN : ParentDevice.DeviceNo;

        public int State
        {
            set
            {
                CurrentState = value;
                Tree?.OnStateChanged(this);
            }
        }

        public IEnumerable<BSubDevice> Children => Enumerable.Range(0, ChildList.Count).Select(i => (BSubDevice)ChildList[i]);

        public IBSubDevice AddChild(int ADevType, bool AFlag)
        {
            BSubDevice LChild = new BSubDevice { Tree = Tree, DevType = ADevType, ParentDevice = this, SDN = -1 };
            if (Tree != null && Tree.Contains(this))
                Tree.Register(LChild);
            ChildList.Add(LChild);
            return LChild;
        }

        public void RemoveChild(IBSubDevice ADevice) => ChildList.Remove(ADevice);

        private UnknownList Group(int AGroupID)
        {
            if (!Groups.TryGetValue(AGroupID, out UnknownList LList))
                Groups[AGroupID] = LList = new UnknownList();
            return LList;
        }

        /// <summary>A copy of the group's members, so callers may change the group while they walk it.</summary>
        public object GetGroupChilds(int AGroupID)
        {
            UnknownList LList = Group(AGroupID), LCopy = new UnknownList();
            for (int i = 0; i < LList.Count; i++)
                LCopy.Add(LList[i]);
            return LCopy;
        }

        public void AddGroupChild(int AGroupID, IBSubDevice ADevice) => Group(AGroupID).Add(ADevice);
        public void RemoveGroupChild(int AGroupID, IBSubDevice ADevice) => Group(AGroupID).Remove(ADevice);

        public bool IsServerConnected => Tree != null && Tree.IsServerRunning;

        public void ClearState()
        {
            LastState = null;
            CurrentState = 0;
        }

        public object GetParamsForState() => new BSpecificParams();

        public IBState AddStateWithParams(int AState, DateTime ATime, IBSpecificParams AParams)
        {
            LastState = new BState { State = AState, Time = ATime, Params = AParams };
            State = AState;
            return LastState;
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// The host's device database: driver devices (DevType 0, with DriverID and Port) and their
    /// sub-devices. SDNs are unique and given here.
    /// </summary>
    public class BDeviceTree
    {
        private readonly Dictionary<int, BSubDevice> FBySdn = new Dictionary<int, BSubDevice>();
        private int FNextSdn = 1;
        public readonly List<BSubDevice> DriverDevices = new List<BSubDevice>();
        public readonly List<BMsgRecord> EventLog = new List<BMsgRecord>();
        public string FileName;
        public bool IsServerRunning;

        /// <summary>An event that reached the host (ProcessMessage).</summary>
        public event Action<BMsgRecord> MessageProcessed;
        /// <summary>A device state that the host recorded.</summary>
        public event Action<BSubDevice> StateChanged;

        internal void OnStateChanged(BSubDevice ADevice) => StateChanged?.Invoke(ADevice);

        internal void OnMessage(BMsgRecord AMsg)
        {
            lock (EventLog)
                EventLog.Add(AMsg);
            MessageProcessed?.Invoke(AMsg);
        }

        internal bool Contains(BSubDevice ADevice) => ADevice.SDN > 0 && FBySdn.TryGetValue(ADevice.SDN, out BSubDevice LDevice) && LDevice == ADevice;

        internal void Register(BSubDevice ADevice)
        {
            if (ADevice.SDN <= 0)
                ADevice.SDN = FNextSdn;
            FNextSdn = Math.Max(FNextSdn, ADevice.SDN + 1);
            ADevice.Tree = this;
            FBySdn[ADevice.SDN] = ADevice;
        }

        public BSubDevice GetBySdn(int ASdn) => FBySdn.TryGetValue(ASdn, out BSubDevice LDevice) ? LDevice : null;

        public static BDeviceTree Load(string AFileName)
        {
            BDeviceTree LTree = new BDeviceTree { FileName = AFileName };
            XElement LRoot = XDocument.Load(AFileName).Root;
            foreach (XElement LElement in LRoot.Elements("Device"))
                LTree.DriverDevices.Add(LTree.ReadDevice(LElement, null));
            foreach (XElement LElement in LRoot.Descendants("Device"))
                foreach (XElement LGroup in LElement.Elements("Group"))
                    foreach (XElement LMember in LGroup.Elements("Member"))
                        LTree.GetBySdn((int)LElement.Attribute("SDN")).AddGroupChild((int)LGroup.Attribute("ID"), LTree.GetBySdn((int)LMember.Attribute("SDN")));
            return LTree;
        }

        private BSubDevice ReadDevice(XElement AElement, BSubDevice AParent)
        {
            BSubDevice LDevice = new BSubDevice
            {
                SDN = (int)AElement.Attribute("SDN"),
                DevType = (int?)AElement.Attribute("DevType") ?? 0,
                Address = (int?)AElement.Attribute("Address") ?? 0,
                Name = (string)AElement.Attribute("Name") ?? "",
                DriverID = (int?)AElement.Attribute("DriverID") ?? 0,
                Port = (int?)AElement.Attribute("Port") ?? 0,
                IsVisible = (bool?)AElement.Attribute("Visible") ?? true,
                ParentDevice = AParent
            };
            Register(LDevice);
            foreach (XElement LParam in AElement.Elements("Param"))
                LDevice.Params.WriteStr((string)LParam.Attribute("Name"), (string)LParam.Attribute("Value"));
            foreach (XElement LChild in AElement.Elements("Device"))
                LDevice.ChildList.Add(ReadDevice(LChild, LDevice));
            return LDevice;
        }

        public void Save()
        {
            if (FileName != null)
                new XDocument(new XElement("Devices", DriverDevices.Select(WriteDevice))).Save(FileName);
        }

        private static XElement WriteDevice(BSubDevice ADevice)
        {
            return new XElement("Device",
                new XAttribute("SDN", ADevice.SDN), new XAttribute("DevType", ADevice.DevType), new XAttribute("Address", ADevice.Address),
                new XAttribute("Name", ADevice.Name), new XAttribute("Visible", ADevice.IsVisible),
                ADevice.DevType == 0 && ADevice.ParentDevice == null ? new object[] { new XAttribute("DriverID", ADevice.DriverID), new XAttribute("Port", ADevice.Port) } : null,
                ADevice.Params.Values.Select(p => new XElement("Param", new XAttribute("Name", p.Key), new XAttribute("Value", p.Value ?? ""))),
                ADevice.Groups.Where(g => g.Value.Count > 0).Select(g => new XElement("Group", new XAttribute("ID", g.Key),
                    Enumerable.Range(0, g.Value.Count).Select(i => new XElement("Member", new XAttribute("SDN", ((IBSubDevice)g.Value[i]).SDN))))),
                ADevice.Children.Select(WriteDevice));
        }

        /// <summary>
        /// A deep copy that keeps SDNs; group members inside the copied tree point at their copies.
        /// </summary>
        public BSubDevice Clone(BSubDevice ADevice)
        {
            Dictionary<BSubDevice, BSubDevice> LMap = new Dictionary<BSubDevice, BSubDevice>();
            BSubDevice LCopy = CloneDevice(ADevice, null, LMap);
            foreach (KeyValuePair<BSubDevice, BSubDevice> LPair in LMap)
                foreach (KeyValuePair<int, UnknownList> LGroup in LPair.Key.Groups)
                    for (int i = 0; i < LGroup.Value.Count; i++)
                    {
                        BSubDevice LMember = (BSubDevice)LGroup.Value[i];
                        LPair.Value.AddGroupChild(LGroup.Key, LMap.TryGetValue(LMember, out BSubDevice LMemberCopy) ? LMemberCopy : LMember);
                    }
            return LCopy;
        }

        private static BSubDevice CloneDevice(BSubDevice ADevice, BSubDevice AParent, Dictionary<BSubDevice, BSubDevice> AMap)
        {
            BSubDevice LCopy = new BSubDevice
            {
                SDN = ADevice.SDN, DevType = ADevice.DevType, Address = ADevice.Address, Name = ADevice.Name,
                DriverID = ADevice.DriverID, Port = ADevice.Port, IsVisible = ADevice.IsVisible, ParentDevice = AParent
            };
            foreach (KeyValuePair<string, string> LParam in ADevice.Params.Values)
                LCopy.Params.WriteStr(LParam.Key, LParam.Value);
            AMap[ADevice] = LCopy;
            foreach (BSubDevice LChild in ADevice.Children)
                LCopy.ChildList.Add(CloneDevice(LChild, LCopy, AMap));
            return LCopy;
        }

        /// <summary>
        /// Writes an edited copy back: values, added devices (given new SDNs, which the copy gets
        /// too), removed devices and group members; then saves the file.
        /// </summary>
        public void SaveCopy(BSubDevice ACopy)
        {
            BSubDevice LOriginal = GetBySdn(ACopy.SDN);
            if (LOriginal == null)
                return;
            List<(BSubDevice Original, BSubDevice Copy)> LPairs = new List<(BSubDevice, BSubDevice)>();
            List<(BSubDevice Device, BSubDevice Parent)> LRemoved = new List<(BSubDevice, BSubDevice)>();
            SyncDevice(LOriginal, ACopy, LPairs, LRemoved);
            // A device missing under its old parent may have moved under another one.
            foreach ((BSubDevice Device, BSubDevice Parent) in LRemoved)
                if (Device.ParentDevice == Parent)
                    Unregister(Device);
            foreach ((BSubDevice Original, BSubDevice Copy) in LPairs)
            {
                Original.Groups.Clear();
                foreach (KeyValuePair<int, UnknownList> LGroup in Copy.Groups)
                    for (int i = 0; i < LGroup.Value.Count; i++)
                    {
                        BSubDevice LMember = GetBySdn(((IBSubDevice)LGroup.Value[i]).SDN);
                        if (LMember != null)
                            Original.AddGroupChild(LGroup.Key, LMember);
                    }
            }
            Save();
        }

        private void SyncDevice(BSubDevice AOriginal, BSubDevice ACopy, List<(BSubDevice, BSubDevice)> APairs, List<(BSubDevice, BSubDevice)> ARemoved)
        {
            AOriginal.Name = ACopy.Name;
            AOriginal.Address = ACopy.Address;
            AOriginal.DevType = ACopy.DevType;
            AOriginal.IsVisible = ACopy.IsVisible;
            AOriginal.Params = new BSpecificParams();
            foreach (KeyValuePair<string, string> LParam in ACopy.Params.Values)
                AOriginal.Params.WriteStr(LParam.Key, LParam.Value);
            APairs.Add((AOriginal, ACopy));
            UnknownList LChilds = new UnknownList();
            foreach (BSubDevice LCopyChild in ACopy.Children)
            {
                BSubDevice LChild = GetBySdn(LCopyChild.SDN);
                if (LChild == null)
                {
                    LChild = new BSubDevice();
                    Register(LChild);
                    LCopyChild.SDN = LChild.SDN;
                }
                LChild.ParentDevice = AOriginal;
                LChilds.Add(LChild);
                SyncDevice(LChild, LCopyChild, APairs, ARemoved);
            }
            foreach (BSubDevice LOld in AOriginal.Children.Where(c => c.ParentDevice == AOriginal && !Enumerable.Range(0, LChilds.Count).Any(i => LChilds[i] == c)))
                ARemoved.Add((LOld, AOriginal));
            AOriginal.ChildList.Clear();
            for (int i = 0; i < LChilds.Count; i++)
                AOriginal.ChildList.Add(LChilds[i]);
        }

        private void Unregister(BSubDevice ADevice)
        {
            FBySdn.Remove(ADevice.SDN);
            foreach (BSubDevice LChild in ADevice.Children)
                Unregister(LChild);
        }
    }
}
