using System;
using System.Collections.Generic;

namespace PunktirADrv
{
  /// <summary>
  /// Holds the driver's fixed identity values and the control action codes that
  /// PunktirANet.ControlDevice switches on.
  /// </summary>
  public static class TParameters
    {
        /// <summary>
        /// Action code 0 opens the configuration tool after the device-tree comparison in
        /// ControlDevice.
        /// </summary>
        public const int cmdConfig = 0;
        /// <summary>
        /// Action code 1 broadcasts a GetDevStates request to every host instance, with no reply
        /// awaited.
        /// </summary>
        public const int cmdUpdStates = 1;
        public static string DriverName = "Драйвер СОП \"Пунктир-А\"";           /// Наименование драйвера
        public static string RibbonName = DriverName;                            /// Наименование драйвера в ленте
        public static int DriverID = 379;                                        /// ID драйвера
        public static uint DriverCID = 99;                                       /// CID драйвера
        public static int LicensedDevType = 27;                                  /// ID устр лиц. зон
        public static int MonWait = 10000;                                       /// Время цикла мониторинга драйвера (мс)
        public static string LogName = "PunktirA";                               /// Префикс имени лога драйвера
        /// <summary>
        /// Read-only so no caller can alter the history; the last entry becomes the reported driver
        /// version.
        /// </summary>
        public readonly static IList<String> DriverVersionList =  
            new System.Collections.ObjectModel.ReadOnlyCollection<String>(
                new List<String> 
                {
                    "1.0.1",  // история версий драйвера
                    "1.0.2",
                    "1.0.3"
                }
            );
    }
}
