// Stand-in for the Punktir-A SDK module: serves its HTTP protocol (guid, config, status, test and
// signed actions) and its TCP feed of changes and notifications, on 127.0.0.1, from SdkModel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PunktirASDK
{
    public class SdkServer
    {
        private const string Base32Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        private readonly int FHttpPort, FTcpPort;
        private readonly string FSDKCode, FPassword;
        private readonly List<TcpClient> FClients = new List<TcpClient>();
        private HttpListener FHttp;
        private TcpListener FTcp;
        public readonly SdkModel Model;
        /// <summary>Every request received: method, path and body.</summary>
        public readonly List<string> Requests = new List<string>();
        public event Action<string> Log;

        public SdkServer(SdkModel AModel, int AHttpPort, int ATcpPort, string ASDKCode, string APassword)
        {
            Model = AModel;
            FHttpPort = AHttpPort;
            FTcpPort = ATcpPort;
            FSDKCode = ASDKCode;
            FPassword = APassword;
        }

        public void Start()
        {
            FHttp = new HttpListener();
            FHttp.Prefixes.Add($"http://127.0.0.1:{FHttpPort}/");
            FHttp.Start();
            FTcp = new TcpListener(IPAddress.Loopback, FTcpPort);
            FTcp.Start();
            HttpListener LHttp = FHttp;
            TcpListener LTcp = FTcp;
            new Thread(() => ServeHttp(LHttp)) { IsBackground = true }.Start();
            new Thread(() => AcceptTcp(LTcp)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            FHttp?.Close();
            FTcp?.Stop();
            lock (FClients)
            {
                FClients.ForEach(c => c.Close());
                FClients.Clear();
            }
        }

        public static int FreePort()
        {
            TcpListener LListener = new TcpListener(IPAddress.Loopback, 0);
            LListener.Start();
            int LPort = ((IPEndPoint)LListener.LocalEndpoint).Port;
            LListener.Stop();
            return LPort;
        }

        private void ServeHttp(HttpListener AListener)
        {
            while (AListener.IsListening)
            {
                HttpListenerContext LContext;
                try { LContext = AListener.GetContext(); }
                catch (Exception) { return; }
                string LBody = new StreamReader(LContext.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string LPath = LContext.Request.Url.AbsolutePath;
                lock (Requests)
                    Requests.Add($"{LContext.Request.HttpMethod} {LPath} {LBody}".TrimEnd());
                int LCode = 200;
                string LAnswer = "";
                switch (LPath)
                {
                    case "/guid.cgi": LAnswer = Model.ConfigGUID; break;
                    case "/config.cgi": LAnswer = Model.ConfigText; break;
                    case "/status.cgi": LAnswer = Model.StatusJson(); break;
                    case "/test.cgi":
                    case "/actions.cgi":
                        if (LContext.Request.HttpMethod != "POST")
                            LCode = 405;
                        else if (LContext.Request.Headers["X-Digest-Auth"] != Digest(LContext.Request.Headers["X-Created"] ?? "", LPath, LBody))
                            LCode = 403;
                        else if (LPath == "/actions.cgi")
                            LCode = DoAction(LBody) ? 200 : 400;
                        break;
                    default: LCode = 404; break;
                }
                Log?.Invoke($"{LContext.Request.HttpMethod} {LPath} {LBody} -> {LCode}");
                byte[] LData = new UTF8Encoding(false).GetBytes(LAnswer);
                LContext.Response.StatusCode = LCode;
                LContext.Response.ContentLength64 = LData.Length;
                LContext.Response.OutputStream.Write(LData, 0, LData.Length);
                LContext.Response.Close();
            }
        }

        /// <summary>HMAC-SHA1 over X-Created, "POST", the path and the body, keyed by PBKDF2 of the password salted with the SDK code.</summary>
        public string Digest(string ACreated, string APath, string ABody)
        {
            byte[] LKey;
            using (Rfc2898DeriveBytes LPbkdf2 = new Rfc2898DeriveBytes(Encoding.ASCII.GetBytes(FPassword), Salt(FSDKCode), 8192))
                LKey = LPbkdf2.GetBytes(20);
            using (HMACSHA1 LHmac = new HMACSHA1(LKey))
                return BitConverter.ToString(LHmac.ComputeHash(Encoding.UTF8.GetBytes(ACreated + "POST" + APath + ABody))).Replace("-", "");
        }

        /// <summary>The SDK code (dashes dropped) as 32 Crockford base32 digits, decoded big-endian; else 20 zero bytes.</summary>
        private static byte[] Salt(string ASDKCode)
        {
            string LCode = (ASDKCode ?? "").Replace("-", "").ToUpperInvariant();
            byte[] LSalt = new byte[20];
            if (LCode.Length != 32 || LCode.Any(c => Base32Alphabet.IndexOf(c) < 0))
                return LSalt;
            int LBits = 0, LBuffer = 0, LIndex = 0;
            foreach (char LChar in LCode)
            {
                LBuffer = (LBuffer << 5) | Base32Alphabet.IndexOf(LChar);
                LBits += 5;
                if (LBits >= 8)
                {
                    LSalt[LIndex++] = (byte)(LBuffer >> (LBits - 8));
                    LBits -= 8;
                }
            }
            return LSalt;
        }

        /// <summary>Applies an action to the model; false for an unknown action or object.</summary>
        private bool DoAction(string ABody)
        {
            JObject LAction;
            try { LAction = JObject.Parse(ABody); }
            catch (Exception) { return false; }
            int LSegment = (int?)LAction["segment"] ?? 0, LChild = (int?)LAction["child_addr"] ?? 0;
            long LAddr = (long?)LAction["item_addr"] ?? 0;
            switch ((int?)LAction["action"] ?? 0)
            {
                case 1: return Set(LSegment, 4, LAddr, "status", SdkModel.Armed);
                case 2: return Set(LSegment, 4, LAddr, "status", SdkModel.Unarmed);
                case 3: return (LChild == 1 || LChild == 2) && Set(LSegment, 2, LAddr, "loop" + LChild, SdkModel.Armed);
                case 4: return (LChild == 1 || LChild == 2) && Set(LSegment, 2, LAddr, "loop" + LChild, SdkModel.Unarmed);
                case 5: return Set(LSegment, 2, LAddr, "relay1", SdkModel.RelayOn);
                case 6: return Set(LSegment, 2, LAddr, "relay1", SdkModel.RelayOff);
                case 7: return Set(LSegment, 5, LAddr, "status", SdkModel.KZAuto);
                case 8: return Set(LSegment, 5, LAddr, "status", SdkModel.KZManual);
                case 9: return Model.Find(LSegment, 7, LAddr) != null;
                case 10: return Set(LSegment, 16, LAddr, "relay" + LChild, SdkModel.RelayOn);
                case 11: return Set(LSegment, 16, LAddr, "relay" + LChild, SdkModel.RelayOff);
                case 12: return LAction["count"] != null && Set(LSegment, 16, LAddr, "relay" + LChild, SdkModel.RelayFormula);
                default: return false;
            }
        }

        /// <summary>
        /// Changes one value of an object and sends the change over TCP; false when there is no such
        /// object or value.
        /// </summary>
        public bool Set(int ASegment, int AItemType, long AAddr, string AKey, int AValue)
        {
            SdkObject LObject;
            lock (Model)
            {
                LObject = Model.Find(ASegment, AItemType, AAddr);
                if (LObject == null || !LObject.Values.ContainsKey(AKey))
                    return false;
                if (LObject.Values[AKey] == AValue)
                    return true;
                LObject.Values[AKey] = AValue;
            }
            int LChanged = AKey == "connect" ? 1 : AKey == "faults" ? 10 : AKey.StartsWith("relay") ? 4 : 2;
            int LChild = AKey.StartsWith("relay") || AKey.StartsWith("loop") ? int.Parse(AKey.Substring(AKey.StartsWith("relay") ? 5 : 4)) : 0;
            JObject LChange = new JObject { ["item_type"] = LObject.ItemType, ["item_addr"] = LObject.Addr, ["changed"] = LChanged, ["data"] = AValue, ["child_addr"] = LChild };
            Send(new JObject { ["doc_type"] = "changes", ["timestamp"] = Timestamp, ["segment"] = ASegment, ["changes"] = new JArray(LChange) });
            return true;
        }

        /// <summary>Sends a notification over TCP.</summary>
        public void Notify(int ACode, int AItemType, int ASegment, long AAddr, int AChild)
        {
            Send(new JObject { ["doc_type"] = "notify", ["timestamp"] = Timestamp, ["notify_code"] = ACode, ["item_type"] = AItemType, ["segment"] = ASegment, ["item_addr"] = AAddr, ["child_addr"] = AChild });
        }

        private static string Timestamp => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

        private void Send(JObject ADocument) => Write(ADocument.ToString(Newtonsoft.Json.Formatting.None) + "?");

        /// <summary>Writes text to the TCP feed as it is, in UTF-8: whole documents or parts of them.</summary>
        public void Write(string AText)
        {
            byte[] LData = Encoding.UTF8.GetBytes(AText);
            Log?.Invoke("TCP " + AText);
            lock (FClients)
                foreach (TcpClient LClient in FClients.ToList())
                    try { LClient.GetStream().Write(LData, 0, LData.Length); }
                    catch (Exception) { FClients.Remove(LClient); }
        }

        private void AcceptTcp(TcpListener AListener)
        {
            while (true)
            {
                try
                {
                    TcpClient LClient = AListener.AcceptTcpClient();
                    lock (FClients)
                        FClients.Add(LClient);
                }
                catch (Exception) { return; }
            }
        }
    }
}
