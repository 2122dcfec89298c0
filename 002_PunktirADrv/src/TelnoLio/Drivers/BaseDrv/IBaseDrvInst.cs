
/*
 * Declares the reload and driver-list update callbacks that BaseDrvInst implements abstractly.
 */
namespace TelnoLio.Drivers.BaseDrv
{
    public interface IBaseDrvInst
    {
        void Reload();

        void OnUpdateDrvList(ushort aDrvOperation, bool aNoReload);
    }
}
