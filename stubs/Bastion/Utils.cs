// Stand-in for the host platform's list type and its debug-viewer add-on.
using System.Collections.Generic;
using System.Diagnostics;

namespace TelnoLio.Bastion.IKDv2.Utils
{
    /// <summary>A plain list behind IBUnknownList.</summary>
    public class UnknownList : IBUnknownList
    {
        private readonly List<object> FItems = new List<object>();
        public int Count => FItems.Count;
        public object this[int AIndex] => FItems[AIndex];
        public void Add(object AItem) => FItems.Add(AItem);
        public void Remove(object AItem) => FItems.Remove(AItem);
        public void Clear() => FItems.Clear();
    }
}

namespace TelnoLio.Addons.NDebug.Common
{
    public enum NDebugColor { Default }

    /// <summary>The debug-viewer add-on: here its text goes to System.Diagnostics.Trace.</summary>
    public static class NDebugCommon
    {
        public static void OutputDebugEvent(NDebugColor AColor, string AText, string ACategory)
        {
            Trace.WriteLine(AText, ACategory);
        }
    }
}
