/*
 * Console host that loads the PunktirA driver in-process. It builds a driver-host core and a
 * workstation core over one device tree and network, creates one instance per driver device port
 * on the host side and one client per port on the workstation side, then reads commands until quit
 * or end of input. The constructor wires core events: tree messages and state changes go to the
 * output, licence answers are routed by list ID to their instance, and a reload request for this
 * driver restarts every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fors.Bastion.Com;
using Fors.Bastion.Host;
using PunktirADrv;

namespace PunktirAHost
{
    /// <summary>
    /// Does the host's part: loads the driver on a driver-host core and a workstation core that
    /// share one device tree, starts the instances and passes typed commands on.
    /// </summary>
    public class Host
    {
        public readonly BDeviceTree Tree;
        public readonly BCore HostCore, WorkstationCore;
        /// <summary>
        /// Two separate class objects, each registered with its own core.
        /// </summary>
        public readonly PunktirAClass HostClass = new PunktirAClass(), WorkstationClass = new PunktirAClass();
        /// <summary>
        /// Keyed by list ID, which Run sets to the port number, so a licence answer carrying that
        /// ID reaches its instance.
        /// </summary>
        public readonly Dictionary<uint, IBCustomDevice> Instances = new Dictionary<uint, IBCustomDevice>();
        private readonly TextWriter FOut;

        public Host(string ATreeFile, TextWriter AOut)
        {
            FOut = AOut;
            Tree = BDeviceTree.Load(ATreeFile);
            BNetwork LNetwork = new BNetwork();
            HostCore = new BCore(Tree, LNetwork, true, "Сервер оборудования");
            WorkstationCore = new BCore(Tree, LNetwork, false, "Рабочее место");
            // Handlers are attached before Run, so output from the first starts is shown.
            Tree.MessageProcessed += m => FOut.WriteLine(m);
            Tree.StateChanged += d => FOut.WriteLine($"{DateTime.Now:HH:mm:ss} SDN={d.SDN} {d.Name}: state {d.CurrentState}");
            // An answer for a list ID with no instance is dropped.
            HostCore.LicenseAnswered += (id, count) => { if (Instances.TryGetValue(id, out IBCustomDevice LInst)) LInst.ReceiveLimit(id, count); };
            // Reload requests for other driver IDs are ignored.
            HostCore.ReloadRequested += id => { if (id == TParameters.DriverID) foreach (KeyValuePair<uint, IBCustomDevice> LInst in Instances) Start(LInst.Key, LInst.Value); };
        }

        public void Run()
        {
            PunktirAInfo LInfo = new PunktirAInfo();
            FOut.WriteLine($"{LInfo.DriverName}, ID {LInfo.DRIVERID}, версия {LInfo.VERSION} (история: {string.Join(", ", LInfo.VersionHistoryList)})");

            HostClass.Core = HostCore;
            HostClass.InitDriverClass();
            HostCore.RegisterDriverClass(TParameters.DriverID, HostClass);
            // Each port serves as port, socket and list ID: devices on ports 3 and 5 give
            // instances under keys 3 and 5.
            List<int> LPorts = Tree.DriverDevices.Where(d => d.DriverID == TParameters.DriverID).Select(d => d.Port).ToList();
            foreach (int LPort in LPorts)
            {
                IBCustomDevice LInst = (IBCustomDevice)HostClass.CreateInst(LPort, LPort);
                Instances[(uint)LPort] = LInst;
                Start((uint)LPort, LInst);
            }

            // The workstation side creates clients only; config and refresh go to the first of its
            // net instances.
            WorkstationClass.Core = WorkstationCore;
            WorkstationClass.InitDriverClass();
            WorkstationCore.RegisterDriverClass(TParameters.DriverID, WorkstationClass);
            foreach (int LPort in LPorts)
                WorkstationClass.CreateClient(LPort, LPort);
        }

        /// <summary>Reload, the licence request (its answer comes back through ReceiveLimit), then Restore.</summary>
        private static void Start(uint AListID, IBCustomDevice AInst)
        {
            AInst.Reload();
            AInst.UpdateLicenseLimit(AListID);
            AInst.Restore();
        }

        /// <summary>Runs one typed command; false for quit.</summary>
        public bool Execute(string ALine)
        {
            // Runs of spaces are dropped; an empty line has no first word and falls to default,
            // which prints the help.
            string[] LWords = ALine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (LWords.FirstOrDefault())
            {
                case "control":
                    // control needs at least three words, with an integer SDN and action; the
                    // fourth word is an optional parameter, "" when absent.
                    BSubDevice LDevice = Tree.GetBySdn(int.Parse(LWords[1]));
                    // An instance is matched when the SDN of the driver device on its port equals
                    // the found device's DeviceNo.
                    IBCustomDevice LInst = Instances.Values.FirstOrDefault(i => HostCore.GetDriverDevice(i.Port)?.SDN == LDevice?.DeviceNo);
                    if (LInst == null)
                        FOut.WriteLine("Нет такого устройства");
                    else
                        LInst.ControlDevice(LDevice.SDN, LDevice.DevType, int.Parse(LWords[2]), "operator", TControlSource.User, LWords.Length > 3 ? LWords[3] : "");
                    break;
                case "config":
                    // Nothing is sent when the workstation has no net instance.
                    WorkstationClass.NetInstanceList.FirstOrDefault()?.ControlDevice(0, 0, TParameters.cmdConfig, "operator", TControlSource.User, "");
                    break;
                case "refresh":
                    WorkstationClass.NetInstanceList.FirstOrDefault()?.ControlDevice(0, 0, TParameters.cmdUpdStates, "operator", TControlSource.User, "");
                    break;
                case "tree":
                    foreach (BSubDevice LRoot in Tree.DriverDevices)
                        PrintTree(LRoot, "");
                    break;
                case "quit":
                    // Each instance is waited on and then destroyed before the driver classes drop
                    // their lists.
                    foreach (IBCustomDevice LInstance in Instances.Values)
                    {
                        LInstance.Wait();
                        LInstance.DestroyDone();
                    }
                    HostClass.DoneDriverClass();
                    WorkstationClass.DoneDriverClass();
                    // Clears the flag the driver-host core set in its constructor.
                    Tree.IsServerRunning = false;
                    return false;
                default:
                    FOut.WriteLine("Команды: control <SDN> <действие> [параметр], config, refresh, tree, quit");
                    break;
            }
            return true;
        }

        private void PrintTree(BSubDevice ADevice, string AIndent)
        {
            FOut.WriteLine($"{AIndent}{ADevice.SDN} [{ADevice.DevType}/{ADevice.Address}] {ADevice.Name}: state {ADevice.CurrentState}");
            foreach (BSubDevice LChild in ADevice.Children)
                PrintTree(LChild, AIndent + "  ");
        }
    }

    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // The first argument names the tree file; otherwise sample-tree.xml beside the
            // executable is used.
            Host LHost = new Host(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-tree.xml"), Console.Out);
            LHost.Run();
            string LLine;
            // The loop ends at end of input (ReadLine gives null) or when Execute returns false
            // for quit.
            do
            {
                Console.Write("> ");
                LLine = Console.ReadLine();
            }
            while (LLine != null && LHost.Execute(LLine));
        }
    }
}
