// Stand-in for the Punktir-A SDK module: a console program on 127.0.0.1.
using System;
using System.IO;
using System.Text;

namespace PunktirASDK
{
    public static class Program
    {
        /// <summary>
        /// Arguments: HTTP port, TCP port, SDK code, password, configuration file (defaults: 8080,
        /// 8081, the sample tree's code and password, sample-config.xml beside the program).
        /// </summary>
        public static void Main(string[] args)
        {
            string Arg(int AIndex, string ADefault) => args.Length > AIndex ? args[AIndex] : ADefault;
            string LConfig = File.ReadAllText(Arg(4, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-config.xml")), Encoding.UTF8);
            SdkServer LServer = new SdkServer(new SdkModel(LConfig), int.Parse(Arg(0, "8080")), int.Parse(Arg(1, "8081")), Arg(2, "0123456789ABCDEFGHJKMNPQRSTVWXYZ"), Arg(3, "secret"));
            LServer.Log += Console.WriteLine;
            LServer.Start();
            Console.WriteLine("Commands: set <segment> <item type> <addr|IP> <value name> <value>, notify <code> <item type> <segment> <addr|IP> [child], guid <GUID>, status, quit");
            string LLine;
            while ((LLine = Console.ReadLine()) != null && LLine.Trim() != "quit")
            {
                string[] LWords = LLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (LWords.Length > 0 ? LWords[0] : "")
                    {
                        case "set":
                            if (!LServer.Set(int.Parse(LWords[1]), int.Parse(LWords[2]), Address(LWords[3]), LWords[4], int.Parse(LWords[5])))
                                Console.WriteLine("No such object or value");
                            break;
                        case "notify":
                            LServer.Notify(int.Parse(LWords[1]), int.Parse(LWords[2]), int.Parse(LWords[3]), Address(LWords[4]), LWords.Length > 5 ? int.Parse(LWords[5]) : 0);
                            break;
                        case "guid":
                            LServer.Model.ConfigGUID = LWords[1];
                            break;
                        case "status":
                            Console.WriteLine(LServer.Model.StatusJson());
                            break;
                        default:
                            Console.WriteLine("Unknown command");
                            break;
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
                {
                    Console.WriteLine("Wrong arguments");
                }
            }
            LServer.Stop();
        }

        private static long Address(string AText) => AText.Contains(".") ? SdkModel.IPToNumber(AText) : long.Parse(AText);
    }
}
