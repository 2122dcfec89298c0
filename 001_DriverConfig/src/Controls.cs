using System;
using System.Windows.Forms;
using DriverConfig.PInvoke;

namespace DriverConfig {
	#region TreeViewEx
	public class TTreeViewEx : TreeView {
		protected override void OnHandleCreated(EventArgs e) {
			// The theme applies to the native handle, so it is set on every handle creation,
			// including recreation.
			NativeMethods.SetWindowTheme(Handle, "Explorer", null);
			base.OnHandleCreated(e);
		}

		/// <summary>
		/// Mono keeps a node selected before the handle exists and selects it again whenever the
		/// tree gets the focus with nothing selected, even after a clear. It is taken over once,
		/// as .NET does.
		/// </summary>
		protected override void CreateHandle() {
			TreeNode LSelected = SelectedNode;
			SelectedNode = null;
			base.CreateHandle();
			SelectedNode = LSelected;
		}
	}
	#endregion

	#region ListViewEx
	public class TListViewEx : ListView {
		protected override void OnHandleCreated(EventArgs e) {
			NativeMethods.SetWindowTheme(Handle, "Explorer", null);
			base.OnHandleCreated(e);
		}
	}
	#endregion

	#region PropertyGridEx
	public class TPropertyGridEx : PropertyGrid {
		/// <summary>
		/// Shift+Insert and Ctrl+Insert are turned into Ctrl+V and Ctrl+C for the grid's editors.
		/// WParam is zeroed so the original key does nothing. The method always returns false.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message AMsg, Keys AKeyData) {
			if(AKeyData == (Keys.Shift | Keys.Insert)) {
				AMsg.WParam = IntPtr.Zero;
				SendKeys.SendWait("^{v}");
			}
			if(AKeyData == (Keys.Control | Keys.Insert)) {
				AMsg.WParam = IntPtr.Zero;
				SendKeys.SendWait("^{c}");
			}
			return false;
		}
	}
	#endregion
} // namespace DriverConfig
