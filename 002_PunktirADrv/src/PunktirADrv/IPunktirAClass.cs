/*
 * Declares two COM-visible interfaces that clients reach through IUnknown by fixed GUIDs. One
 * interface exposes the driver configuration and its net driver instances, and the other exposes a
 * net instance's message proxy.
 */
using DriverConfig;
using Fors.Bastion.Com;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PunktirADrv
{
    /// <summary>
    /// COM clients bind to this GUID, so changing it breaks existing bindings.
    /// </summary>
    [ComVisible(true)]
    [Guid("B9FD4AE8-6E59-4138-A1CE-2317EEE77A53")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPunktirAClass
    {
        IDriverConfigVer3 PunktirAConfig { get; }
        List<IBNetDriver> NetInstanceList { get; }
    }

    [ComVisible(true)]
    [Guid("E0FEA0F3-37DC-4555-A8E9-F73F15CC0A6D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPunktirANet
    {
        TNetProxy NetMessanger { get; }
    }
}
