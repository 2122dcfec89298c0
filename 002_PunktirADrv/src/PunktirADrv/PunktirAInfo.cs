using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TelnoLio.Drivers.BaseDrv;
using Fors.Bastion.Com;

namespace PunktirADrv
{
    // GUID для класса необходимо генерировать заново для каждого драйвера!
    [Guid("670A7B5C-959F-48EC-A4E2-367B245BEA0B")]
    [ComVisible(true)]
    [ComDefaultInterface(typeof(IBDriverInfo))]

    // Класс описателя драйвера
    public sealed class PunktirAInfo : BaseDrvInfo
    {
        /// <summary>
        /// Fills the descriptor from TParameters so it reports the same name and ID as
        /// PunktirAClass.
        /// </summary>
        public PunktirAInfo()
        {
            DriverName = TParameters.DriverName;
            DRIVERID = TParameters.DriverID;
            // Links this descriptor to the COM class GUID of the driver class, so the two GUID
            // attributes must stay distinct.
            DriverClassCLSID =  typeof(PunktirAClass).GUID;
            // The reported version is the last list entry, so new versions must be appended at the
            // end.
            VERSION = TParameters.DriverVersionList.Last();

            // заполнение истории версий драйвера
            VersionHistoryList.AddRange(TParameters.DriverVersionList);
        }
    }
}
