/*
 * Two ascending comparers: one orders WinForms tree nodes by the Addr of the TDeviceNodeData held
 * in each Tag, which must be set and of that type; the other orders node data by IndexInGroup, as
 * LoadGroups uses.
 */
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;

namespace DriverConfig
{
	public class TNodeByAddrSorter : IComparer
	{
		public int Compare(object A, object B)
		{
			TDeviceNodeData deviceNodeDataA = (TDeviceNodeData)(((TreeNode)A).Tag);
			TDeviceNodeData deviceNodeDataB = (TDeviceNodeData)(((TreeNode)B).Tag);
			if(deviceNodeDataA.Addr == deviceNodeDataB.Addr) return 0;
			else
			if(deviceNodeDataA.Addr < deviceNodeDataB.Addr) return -1;
			else
			return 1;
		}
	}

	public class TInGroupSorter : IComparer<TDeviceNodeData>
	{
		public int Compare(TDeviceNodeData A, TDeviceNodeData B)
		{
			if(A.IndexInGroup == B.IndexInGroup) return 0;
			else
			if(A.IndexInGroup < B.IndexInGroup) return -1;
			else
			return 1;
		}
	}
}
