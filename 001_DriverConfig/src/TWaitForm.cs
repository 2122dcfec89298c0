/*
 * Runs one long configurator operation (load, save, add or delete) behind a small window with a
 * marquee bar, then closes. The operation and its untyped arguments are stored at construction.
 * The work starts from the Shown handler on the UI thread and acts directly on the main form's
 * tree and list. DialogResult ends as OK, or as Abort when the operation threw, with the error
 * logged. The argument list must match, in order and type, what its case casts to.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using BastionCommonConst;
using Fors.Bastion.Com;

namespace DriverConfig
{
	/// <summary>
	/// Окно ожидания длительной операции: выполняет одну операцию конфигуратора и закрывается
	/// </summary>
	public class TWaitForm : Form
	{
		private readonly ConfigForm FMainForm;
		private readonly TLongOperationID FOperation;
		private readonly object[] FArgs;

		public TWaitForm(ConfigForm AMainForm, TLongOperationID AOperation, params object[] AArgs)
		{
			FMainForm = AMainForm;
			FOperation = AOperation;
			FArgs = AArgs;
			Controls.Add(new Label { Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleCenter, Text = GetOperationText() });
			Controls.Add(new ProgressBar { Dock = DockStyle.Bottom, Height = 20, Style = ProgressBarStyle.Marquee });
			Text = "Подождите...";
			ClientSize = new Size(320, 60);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			ControlBox = false;
			ShowInTaskbar = false;
			Shown += TWaitForm_Shown;
		}

		private string GetOperationText()
		{
			switch (FOperation)
			{
				case TLongOperationID.Load: return "Загрузка конфигурации";
				case TLongOperationID.Save: return "Сохранение конфигурации";
				case TLongOperationID.Add: return "Добавление устройств";
				// Delete and DeleteFromChild share this text.
				default: return "Удаление устройств";
			}
		}

		private void TWaitForm_Shown(object sender, EventArgs e)
		{
			// DoEvents lets the window and its label paint before the blocking work starts on the
			// same thread.
			Application.DoEvents();
			// Set before the work so a run that does not throw ends as OK; the catch replaces it
			// with Abort.
			DialogResult = DialogResult.OK;
			try
			{
				switch (FOperation)
				{
					// Load takes the core, driver ID, template and selected path in that order; a
					// wrong count or type throws, and the run ends as Abort.
					case TLongOperationID.Load: LoadTree((IBCore)FArgs[0], (int)FArgs[1], (XmlDocument)FArgs[2], (string)FArgs[3]); break;
					case TLongOperationID.Save: SaveTree((IBCore)FArgs[0], (TDrvsNodeData)FArgs[1]); break;
					case TLongOperationID.Add: Add((int)FArgs[0], (XmlNode)FArgs[1]); break;
					case TLongOperationID.Delete: Delete((bool)FArgs[0]); break;
					case TLongOperationID.DeleteFromChild: DeleteFromChild(); break;
				}
			}
			catch (Exception ex)
			{
				DialogResult = DialogResult.Abort;
				TLogCommonFunc.ErrorMes($"Ошибка операции {FOperation}: {ex.Message}");
			}
			// Close is reached whether the operation succeeded or failed.
			Close();
		}

		private void LoadTree(IBCore ACore, int ADrvID, XmlDocument ATemplate, string ASelectedPath)
		{
			// CancellationToken.None means the load cannot be cancelled from this window.
			FMainForm.SetTree(new TDrvsNodeData(FMainForm, ACore, ADrvID, ATemplate, CancellationToken.None));
			FMainForm.UpdateAllTree(ASelectedPath);
			FMainForm.ExpandNodes();
			// If nothing is selected after the update and the tree has nodes, the first root is
			// selected.
			if ((FMainForm.TreeView.SelectedNode == null) && (FMainForm.TreeView.Nodes.Count > 0))
			{
				FMainForm.TreeView.SelectedNode = FMainForm.TreeView.Nodes[0];
			}
		}

		/// <summary>
		/// Groups are saved before params, so the IndexInGroup values they write are stored too.
		/// The third argument, the form's list of parameters that point to nodes, is the one that
		/// SaveAllParamsAsNodes works through.
		/// </summary>
		private void SaveTree(IBCore ACore, TDrvsNodeData ATree)
		{
			foreach (TDeviceNodeData LRoot in ATree)
			{
				FMainForm.RecurseSaveGroups(LRoot);
				FMainForm.RecurseSaveParams(LRoot);
			}
			// Saving gives the new devices their SDNs, which SaveAllParamsAsNodes then puts into
			// the parameters that point to them.
			foreach (TDeviceNodeData LRoot in ATree)
			{
				ACore.DeviceManager.SaveSubDevice(LRoot.BSubDevice);
			}
			FMainForm.SaveAllParamsAsNodes();
			FMainForm.IsNeedReSaveForChangedTemplateList.Clear();
			// The driver ID is added at most once.
			if (!FMainForm.ReloadDrvList.Contains(ATree.DrvID))
			{
				FMainForm.ReloadDrvList.Add(ATree.DrvID);
			}
			FMainForm.OnActualizeData();
		}

		private void Add(int ACount, XmlNode ANode)
		{
			// A node must be selected, and new devices are created with its data as their parent.
			TDeviceNodeData LParent = (TDeviceNodeData)FMainForm.TreeView.SelectedNode.Tag;
			for (int i = 0; i < ACount; i++)
			{
				// The new objects are not kept here; with ACount of 0 none are created, but the
				// parent is still marked changed.
				new TDeviceNodeData(FMainForm, LParent, null, ANode, CancellationToken.None, true);
			}
			LParent.IsChanged = true;
			RefreshSelected();
		}

		/// <summary>
		/// AAllContents: the deletable children of the selected node; otherwise the node itself.
		/// </summary>
		private void Delete(bool AAllContents)
		{
			TreeNode LSelected = FMainForm.TreeView.SelectedNode;
			TDeviceNodeData LData = (TDeviceNodeData)LSelected.Tag;
			if (AAllContents)
			{
				// Walks from the end, so indices not yet visited stay valid if a deletion removes
				// an item from LData.
				for (int i = LData.Count - 1; i >= 0; i--)
				{
					DeleteDevice(LData[i]);
				}
			}
			else if (DeleteDevice(LData))
			{
				// The parent is selected before the tree node is removed, so the selection never
				// rests on a removed node.
				FMainForm.TreeView.SelectedNode = LSelected.Parent;
				LSelected.Remove();
			}
			RefreshSelected();
		}

		private void DeleteFromChild()
		{
			List<TDeviceNodeData> LDevices = new List<TDeviceNodeData>();
			foreach (ListViewItem LItem in FMainForm.ChildListView.SelectedItems)
			{
				LDevices.Add((TDeviceNodeData)LItem.Tag);
			}
			foreach (TDeviceNodeData LDevice in LDevices)
			{
				DeleteDevice(LDevice);
			}
			RefreshSelected();
		}

		private bool DeleteDevice(TDeviceNodeData ADevice)
		{
			// Default nodes, nodes the template does not allow to be added or deleted, and roots
			// are kept; false tells Delete to leave the tree node in place.
			if (ADevice.ParsedElement.IsDefaultNode || !ADevice.ParsedElement.IsAddDel || (ADevice.Parent == null))
			{
				return false;
			}
			ADevice.Parent.IsChanged = true;
			// The device is taken out of groups and parameters before it is removed itself.
			FMainForm.RecurseDeleteDeviceWithChildsFromGroups(ADevice);
			FMainForm.DeleteDeviceFromParams(ADevice);
			ADevice.Remove();
			return true;
		}

		private void RefreshSelected()
		{
			FMainForm.UpdateChildsFromSelectedNode();
			// The selection handler is called directly with null arguments to rebuild what is
			// shown for the current node.
			FMainForm.TreeView_AfterSelect(null, null);
			FMainForm.OnChangedData();
		}
	}
}
