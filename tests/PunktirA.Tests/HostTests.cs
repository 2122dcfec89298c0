using System.IO;
using System.Threading;
using PunktirAHost;
using Xunit;

namespace PunktirA.Tests
{
    public class HostTests
    {
        [Fact]
        public void StartRunsThroughTheLicenceRefusalAndSendsNothing()
        {
            string file = Path.GetTempFileName();
            var sdk = Rig.StartSdk(file);
            try
            {
                var output = new StringWriter();
                var host = new Host(file, output);
                host.Run();
                Assert.Contains("ID 379, версия 1.0.3", output.ToString());
                Assert.Equal(new uint[] { 4 }, host.HostCore.EntitiesList(1));
                Assert.True(host.Execute("control 14 1"));
                Assert.True(host.Execute("refresh"));
                Assert.True(host.Execute("tree"));
                Assert.Contains("31 [13/1] Периметр 1", output.ToString());
                // Leaves time for any background exchange to send before the module's request list
                // is checked for emptiness.
                Thread.Sleep(1500);
                Assert.Empty(sdk.Requests);
                // The quit command is the only one here whose Execute result is false.
                Assert.False(host.Execute("quit"));
            }
            finally
            {
                sdk.Stop();
                File.Delete(file);
            }
        }
    }
}
