/*
 * Runs the driver end to end: each test builds a Rig that starts the driver instance against the
 * SDK module simulation, then drives it through SDK changes, notifications, raw TCP writes,
 * control calls or Wait and Restore. The assertions look at the HTTP requests the module logged,
 * the events and device states in the tree, and the configuration the workstation fetches.
 * Rig.Wait and WaitEvent wait for a condition, or for an event with a given message ID and SDN, so
 * the checks can tolerate the exchange's own timing.
 */
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Fors.Bastion.Com;
using Fors.Bastion.Host;
using Newtonsoft.Json;
using PunktirADrv;
using Xunit;

namespace PunktirA.Tests
{
    /// <summary>
    /// The driver's exchange jobs through the real instance and the SDK module stand-in, begun
    /// behind the licence check.
    /// </summary>
    public class ExchangeTests
    {
        /// <summary>
        /// Asks the driver instance at the given index of the workstation's list for its
        /// configuration over its own socket and port, and deserializes the JSON reply into a
        /// TNetMessage.
        /// </summary>
        private static TNetMessage GetConfig(Rig ARig, int AIndex)
        {
            var net = (PunktirANet)ARig.WorkstationClass.NetInstanceList[AIndex];
            string reply = net.NetMessanger.SendNetRequest(net.Socket, net.Port, TNetRequestType.GetDriverConfig);
            Assert.NotNull(reply);
            return JsonConvert.DeserializeObject<TNetMessage>(reply);
        }

        [Fact]
        public void ConnectsWithTheStoredGuidAndReportsTheFullPoll()
        {
            using (var rig = new Rig())
            {
                Assert.NotNull(rig.WaitEvent(202, 2));
                Assert.NotNull(rig.WaitEvent(206, 2));
                // The stored configuration GUID matches, so the driver must connect without ever
                // requesting /config.cgi.
                Assert.DoesNotContain(rig.Requests, r => r.StartsWith("GET /config.cgi"));
                Assert.True(Rig.Wait(() => rig.Requests.Any(r => r.StartsWith("POST /test.cgi"))));
            }
        }

        [Fact]
        public void ReloadedTreeGetsStatesAndEventsFromTheFullPoll()
        {
            using (var rig = new Rig())
            {
                rig.WaitEvent(206, 2);
                Assert.Equal(1, rig.Tree.GetBySdn(14).CurrentState);   // sensor: 15 unarmed
                Assert.Equal(1, rig.Tree.GetBySdn(19).CurrentState);   // MV input: 15
                Assert.Equal(1, rig.Tree.GetBySdn(22).CurrentState);   // MV output: relay 20 off
                Assert.Equal(34, rig.Tree.GetBySdn(24).CurrentState);  // KZ: 34
                Assert.Equal(1, rig.Tree.GetBySdn(29).CurrentState);   // second relay of the module
                Assert.NotNull(rig.WaitEvent(2, 6));                   // controller online event
                Assert.NotNull(rig.WaitEvent(102, 31));                // perimeter unarmed
            }
            // Perimeter sensors without IndexInGroup keep their order in the group.
            using (var rig = new Rig(t => t.Descendants("Param").Where(p => (string)p.Attribute("Name") == "IndexInGroup").Remove()))
                Assert.NotNull(rig.WaitEvent(102, 31));
        }

        [Fact]
        public void NewDeviceConfigurationIsConvertedAndHandedToTheWorkstation()
        {
            // Setting the stored ConfigGUID of SDN 2 to a different value makes the driver treat
            // the device configuration as new.
            using (var rig = new Rig(t => Rig.SetParam(t, 2, "ConfigGUID", "old")))
            {
                Assert.NotNull(rig.WaitEvent(208, 2));
                TNetMessage reply = GetConfig(rig, 0);
                Assert.True(reply.IsSDKOnline);
                XElement config = XElement.Parse(reply.Data);
                Assert.Equal("7d1c2f0e-5b7a-4c1e-9a53-2f1d0c9b8e71", config.Element("Node").Element("Params").Element("Param").Value);
                // Only nodes of the four listed device types are taken, in document order, so this
                // checks both which devices were converted and their order.
                Assert.Equal(new[] { "5", "6", "6", "23", "17", "5" }, config.Descendants("Node").Where(n => new[] { "5", "6", "23", "17" }.Contains((string)n.Attribute("DevType"))).Select(n => (string)n.Attribute("DevType")));
                Assert.Equal("Периметр 1", (string)config.Elements("Node").Last().Element("Node").Attribute("Name"));
            }
        }

        [Fact]
        public void WorkstationGetsConfigFromEachDriverDevice()
        {
            using (var rig = new Rig(Rig.AddSecondDriver))
            {
                // The second driver's device has SDN 102, so waiting for its event shows both
                // instances have polled before either configuration is requested.
                rig.WaitEvent(206, 102);
                Assert.NotNull(GetConfig(rig, 1));
                Assert.NotNull(GetConfig(rig, 0));
            }
        }

        [Fact]
        public void TcpChangesAndNotificationsRaiseEvents()
        {
            using (var rig = new Rig())
            {
                rig.WaitEvent(206, 2);
                // Set is repeated inside the wait until the status change has produced event 21
                // for SDN 14.
                Assert.True(Rig.Wait(() => rig.Sdk.Set(1, 4, 1, "status", 22) && rig.Events.Any(e => e.MsgID == 21 && e.SDN == 14)));
                BMsgRecord alarm = rig.WaitEvent(106, 31);
                Assert.Equal(100, alarm.ExtInt);
                // The distance travels as a string in the event's state parameters and is parsed
                // with the invariant culture.
                Assert.Equal(0.4, double.Parse(((BState)alarm.State).Params.ReadStr("distance", ""), System.Globalization.CultureInfo.InvariantCulture), 6);

                rig.Sdk.Notify(120, 4, 1, 1, 0);
                Assert.NotNull(rig.WaitEvent(64, 14));

                rig.Sdk.Set(1, 7, 2130706434, "connect", 0);   // the controller itself, child 0
                Assert.NotNull(rig.WaitEvent(1, 6));

                // Text in Cyrillic, and a document cut across two reads.
                rig.Sdk.Write("{\"doc_type\":\"notify\",\"comment\":\"Датчик 2\",\"notify_code\":120,\"item_type\":4,\"segment\":1,\"item_addr\":2,\"child_addr\":0}?");
                Assert.NotNull(rig.WaitEvent(64, 15));
                string change = "{\"doc_type\":\"changes\",\"segment\":1,\"changes\":[{\"item_type\":4,\"item_addr\":2,\"changed\":2,\"data\":22,\"child_addr\":0}]}?";
                // Splitting at 60 characters with a pause between writes makes the driver read an
                // incomplete document first; the event may only follow once the rest arrives.
                rig.Sdk.Write(change.Substring(0, 60));
                Thread.Sleep(300);
                rig.Sdk.Write(change.Substring(60));
                Assert.NotNull(rig.WaitEvent(21, 15));
            }
        }

        [Fact]
        public void ControlSendsSignedActions()
        {
            using (var rig = new Rig())
            {
                rig.WaitEvent(206, 2);
                rig.Inst.ControlDevice(14, 6, 1, "op", TControlSource.User, "");
                rig.Inst.ControlDevice(31, 13, 2, "op", TControlSource.User, "");
                rig.Inst.ControlDevice(29, 10, 9, "op", TControlSource.User, "");
                string head = "POST /actions.cgi {\"doc_type\":\"action\",\"segment\":1,";
                // Only the relay action is waited for; the other two actions are then expected to
                // be in the log already.
                Assert.True(Rig.Wait(() => rig.Requests.Contains(head + "\"action\":12,\"item_addr\":2130706435,\"child_addr\":2,\"count\":2}")));
                Assert.Contains(head + "\"action\":1,\"item_addr\":1}", rig.Requests);
                Assert.Contains(head + "\"action\":2,\"item_addr\":2}", rig.Requests);
                // The module simulation must apply the relay action to its own model, not just log
                // the request.
                Assert.True(Rig.Wait(() => rig.Sdk.Model.Find(1, 16, 2130706435).Values["relay2"] == 28));
                Assert.NotNull(rig.WaitEvent(29, 14));   // the change comes back over TCP: armed
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            // A password that differs from the module's must end in the refusal event rather than
            // a connection.
            using (var rig = new Rig(APassword: "other"))
                Assert.NotNull(rig.WaitEvent(204, 2));
        }

        [Fact]
        public void GoesOfflineAndBackOnline()
        {
            using (var rig = new Rig())
            {
                rig.WaitEvent(206, 2);
                rig.Sdk.Stop();
                Assert.NotNull(rig.WaitEvent(201, 2));
                // Once the module stops, a sensor (SDN 14) and the perimeter (SDN 31) must both
                // drop to state 5.
                Assert.True(Rig.Wait(() => rig.Tree.GetBySdn(14).CurrentState == 5 && rig.Tree.GetBySdn(31).CurrentState == 5));
                // Connection events are counted before the restart, so only a new one after Start
                // passes the check.
                int online = rig.Events.Count(e => e.MsgID == 202);
                rig.Sdk.Start();
                Assert.True(Rig.Wait(() => rig.Events.Count(e => e.MsgID == 202) > online));
            }
        }

        [Fact]
        public void PollsAgainAfterWaitAndRestore()
        {
            using (var rig = new Rig())
            {
                rig.WaitEvent(206, 2);
                // Counting /guid.cgi requests shows a fresh connection cycle, since every new
                // exchange asks for the GUID again.
                int before = rig.Requests.Count(r => r == "GET /guid.cgi");
                rig.Inst.Wait();
                rig.Inst.Restore();
                Assert.True(Rig.Wait(() => rig.Requests.Count(r => r == "GET /guid.cgi") > before));

                // A Restore without Wait leaves one exchange, which the next Wait stops.
                rig.Inst.Restore();
                rig.Inst.Wait();
                Thread.Sleep(300);
                // The count is taken after a short settling pause; three seconds with no new
                // request shows no exchange is left running.
                int sent = rig.Requests.Length;
                Thread.Sleep(3000);
                Assert.Equal(sent, rig.Requests.Length);
            }
        }

        [Fact]
        public void WorkstationRefreshPollsTheHostInstance()
        {
            using (var rig = new Rig())
            {
                rig.WaitEvent(206, 2);
                int polls = rig.Requests.Count(r => r == "GET /status.cgi");
                // SDN 0 with cmdUpdStates goes through the workstation's list rather than the
                // instance directly, and must still trigger a new /status.cgi poll.
                rig.WorkstationClass.NetInstanceList[0].ControlDevice(0, 0, TParameters.cmdUpdStates, "op", TControlSource.User, "");
                Assert.True(Rig.Wait(() => rig.Requests.Count(r => r == "GET /status.cgi") > polls));
            }
        }

        [Fact]
        public void RefusedLicenceStopsTheExchange()
        {
            using (var rig = new Rig(AStart: false))
            {
                // The handler is attached before UpdateLicenseLimit, so the host's answer reaches
                // the instance through ReceiveLimit.
                rig.HostCore.LicenseAnswered += (id, count) => rig.Inst.ReceiveLimit(id, count);
                rig.Inst.UpdateLicenseLimit(7);
                // Licence ID 7 must be registered with exactly one entity ID, 4.
                Assert.Equal(new uint[] { 4 }, rig.HostCore.EntitiesList(7));
                rig.Inst.Restore();
                rig.Inst.ControlDevice(14, 6, 1, "op", TControlSource.User, "");
                Thread.Sleep(1500);
                // Neither Restore nor a control call may send anything to the module while the
                // licence is refused.
                Assert.Empty(rig.Requests);
            }
        }
    }
}
