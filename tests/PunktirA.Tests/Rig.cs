using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Fors.Bastion.Com;
using Fors.Bastion.Host;
using PunktirADrv;
using PunktirASDK;

namespace PunktirA.Tests
{
    /// <summary>
    /// The sample tree on a driver-host and a workstation core, joined as the example host joins
    /// them, with the SDK module stand-in on free loopback ports. The licence request is left out:
    /// what lies behind the licence check is tested from after it.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        public readonly string TreeFile = Path.GetTempFileName();
        public readonly SdkServer Sdk;
        public readonly BDeviceTree Tree;
        public readonly BCore HostCore, WorkstationCore;
        public readonly PunktirAClass HostClass = new PunktirAClass(), WorkstationClass = new PunktirAClass();
        public readonly IBCustomDevice Inst;
        public readonly System.Collections.Generic.List<IBCustomDevice> Instances = new System.Collections.Generic.List<IBCustomDevice>();

        static Rig()
        {
            // Each running exchange keeps a pool thread busy; the tests run several in a row.
            ThreadPool.SetMinThreads(16, 16);
        }

        public static string SampleTree => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-tree.xml");

        public Rig(Action<XDocument> AEdit = null, string APassword = "secret", bool AStart = true)
        {
            Sdk = StartSdk(TreeFile, AEdit, APassword);
            Tree = BDeviceTree.Load(TreeFile);
            BNetwork LNetwork = new BNetwork();
            HostCore = new BCore(Tree, LNetwork, true, "host");
            WorkstationCore = new BCore(Tree, LNetwork, false, "ws");
            HostClass.Core = HostCore;
            HostClass.InitDriverClass();
            HostCore.RegisterDriverClass(379, HostClass);
            WorkstationClass.Core = WorkstationCore;
            WorkstationClass.InitDriverClass();
            WorkstationCore.RegisterDriverClass(379, WorkstationClass);
            foreach (BSubDevice LDriver in Tree.DriverDevices.Where(d => d.DriverID == 379))
            {
                IBCustomDevice LInst = (IBCustomDevice)HostClass.CreateInst(LDriver.Port, LDriver.Port);
                Instances.Add(LInst);
                LInst.Reload();
                WorkstationClass.CreateClient(LDriver.Port, LDriver.Port);
                if (AStart)
                    LInst.Restore();
            }
            Inst = Instances[0];
        }

        /// <summary>
        /// Starts the SDK module stand-in on free loopback ports and writes the sample tree, pointed
        /// at those ports, to ATreeFile.
        /// </summary>
        public static SdkServer StartSdk(string ATreeFile, Action<XDocument> AEdit = null, string APassword = "secret")
        {
            int LHttp = SdkServer.FreePort(), LTcp = SdkServer.FreePort();
            SdkServer LSdk = new SdkServer(new SdkModel(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-config.xml"))), LHttp, LTcp, "0123456789ABCDEFGHJKMNPQRSTVWXYZ", APassword);
            LSdk.Start();
            XDocument LTree = XDocument.Load(SampleTree);
            SetParam(LTree, 2, "HTTPPort", LHttp.ToString());
            SetParam(LTree, 2, "TCPPort", LTcp.ToString());
            AEdit?.Invoke(LTree);
            LTree.Save(ATreeFile);
            return LSdk;
        }

        /// <summary>Adds a copy of the first driver device on port 2, its SDNs raised by 100.</summary>
        public static void AddSecondDriver(XDocument ATree)
        {
            XElement LCopy = new XElement(ATree.Root.Element("Device"));
            foreach (XAttribute LAttribute in LCopy.DescendantsAndSelf().Attributes("SDN"))
                LAttribute.Value = (int.Parse(LAttribute.Value) + 100).ToString();
            LCopy.SetAttributeValue("Port", 2);
            ATree.Root.Add(LCopy);
        }

        public static void SetParam(XDocument ATree, int ASdn, string AName, string AValue)
        {
            XElement LDevice = ATree.Descendants("Device").First(d => (int)d.Attribute("SDN") == ASdn);
            XElement LParam = LDevice.Elements("Param").FirstOrDefault(p => (string)p.Attribute("Name") == AName);
            if (LParam == null)
                LDevice.AddFirst(LParam = new XElement("Param", new XAttribute("Name", AName)));
            LParam.SetAttributeValue("Value", AValue);
        }

        /// <summary>The first event with that code (and SDN, if given) that reached the host, waiting up to 15 s.</summary>
        public BMsgRecord WaitEvent(int ACode, int ASdn = -1)
        {
            BMsgRecord LRecord = null;
            Wait(() => (LRecord = Events.FirstOrDefault(e => e.MsgID == ACode && (ASdn == -1 || e.SDN == ASdn))) != null);
            return LRecord;
        }

        public BMsgRecord[] Events
        {
            get { lock (Tree.EventLog) return Tree.EventLog.ToArray(); }
        }

        public string[] Requests
        {
            get { lock (Sdk.Requests) return Sdk.Requests.ToArray(); }
        }

        public static bool Wait(Func<bool> ACondition, int ATimeout = 15000)
        {
            DateTime LEnd = DateTime.Now.AddMilliseconds(ATimeout);
            while (!ACondition())
            {
                if (DateTime.Now > LEnd)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            Instances.ForEach(i => i.Wait());
            Sdk.Stop();
            File.Delete(TreeFile);
        }
    }
}
