/*
 * Finds descendants with a depth-first walk over the IBUnknownList child lists. Results come in
 * pre-order, each child before its own descendants.
 */
using System.Collections.Generic;
using System.Linq;
using TelnoLio.Bastion.IKDv2;
using Fors.Bastion.Com;

namespace TelnoLio.Drivers.BaseDrv
{
    public static class BaseDrvCommon
    {
        /// <summary>
        /// All descendants of ADevice, at any depth, whose DevType is one of ADevTypes.
        /// </summary>
        public static List<IBSubDevice> GetChildsRecursive(IBSubDevice ADevice, int[] ADevTypes)
        {
            List<IBSubDevice> LResult = new List<IBSubDevice>();
            IBUnknownList LChilds = ADevice.Childs as IBUnknownList;
            for (int i = 0; i < LChilds.Count; i++)
            {
                IBSubDevice LChild = LChilds[i] as IBSubDevice;
                // Non-matching children are still walked, so with ADevTypes {2} and A(type 1)
                // holding B(type 2), the result is [B].
                if (ADevTypes.Contains(LChild.DevType))
                {
                    LResult.Add(LChild);
                }
                LResult.AddRange(GetChildsRecursive(LChild, ADevTypes));
            }
            return LResult;
        }
    }
}
