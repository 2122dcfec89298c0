using System.IO;
using System.Threading;
using System.Xml.Linq;
using PunktirAHost;
using PunktirASDK;
using Xunit;

namespace PunktirA.Tests
{
    public class HostTests
    {
        [Fact]
        public void StartRunsThroughTheLicenceRefusalAndSendsNothing()
        {
            int http = SdkServer.FreePort(), tcp = SdkServer.FreePort();
            var sdk = new SdkServer(new SdkModel(File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "sample-config.xml"))), http, tcp, "0123456789ABCDEFGHJKMNPQRSTVWXYZ", "secret");
            sdk.Start();
            string file = Path.GetTempFileName();
            try
            {
                var tree = XDocument.Load(Rig.SampleTree);
                Rig.SetParam(tree, 2, "HTTPPort", http.ToString());
                Rig.SetParam(tree, 2, "TCPPort", tcp.ToString());
                tree.Save(file);
                var output = new StringWriter();
                var host = new Host(file, output);
                host.Run();
                Assert.Contains("ID 379, версия 1.0.3", output.ToString());
                Assert.Equal(new uint[] { 4 }, host.HostCore.EntitiesList(1));
                Assert.True(host.Execute("control 14 1"));
                Assert.True(host.Execute("refresh"));
                Assert.True(host.Execute("tree"));
                Assert.Contains("31 [13/1] Периметр 1", output.ToString());
                Thread.Sleep(1500);
                Assert.Empty(sdk.Requests);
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
