/*
 * Lets the user copy chosen parameter values from one device onto other devices of the same type.
 * When the form loads, FillParams lists the current device's copyable parameters and FillDevices
 * builds a checkable tree of all devices from the owning ConfigForm. Only same-type devices other
 * than the source keep a checkbox. On OK, the checked parameters and checked devices are gathered
 * and CopyParams writes the values into the targets, then notifies ConfigForm once. The form
 * shares the device data objects with ConfigForm, so changes land directly in its model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace DriverConfig
{
	public class CopyParamsForm : Form
	{
		/// <summary>
		/// Source device whose parameters are offered and whose DevType decides which tree nodes
		/// stay checkable.
		/// </summary>
		private readonly TDeviceNodeData FCurrentDevice;
		private readonly ConfigForm FConfigForm;

		private IContainer components;
		private SplitContainer CopyParamsSplitContainer;
		private Label CopyParamsParamLabel;
		private Label CopyParamsDeviceLabel;
		private CheckedListBox ParamListBox;
		private Button CopyParamsOKButton;
		private Button CopyParamsCancelButton;
		private Button UnselectAllParamsButton;
		private Button SelectAllParamsButton;
		private ToolTip ToolTip;
		public TTreeViewEx CopyTreeView;
		private ImageList DevIcon16List;

		public CopyParamsForm(ConfigForm AConfigForm, TDeviceNodeData ACurrentDevice)
		{
			InitializeComponent();
			FConfigForm = AConfigForm;
			FCurrentDevice = ACurrentDevice;
			ParamListBox.DisplayMember = "VisibleName";
			// Uses the main form's icon list, so the IconIndex values of ParsedElement point to
			// the same icons as in the main tree.
			CopyTreeView.ImageList = FConfigForm.DevIcon16List;
		}

		private void CopyParamsOKButton_Click(object sender, EventArgs e)
		{
			List<TParam> paramList = new List<TParam>();
			for (int i = 0; i < ParamListBox.CheckedItems.Count; i++)
			{
				paramList.Add((TParam)ParamListBox.CheckedItems[i]);
			}

			List<TDeviceNodeData> deviceList = new List<TDeviceNodeData>();
			FindCheckedNodes(CopyTreeView.Nodes, deviceList);

			// Both lists must be non-empty; otherwise a warning names the empty one and the form
			// stays open.
			if (paramList.Count > 0 && deviceList.Count > 0)
			{
				CopyParams(paramList, deviceList);
				Close();
			}
			else if (paramList.Count == 0)
				MessageBox.Show("Не выбрано ни одного параметра для копирования", FConfigForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			else
				MessageBox.Show("Не выбрано ни одного устройства для копирования", FConfigForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		/// <summary>
		/// Depth-first walk that collects every checked node at any depth, including nodes under
		/// unchecked parents. Each node's Tag holds the TDeviceNodeData set in FillDevices.
		/// </summary>
		private void FindCheckedNodes(TreeNodeCollection ANodes, List<TDeviceNodeData> AList)
		{
			foreach (TreeNode node in ANodes)
			{
				if (node.Checked)
					AList.Add((TDeviceNodeData) node.Tag);
				FindCheckedNodes(node.Nodes, AList);
			}
		}

		private void CopyParamsCancelButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void SelectAllParamsButton_Click(object sender, EventArgs e)
		{
			SelUnselAll(true, ParamListBox);
		}

		private void UnselectAllParamsButton_Click(object sender, EventArgs e)
		{
			SelUnselAll(false, ParamListBox);
		}

		private void CopyParamsForm_Load(object sender, EventArgs e)
		{
			FillParams();
			FillDevices(FCurrentDevice);
		}

	    /// <summary>
	    /// A parameter is listed only if its XML has IsCopyParam="true" (any case) and IsVisible is
	    /// not "false". For IsVisible="True" TryParse gives true; for a value that is not a
	    /// boolean, ConfigForm.ParamIsVisible decides; if IsVisible is absent, the parameter stays
	    /// listed.
	    /// </summary>
	    private void FillParams()
		{
			ParamListBox.BeginUpdate();
			try
			{
				ParamListBox.Items.Clear();
				for (int i = 0; i < FCurrentDevice.Params.Count; i++)
				{
					//параметры копируются с устройства, если они позволяют копирование параметров
					//и параметр не скрыт
					bool isVisible = (FCurrentDevice.Params[i].XMLNode != null) && 
                                     (FCurrentDevice.Params[i].XMLNode.Attributes != null) && 
                                     (FCurrentDevice.Params[i].XMLNode.Attributes["IsCopyParam"] != null) &&
					                 FCurrentDevice.Params[i].XMLNode.Attributes["IsVisible"]?.Value.ToLower() != "false" && 
                                     FCurrentDevice.Params[i].XMLNode.Attributes["IsCopyParam"].Value.ToLower() == "true";
					if (isVisible && FCurrentDevice.Params[i].XMLNode.Attributes["IsVisible"] != null)
					{
					    if (!Boolean.TryParse(FCurrentDevice.Params[i].XMLNode.Attributes?["IsVisible"]?.Value, out isVisible))
					    {
					        isVisible = FConfigForm.ParamIsVisible(FCurrentDevice.Params[i].XMLNode.Attributes, FCurrentDevice);
					    }
					}

				    if (isVisible)
						ParamListBox.Items.Add(FCurrentDevice.Params[i]);
				}
			}
			finally
			{
				ParamListBox.EndUpdate();
			}
		}

		private void FillDevices(TDeviceNodeData ACurrentDevice)
		{
			CopyTreeView.BeginUpdate();
			try
			{
				CopyTreeView.Nodes.Clear();
				for (int i = 0; i < FConfigForm.GetTree().Count; i++)
				{
					TDeviceNodeData deviceNode = FConfigForm.GetTree()[i];
					TreeNode treeNode = new TreeNode
					{
						Tag = deviceNode,
						Text = deviceNode.Name, 
						ImageIndex = deviceNode.ParsedElement.IconIndex,
						SelectedImageIndex = deviceNode.ParsedElement.IconIndex
					};

					// The node is added before HideCheckBox runs, because hiding needs the node's
					// native handle, which exists only once the node is in the tree.
					CopyTreeView.Nodes.Add(treeNode);
					HideCheckBox(treeNode);
					for (int j = 0; j < FConfigForm.GetTree()[i].Count; j++)
						UpdateCopyTreeChilds(treeNode, deviceNode[j], ACurrentDevice);
				}
				// Relies on UpdateCopyTreeChilds having selected the node of the current device,
				// so the tree opens at the source device.
				CopyTreeView.SelectedNode.Expand();
			}
			finally
			{
				CopyTreeView.EndUpdate();
			}
		}

		private void UpdateCopyTreeChilds(TreeNode ATreeNode, TDeviceNodeData ADataNode, TDeviceNodeData ACurrentDeviceNodeData)
		{
			TreeNode newTreeNode = new TreeNode
			{
				Tag = ADataNode,
				Text = ADataNode.Name,
				ImageIndex = ADataNode.ParsedElement.IconIndex,
				SelectedImageIndex = ADataNode.ParsedElement.IconIndex
			};
			ATreeNode.Nodes.Add(newTreeNode);

			// Checkboxes stay only on nodes of the same DevType as the source, and never on the
			// source itself, so values can only go to compatible devices.
			if ((ADataNode.DevType != ACurrentDeviceNodeData.DevType) || (ADataNode == ACurrentDeviceNodeData))
			{
				HideCheckBox(newTreeNode);
			}
			if (ADataNode == ACurrentDeviceNodeData)
				CopyTreeView.SelectedNode = newTreeNode;

			for (int i = 0; i < ADataNode.Count; i++)
			{
				UpdateCopyTreeChilds(newTreeNode, ADataNode[i], ACurrentDeviceNodeData);
			}
		}

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern IntPtr SendMessage(IntPtr HWnd, int Msg, IntPtr WParam, ref TVITEM LParam);

		private const int TV_FIRST = 0x1100;
		private const int TVIF_STATE = 0x8;
		private const int TVIS_STATEIMAGEMASK = 0xF000;
		private const int TVM_SETITEM = TV_FIRST + 63;

		/// <summary>
		/// Field order and packing follow the native TVITEM layout that SendMessage marshals; the
		/// unused readonly fields are there only to keep that layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 8)]
		private struct TVITEM
		{
			public int Mask;
			public IntPtr HItem;
			public int State;
			public int StateMask;
			[MarshalAs(UnmanagedType.LPTStr)] 
			readonly string lpszText;
			readonly int FTextMax, FImage, FSelectedImage, FChildren;
			readonly IntPtr FLParam;
		}

		/// <summary>
		/// Setting the state-image bits to 0 through TVM_SETITEM removes the item's checkbox image,
		/// which is how a node is made uncheckable.
		/// </summary>
		private void HideCheckBox(TreeNode ANode)
		{
			TVITEM tvi = new TVITEM {HItem = ANode.Handle, Mask = TVIF_STATE, StateMask = TVIS_STATEIMAGEMASK, State = 0};
			SendMessage(CopyTreeView.Handle, TVM_SETITEM, IntPtr.Zero, ref tvi);
		}
		
		private void SelUnselAll(bool AIsSelect, CheckedListBox AList)
		{
			AList.BeginUpdate();
			try
			{
				for (int i = 0; i < AList.Items.Count; i++)
					AList.SetItemChecked(i, AIsSelect);
			}
			finally
			{
				AList.EndUpdate();
			}
		}

		// метод исполнения копирования
		private void CopyParams(List<TParam> AParamList, List<TDeviceNodeData> ADeviceList)
		{
			// Each target looks parameters up by ID, and IDs it does not have are skipped. Every
			// target is still marked IsChanged, even when nothing matched.
			for (int i = 0; i < ADeviceList.Count; i++)
			{
				for (int j = 0; j < AParamList.Count; j++)
				{
					TParam param = ADeviceList[i].GetParamByID(AParamList[j].ID);
					if (param != null)
					{
						param.Value = AParamList[j].Value;
						// A copied "Name" also renames the device object, its BSubDevice and its
						// node text in the main tree, so all of them show the new name.
						if (param.ID == "Name")
						{
							ADeviceList[i].Name = param.Value;
							ADeviceList[i].BSubDevice.Name = param.Value;
							ADeviceList[i].TreeNode.Text = param.Value;
						}
					}
				}
				ADeviceList[i].IsChanged = true;
			}
			// Called once after all targets are written, rather than once per device.
			FConfigForm.OnChangedData();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(CopyParamsForm));
			DevIcon16List = new ImageList(components);
			CopyParamsSplitContainer = new SplitContainer();
			UnselectAllParamsButton = new Button();
			SelectAllParamsButton = new Button();
			CopyParamsOKButton = new Button();
			ParamListBox = new CheckedListBox();
			CopyParamsParamLabel = new Label();
			CopyTreeView = new TTreeViewEx();
			CopyParamsCancelButton = new Button();
			CopyParamsDeviceLabel = new Label();
			ToolTip = new ToolTip(components);
			((ISupportInitialize)CopyParamsSplitContainer).BeginInit();
			CopyParamsSplitContainer.Panel1.SuspendLayout();
			CopyParamsSplitContainer.Panel2.SuspendLayout();
			CopyParamsSplitContainer.SuspendLayout();
			SuspendLayout();
			// DevIcon16List
			DevIcon16List.ColorDepth = ColorDepth.Depth8Bit;
			DevIcon16List.ImageSize = new Size(16, 16);
			DevIcon16List.TransparentColor = Color.Transparent;
			// CopyParamsSplitContainer
			CopyParamsSplitContainer.Dock = DockStyle.Fill;
			CopyParamsSplitContainer.Location = new Point(0, 0);
			CopyParamsSplitContainer.Name = "CopyParamsSplitContainer";
			CopyParamsSplitContainer.Panel1.Controls.Add(UnselectAllParamsButton);
			CopyParamsSplitContainer.Panel1.Controls.Add(SelectAllParamsButton);
			CopyParamsSplitContainer.Panel1.Controls.Add(CopyParamsOKButton);
			CopyParamsSplitContainer.Panel1.Controls.Add(ParamListBox);
			CopyParamsSplitContainer.Panel1.Controls.Add(CopyParamsParamLabel);
			CopyParamsSplitContainer.Panel2.Controls.Add(CopyTreeView);
			CopyParamsSplitContainer.Panel2.Controls.Add(CopyParamsCancelButton);
			CopyParamsSplitContainer.Panel2.Controls.Add(CopyParamsDeviceLabel);
			CopyParamsSplitContainer.Size = new Size(804, 555);
			CopyParamsSplitContainer.SplitterDistance = 401;
			CopyParamsSplitContainer.TabIndex = 1;
			// UnselectAllParamsButton
			UnselectAllParamsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			UnselectAllParamsButton.Image = (Image)resources.GetObject("UnselectAllParamsButton.Image");
			UnselectAllParamsButton.Location = new Point(366, 11);
			UnselectAllParamsButton.Name = "UnselectAllParamsButton";
			UnselectAllParamsButton.Size = new Size(24, 24);
			UnselectAllParamsButton.TabIndex = 7;
			ToolTip.SetToolTip(UnselectAllParamsButton, "Снять выделение");
			UnselectAllParamsButton.UseVisualStyleBackColor = true;
			UnselectAllParamsButton.Click += UnselectAllParamsButton_Click;
			// SelectAllParamsButton
			SelectAllParamsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			SelectAllParamsButton.Image = (Image)resources.GetObject("SelectAllParamsButton.Image");
			SelectAllParamsButton.Location = new Point(343, 11);
			SelectAllParamsButton.Name = "SelectAllParamsButton";
			SelectAllParamsButton.Size = new Size(24, 24);
			SelectAllParamsButton.TabIndex = 6;
			ToolTip.SetToolTip(SelectAllParamsButton, "Выделить все");
			SelectAllParamsButton.UseVisualStyleBackColor = true;
			SelectAllParamsButton.Click += SelectAllParamsButton_Click;
			// CopyParamsOKButton
			CopyParamsOKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			CopyParamsOKButton.Location = new Point(292, 520);
			CopyParamsOKButton.Name = "CopyParamsOKButton";
			CopyParamsOKButton.Size = new Size(100, 23);
			CopyParamsOKButton.TabIndex = 2;
			CopyParamsOKButton.Text = "ОК";
			CopyParamsOKButton.UseVisualStyleBackColor = true;
			CopyParamsOKButton.Click += CopyParamsOKButton_Click;
			// ParamListBox
			ParamListBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			ParamListBox.CheckOnClick = true;
			ParamListBox.FormattingEnabled = true;
			ParamListBox.Location = new Point(12, 35);
			ParamListBox.Name = "ParamListBox";
			ParamListBox.Size = new Size(378, 469);
			ParamListBox.TabIndex = 1;
			// CopyParamsParamLabel
			CopyParamsParamLabel.AutoSize = true;
			CopyParamsParamLabel.Location = new Point(12, 13);
			CopyParamsParamLabel.Name = "CopyParamsParamLabel";
			CopyParamsParamLabel.Size = new Size(214, 13);
			CopyParamsParamLabel.TabIndex = 0;
			CopyParamsParamLabel.Text = "Доступные для копирования параметры";
			// CopyTreeView
			CopyTreeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			CopyTreeView.CheckBoxes = true;
			CopyTreeView.HideSelection = false;
			CopyTreeView.HotTracking = true;
			CopyTreeView.ImageIndex = 0;
			CopyTreeView.ImageList = DevIcon16List;
			CopyTreeView.Indent = 19;
			CopyTreeView.ItemHeight = 20;
			CopyTreeView.Location = new Point(9, 35);
			CopyTreeView.Name = "CopyTreeView";
			CopyTreeView.SelectedImageIndex = 0;
			CopyTreeView.Size = new Size(378, 469);
			CopyTreeView.TabIndex = 22;
			// CopyParamsCancelButton
			CopyParamsCancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			CopyParamsCancelButton.Location = new Point(7, 520);
			CopyParamsCancelButton.Name = "CopyParamsCancelButton";
			CopyParamsCancelButton.Size = new Size(100, 23);
			CopyParamsCancelButton.TabIndex = 3;
			CopyParamsCancelButton.Text = "Отмена";
			CopyParamsCancelButton.UseVisualStyleBackColor = true;
			CopyParamsCancelButton.Click += CopyParamsCancelButton_Click;
			// CopyParamsDeviceLabel
			CopyParamsDeviceLabel.AutoSize = true;
			CopyParamsDeviceLabel.Location = new Point(6, 13);
			CopyParamsDeviceLabel.Name = "CopyParamsDeviceLabel";
			CopyParamsDeviceLabel.Size = new Size(124, 13);
			CopyParamsDeviceLabel.TabIndex = 0;
			CopyParamsDeviceLabel.Text = "Доступные устройства";
			// CopyParamsForm
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(804, 555);
			Controls.Add(CopyParamsSplitContainer);
			Icon = (Icon)resources.GetObject("$this.Icon");
			MaximizeBox = false;
			MinimizeBox = false;
			MinimumSize = new Size(600, 300);
			Name = "CopyParamsForm";
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Копирование параметров текущего устройства в другие устройства";
			Load += CopyParamsForm_Load;
			CopyParamsSplitContainer.Panel1.ResumeLayout(false);
			CopyParamsSplitContainer.Panel1.PerformLayout();
			CopyParamsSplitContainer.Panel2.ResumeLayout(false);
			CopyParamsSplitContainer.Panel2.PerformLayout();
			((ISupportInitialize)CopyParamsSplitContainer).EndInit();
			CopyParamsSplitContainer.ResumeLayout(false);
			ResumeLayout(false);
		}
	}
}
