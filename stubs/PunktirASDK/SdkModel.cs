// Stand-in for the Punktir-A SDK module (the hardware is not to be had): its model of the
// hardware, built from a configuration XML file, with the state of each object in it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace PunktirASDK
{
    /// <summary>
    /// One object of the hardware: a controller (item type 7), a sensor (3 for ДИ-А, else 4), an
    /// IO module (2), an SCP module (5) or a relay module (16). Controllers and relay modules are
    /// addressed by their IP as a number.
    /// </summary>
    public class SdkObject
    {
        public int ItemType;
        public long Addr;
        public int LineAddr;
        public readonly Dictionary<string, int> Values = new Dictionary<string, int>();

        public bool IsAddressedByIP => ItemType == 7 || ItemType == 16;

        public JObject ToJson()
        {
            JObject LObject = IsAddressedByIP ? new JObject { ["ip_addr"] = Addr, ["line_addr"] = LineAddr } : new JObject { ["addr"] = Addr };
            foreach (KeyValuePair<string, int> LValue in Values)
                LObject[LValue.Key] = LValue.Value;
            return LObject;
        }
    }

    public class SdkSegment
    {
        public int Addr;
        public readonly List<SdkObject> Controllers = new List<SdkObject>(), Sensors = new List<SdkObject>(),
            IOModules = new List<SdkObject>(), SCPModules = new List<SdkObject>(), RelayModules = new List<SdkObject>();

        public IEnumerable<SdkObject> All => Controllers.Concat(Sensors).Concat(IOModules).Concat(SCPModules).Concat(RelayModules);
    }

    public class SdkModel
    {
        public const int Connected = 3, Unarmed = 15, Armed = 20, RelayOff = 20, RelayOn = 21, Alarm = 22, RelayFormula = 28, KZManual = 33, KZAuto = 34;
        public readonly string ConfigText;
        public string ConfigGUID;
        public readonly List<SdkSegment> Segments = new List<SdkSegment>();

        public SdkModel(string AConfigText)
        {
            ConfigText = AConfigText;
            XElement LRoot = XElement.Parse(AConfigText);
            ConfigGUID = (string)LRoot.Attribute("ConfigGUID") ?? "";
            int LSegmentNo = 0;
            foreach (XElement LSegmentElement in LRoot.Elements("SecuritySegment"))
            {
                SdkSegment LSegment = new SdkSegment { Addr = (int?)LSegmentElement.Attribute("Addr") ?? ++LSegmentNo };
                Segments.Add(LSegment);
                AddObjects(LSegmentElement, "Controllers", "Controller", LSegment.Controllers, e => 7, "loop1", "loop2", "relay1", "relay2");
                AddObjects(LSegmentElement, "Sensors", "Sensor", LSegment.Sensors, e => (string)e.Attribute("ItemType") == "3" ? 3 : 4, "status");
                AddObjects(LSegmentElement, "IOModules", "IOModule", LSegment.IOModules, e => 2, "loop1", "loop2", "relay1");
                AddObjects(LSegmentElement, "SCPModules", "SCPModule", LSegment.SCPModules, e => 5, "status");
                AddObjects(LSegmentElement, "RelayModules", "RelayModule", LSegment.RelayModules, e => 16);
            }
        }

        private static void AddObjects(XElement ASegment, string AGroup, string AName, List<SdkObject> AList, Func<XElement, int> AItemType, params string[] AKeys)
        {
            int LNo = 0;
            foreach (XElement LElement in ASegment.Elements(AGroup).Elements(AName))
            {
                SdkObject LObject = new SdkObject { ItemType = AItemType(LElement) };
                LNo++;
                LObject.Addr = LObject.IsAddressedByIP ? IPToNumber((string)LElement.Attribute("IPAddr")) : (long?)LElement.Attribute("Addr") ?? LNo;
                LObject.LineAddr = (int?)LElement.Attribute("LineAddr") ?? 0;
                LObject.Values["connect"] = Connected;
                IEnumerable<string> LKeys = AItemType(LElement) == 16 ? LElement.Elements("Output").Select((o, i) => "relay" + (i + 1)) : AKeys;
                foreach (string LKey in LKeys)
                    LObject.Values[LKey] = LKey.StartsWith("relay") ? RelayOff : AItemType(LElement) == 5 ? KZAuto : Unarmed;
                if (LObject.ItemType != 16)
                    LObject.Values["faults"] = 0;
                AList.Add(LObject);
            }
        }

        public static long IPToNumber(string AIP)
        {
            byte[] LBytes = IPAddress.Parse(AIP).GetAddressBytes();
            return ((long)LBytes[0] << 24) | ((long)LBytes[1] << 16) | ((long)LBytes[2] << 8) | LBytes[3];
        }

        public SdkSegment Segment(int AAddr) => Segments.FirstOrDefault(s => s.Addr == AAddr);

        /// <summary>The object of a segment by item type (3 and 4 are both sensors) and address.</summary>
        public SdkObject Find(int ASegment, int AItemType, long AAddr)
        {
            return Segment(ASegment)?.All.FirstOrDefault(o => (o.ItemType == AItemType || (AItemType == 3 || AItemType == 4) && (o.ItemType == 3 || o.ItemType == 4)) && o.Addr == AAddr);
        }

        public string StatusJson()
        {
            return new JObject
            {
                ["doc_type"] = "status",
                ["config_guid"] = ConfigGUID,
                ["segments"] = new JArray(Segments.Select(s => new JObject
                {
                    ["addr"] = s.Addr,
                    ["controllers"] = new JArray(s.Controllers.Select(o => o.ToJson())),
                    ["sensor_modules"] = new JArray(s.Sensors.Select(o => o.ToJson())),
                    ["io_modules"] = new JArray(s.IOModules.Select(o => o.ToJson())),
                    ["scp_modules"] = new JArray(s.SCPModules.Select(o => o.ToJson())),
                    ["relay_modules"] = new JArray(s.RelayModules.Select(o => o.ToJson()))
                }))
            }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
