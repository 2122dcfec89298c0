using System;
using System.Collections.Generic;
using Fors.Bastion.Com;

namespace TelnoLio.Drivers.BaseDrv
{
    /// <summary>
    /// Describes a driver to the host: name, ID, the CLSID of its driver class and its versions.
    /// </summary>
    public abstract class BaseDrvInfo : IBDriverInfo
    {
        private readonly List<string> FVersionHistoryList = new List<string>();

        public string DriverName { get; set; }
        public int DRIVERID { get; set; }
        public Guid DriverClassCLSID { get; set; }
        public string VERSION { get; set; }

        public List<string> VersionHistoryList
        {
            get { return FVersionHistoryList; }
        }
    }
}
