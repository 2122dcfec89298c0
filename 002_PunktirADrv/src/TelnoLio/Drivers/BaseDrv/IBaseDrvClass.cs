/*
 * Contract for a driver class: its CID, two license device types, and indexed access to local
 * driver instances.
 */
using System;
using Fors.Bastion.Com;

namespace TelnoLio.Drivers.BaseDrv
{
    public interface IBaseDrvClass
    {
        UInt32 DriverCID { get; set; }
        int LicDevType { get; set; }
        int LicDevType2 { get; set; }

        int LocalDrvCount { get; }
        IBCustomDevice LocalDrv(int index);
    }
}
