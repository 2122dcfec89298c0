/*
 * Abstract base for a net driver instance. CreateInit records the port, socket and owning driver
 * class, which are read-only afterwards, and DestroyDone clears only the owner reference.
 * Subclasses supply device control, license limit handling and license object updates. DriverName
 * is held in a static field shared by all net driver instances.
 */
using System;
using Fors.Bastion.Com;

namespace TelnoLio.Drivers.BaseDrv
{
    public abstract class BaseDrvNet : IBNetDriver
    {
        /// <summary>
        /// This static field is separate from the one in BaseDrvInst, so net and instance drivers
        /// keep their own shared name.
        /// </summary>
        private static string FDriverName = "";
        private int FPort;                               // номер порта
        private int FSocket;                             // номер сокета
        private IBCustomDeviceClass FOwnerDriverClass;   // родитель экземпляра драйвера. Класс
        public string DriverName
        {
            get { return FDriverName; }
            set { FDriverName = value; }
        }

        public int Port
        {
            get { return FPort; }
        }

        public int Socket
        {
            get { return FSocket; }
        }

        public IBCustomDeviceClass OwnerClass
        {
            get { return FOwnerDriverClass; }
        }

        public void CreateInit(int aPort, int aSocket, Object aDriverClass)
        {
            FPort = aPort;
            FSocket = aSocket;
            // A null or non-matching aDriverClass leaves OwnerClass null without an exception.
            FOwnerDriverClass = aDriverClass as IBCustomDeviceClass;
        }

        public void DestroyDone()
        {
            FOwnerDriverClass = null;
        }

        public abstract bool ControlDevice(int aDevice, int aDevType, int aActionCode, string aUserName, TControlSource aSource, string AParamValue);

        public abstract void ReceiveLimit(int AModuleCID, int aCount);

        public abstract void UpdateLicenseObject(int AObjectID, bool AFlag);
    }
}
