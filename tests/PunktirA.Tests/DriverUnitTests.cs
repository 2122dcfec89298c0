/*
 * Checks the driver's building blocks without a network: the request digest against fixed check
 * values, the JSON bodies TCommand builds for each action type, and how TPerimeter turns its
 * sensors' arm states and a sensor reading into events. A small IEvents recorder captures events,
 * so the perimeter test asserts on the exact message IDs and values passed to OnEvent.
 */
using System.Collections.Generic;
using PunktirADrv;
using Xunit;

namespace PunktirA.Tests
{
    public class DriverUnitTests
    {
        [Fact]
        public void DigestGivesTheCheckValues()
        {
            // The creation time is fixed so the digest is repeatable; CreateDigest returns an
            // array and only its second element is compared.
            const string created = "2024-05-01T12:00:00Z";
            const string code = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
            Assert.Equal("83553523435333C0EA90E3253389BEB36F94FA2F",
                TDigest.CreateDigest("secret", code, "POST", "{\"doc_type\":\"action\",\"segment\":1,\"action\":1,\"item_addr\":1}", "/actions.cgi", created)[1]);
            // An empty body still yields a digest, and a different body and path give a different
            // value.
            Assert.Equal("98E33116874ACCE40E8E35870C16DDCE0DF1E199",
                TDigest.CreateDigest("secret", code, "POST", "", "/test.cgi", created)[1]);
        }

        [Fact]
        public void CommandBuildsTheActionBodies()
        {
            var segment = new TSegment(1, 10, "S", null, null, null, null, null, null);
            var sensor = new TSensor(2, 20, "D", 10, 1, 3);
            // The sensor is addressed directly: item_addr is 2 and no child_addr is written when
            // no module is passed.
            Assert.Equal("{\"doc_type\":\"action\",\"segment\":1,\"action\":2,\"item_addr\":2}",
                new TCommand(TCommandType.Unarm, segment, null, sensor).Data);

            var relay = new TOut(3, 30, "R", 4);
            var module = new TRM(1, 31, "RM", "127.0.0.3", null, null, new TOutList { relay });
            // With a module, item_addr is the module's IPv4 address read as a big-endian number
            // (127*16777216+3 = 2130706435), and the relay goes into child_addr.
            Assert.Equal("{\"doc_type\":\"action\",\"segment\":1,\"action\":10,\"item_addr\":2130706435,\"child_addr\":3}",
                new TCommand(TCommandType.RelayOn, segment, module, relay).Data);
            Assert.Equal("{\"doc_type\":\"action\",\"segment\":1,\"action\":12,\"item_addr\":2130706435,\"child_addr\":3,\"count\":4}",
                new TCommand(TCommandType.RelayFormula, segment, module, relay, 4).Data);
            // Without the extra count argument, count is still written, as 0.
            Assert.Equal("{\"doc_type\":\"action\",\"segment\":1,\"action\":12,\"item_addr\":2130706435,\"child_addr\":3,\"count\":0}",
                new TCommand(TCommandType.RelayFormula, segment, module, relay).Data);

            var controller = new TController(1, 40, "C", "127.0.0.2", 1, null, null, null, null);
            Assert.Equal("{\"doc_type\":\"action\",\"segment\":1,\"action\":9,\"item_addr\":2130706434}",
                new TCommand(TCommandType.DK, segment, null, controller).Data);
        }

        /// <summary>
        /// Stores every OnEvent call as a tuple in call order and ignores OnState, so a test can
        /// compare exactly what a driver object raised.
        /// </summary>
        private class RecordingEvents : IEvents
        {
            public readonly List<(int Sdn, int Msg, double Distance, double Core, int State)> Events = new List<(int, int, double, double, int)>();
            /// <summary>
            /// Parameters the caller leaves out arrive as -1 and are recorded that way.
            /// </summary>
            public void OnEvent(int ADevSDN, int AMsgID, double ADistance = -1, double ACoreDistance = -1, int APerimeterState = -1)
                => Events.Add((ADevSDN, AMsgID, ADistance, ACoreDistance, APerimeterState));
            public void OnState(int ADevSDN, int AState) { }
        }

        [Fact]
        public void PerimeterRaisesArmStatesAndAlarmWithWeight()
        {
            var events = new RecordingEvents();
            var sensors = new TSensorList { new TSensor(1, 1, "A", 10, 1, 3), new TSensor(2, 2, "B", 20, 2, 3), new TSensor(3, 3, "C", 30, 3, 3) };
            var perimeter = new TPerimeter(events, 1, 100, "P", sensors);

            sensors[0].ArmState = TArmState.Armed;
            perimeter.ChangeArmState();
            sensors[1].ArmState = sensors[2].ArmState = TArmState.Armed;
            perimeter.ChangeArmState();
            foreach (var s in sensors) s.ArmState = TArmState.UnArmed;
            perimeter.ChangeArmState();
            // One armed sensor out of three gives 103, all three armed gives 101 and none armed
            // gives 102, with one event per ChangeArmState call.
            Assert.Equal(new[] { 103, 101, 102 }, events.Events.ConvertAll(e => e.Msg));

            events.Events.Clear();
            perimeter.Analyze(sensors[1], 21);
            // Exactly one event results; it carries the perimeter's SDN 100 rather than the
            // sensor's, with distance 30.0, core distance 0.5 and state 4.
            Assert.Equal((100, 106, 30.0, 0.5, 4), Assert.Single(events.Events));
        }
    }
}
