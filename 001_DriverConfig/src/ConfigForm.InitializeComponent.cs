/*
 * Builds the configurator window: a toolbar, a status bar, a device tree beside an initially
 * hidden tab control, and the image lists, then wires control events to form handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel.Design;
using Microsoft.Win32;


namespace DriverConfig
{
	public sealed partial class ConfigForm : Form, IExtConfigAsyncCallback
	{
		#region Windows form designer generated code

		/// <summary>
		/// Container layouts are suspended before any property is set and resumed at the end, so
		/// the controls are arranged in one pass.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigForm));
			this.StatusBar = new System.Windows.Forms.StatusStrip();
			this.StatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.DevIcon16List = new System.Windows.Forms.ImageList(this.components);
			this.AddNodesButton = new System.Windows.Forms.ToolStripButton();
			this.DelNodesButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.SaveAllButton = new System.Windows.Forms.ToolStripButton();
			this.ReloadButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.ExpandButton = new System.Windows.Forms.ToolStripButton();
			this.CollapseButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.ViewButton = new System.Windows.Forms.ToolStripSplitButton();
			this.ToolStripViewBigIcons = new System.Windows.Forms.ToolStripMenuItem();
			this.ToolStripViewList = new System.Windows.Forms.ToolStripMenuItem();
			this.ToolStripViewTable = new System.Windows.Forms.ToolStripMenuItem();
			this.ToolStripViewTile = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
			this.ToolStripShowText = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this.CloseButton = new System.Windows.Forms.ToolStripButton();
			this.ToolStrip = new System.Windows.Forms.ToolStrip();
			this.DevIcon32List = new System.Windows.Forms.ImageList(this.components);
			this.TreeContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.AddMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.DelMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.GroupImageList = new System.Windows.Forms.ImageList(this.components);
			this.ListContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.DelListMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.SplitContainer = new System.Windows.Forms.SplitContainer();
			this.TreeView = new DriverConfig.TTreeViewEx();
			this.TabControl = new System.Windows.Forms.TabControl();
			this.ParamsTabPage = new System.Windows.Forms.TabPage();
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.PropertyGrid = new DriverConfig.TPropertyGridEx();
			this.CopyParamsButton = new System.Windows.Forms.Button();
			this.ConfigTabPage = new System.Windows.Forms.TabPage();
			this.ExportGroupBox = new System.Windows.Forms.GroupBox();
			this.ExportLabel = new System.Windows.Forms.TextBox();
			this.ExportButton = new System.Windows.Forms.Button();
			this.ExportPictureBox = new System.Windows.Forms.PictureBox();
			this.ImportGroupBox = new System.Windows.Forms.GroupBox();
			this.ImportClearLink = new System.Windows.Forms.LinkLabel();
			this.ImportLabel = new System.Windows.Forms.TextBox();
			this.ImportButton = new System.Windows.Forms.Button();
			this.ImportPictureBox = new System.Windows.Forms.PictureBox();
			this.GroupTabPage = new System.Windows.Forms.TabPage();
			this.GroupLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this.GroupSelectedPanel = new System.Windows.Forms.Panel();
			this.GroupSelectedListBox = new System.Windows.Forms.ListBox();
			this.GroupSelectedLabel = new System.Windows.Forms.Label();
			this.GroupButtonPanel = new System.Windows.Forms.Panel();
			this.panel2 = new System.Windows.Forms.Panel();
			this.GroupButtonsPanel = new System.Windows.Forms.Panel();
			this.GroupDownButton = new System.Windows.Forms.Button();
			this.GroupUpButton = new System.Windows.Forms.Button();
			this.GroupOutButton = new System.Windows.Forms.Button();
			this.GroupInButton = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.GroupExistsPanel = new System.Windows.Forms.Panel();
			this.GroupAvailableListBox = new System.Windows.Forms.ListBox();
			this.GroupExistsLabel = new System.Windows.Forms.Label();
			this.GroupFilterPanel = new System.Windows.Forms.Panel();
			this.GroupFilterСomboBox = new System.Windows.Forms.ComboBox();
			this.GroupFilterLabel = new System.Windows.Forms.Label();
			this.ChildTabPage = new System.Windows.Forms.TabPage();
			this.ChildListView = new DriverConfig.TListViewEx();
			this.NameColumn = new System.Windows.Forms.ColumnHeader();
			this.DevTypeColumn = new System.Windows.Forms.ColumnHeader();
			this.AddressColumn = new System.Windows.Forms.ColumnHeader();
			this.label1 = new System.Windows.Forms.Label();
			this.WaitImageList = new System.Windows.Forms.ImageList(this.components);
			this.ParamImageList = new System.Windows.Forms.ImageList(this.components);
			this.StatusBar.SuspendLayout();
			this.ToolStrip.SuspendLayout();
			this.TreeContextMenu.SuspendLayout();
			this.ListContextMenu.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.SplitContainer)).BeginInit();
			this.SplitContainer.Panel1.SuspendLayout();
			this.SplitContainer.Panel2.SuspendLayout();
			this.SplitContainer.SuspendLayout();
			this.TabControl.SuspendLayout();
			this.ParamsTabPage.SuspendLayout();
			this.tableLayoutPanel1.SuspendLayout();
			this.ConfigTabPage.SuspendLayout();
			this.ExportGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.ExportPictureBox)).BeginInit();
			this.ImportGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.ImportPictureBox)).BeginInit();
			this.GroupTabPage.SuspendLayout();
			this.GroupLayoutPanel.SuspendLayout();
			this.GroupSelectedPanel.SuspendLayout();
			this.GroupButtonPanel.SuspendLayout();
			this.panel2.SuspendLayout();
			this.GroupButtonsPanel.SuspendLayout();
			this.GroupExistsPanel.SuspendLayout();
			this.GroupFilterPanel.SuspendLayout();
			this.ChildTabPage.SuspendLayout();
			this.SuspendLayout();
			// 
			// StatusBar
			// 
			this.StatusBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.StatusLabel});
			this.StatusBar.Location = new System.Drawing.Point(0, 488);
			this.StatusBar.Name = "StatusBar";
			this.StatusBar.ShowItemToolTips = true;
			this.StatusBar.Size = new System.Drawing.Size(861, 22);
			this.StatusBar.TabIndex = 13;
			// 
			// StatusLabel
			// 
			this.StatusLabel.Name = "StatusLabel";
			this.StatusLabel.Size = new System.Drawing.Size(0, 17);
			// 
			// DevIcon16List
			// 
			this.DevIcon16List.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("DevIcon16List.ImageStream")));
			this.DevIcon16List.TransparentColor = System.Drawing.Color.Transparent;
			this.DevIcon16List.Images.SetKeyName(0, "0.png");
			this.DevIcon16List.Images.SetKeyName(1, "1.png");
			this.DevIcon16List.Images.SetKeyName(2, "2.png");
			this.DevIcon16List.Images.SetKeyName(3, "3.png");
			this.DevIcon16List.Images.SetKeyName(4, "4.png");
			this.DevIcon16List.Images.SetKeyName(5, "5.png");
			this.DevIcon16List.Images.SetKeyName(6, "6.png");
			this.DevIcon16List.Images.SetKeyName(7, "7.png");
			this.DevIcon16List.Images.SetKeyName(8, "8.png");
			this.DevIcon16List.Images.SetKeyName(9, "9.png");
			this.DevIcon16List.Images.SetKeyName(10, "10.png");
			this.DevIcon16List.Images.SetKeyName(11, "11.png");
			this.DevIcon16List.Images.SetKeyName(12, "12.png");
			this.DevIcon16List.Images.SetKeyName(13, "13.png");
			this.DevIcon16List.Images.SetKeyName(14, "14.png");
			this.DevIcon16List.Images.SetKeyName(15, "15.png");
			this.DevIcon16List.Images.SetKeyName(16, "16.png");
			this.DevIcon16List.Images.SetKeyName(17, "17.png");
			this.DevIcon16List.Images.SetKeyName(18, "18.png");
			this.DevIcon16List.Images.SetKeyName(19, "19.png");
			this.DevIcon16List.Images.SetKeyName(20, "20.png");
			this.DevIcon16List.Images.SetKeyName(21, "21.png");
			this.DevIcon16List.Images.SetKeyName(22, "22.png");
			this.DevIcon16List.Images.SetKeyName(23, "23.png");
			this.DevIcon16List.Images.SetKeyName(24, "24.png");
			this.DevIcon16List.Images.SetKeyName(25, "25.png");
			this.DevIcon16List.Images.SetKeyName(26, "26.png");
			this.DevIcon16List.Images.SetKeyName(27, "27.png");
			this.DevIcon16List.Images.SetKeyName(28, "28.png");
			this.DevIcon16List.Images.SetKeyName(29, "29.png");
			this.DevIcon16List.Images.SetKeyName(30, "30.png");
			this.DevIcon16List.Images.SetKeyName(31, "31.png");
			this.DevIcon16List.Images.SetKeyName(32, "32.png");
			this.DevIcon16List.Images.SetKeyName(33, "33.png");
			this.DevIcon16List.Images.SetKeyName(34, "34.png");
			this.DevIcon16List.Images.SetKeyName(35, "35.png");
			this.DevIcon16List.Images.SetKeyName(36, "36.png");
			this.DevIcon16List.Images.SetKeyName(37, "37.png");
			this.DevIcon16List.Images.SetKeyName(38, "38.png");
			this.DevIcon16List.Images.SetKeyName(39, "39.png");
			this.DevIcon16List.Images.SetKeyName(40, "40.png");
			this.DevIcon16List.Images.SetKeyName(41, "41.png");
			this.DevIcon16List.Images.SetKeyName(42, "42.png");
			this.DevIcon16List.Images.SetKeyName(43, "43.png");
			this.DevIcon16List.Images.SetKeyName(44, "44.png");
			this.DevIcon16List.Images.SetKeyName(45, "45.png");
			this.DevIcon16List.Images.SetKeyName(46, "46.png");
			this.DevIcon16List.Images.SetKeyName(47, "47.png");
			this.DevIcon16List.Images.SetKeyName(48, "48.png");
			this.DevIcon16List.Images.SetKeyName(49, "49.png");
			// 
			// AddNodesButton
			// 
			this.AddNodesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.AddNodesButton.Enabled = false;
			this.AddNodesButton.Image = ((System.Drawing.Image)(resources.GetObject("AddNodesButton.Image")));
			this.AddNodesButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.AddNodesButton.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.AddNodesButton.Name = "AddNodesButton";
			this.AddNodesButton.Size = new System.Drawing.Size(36, 36);
			this.AddNodesButton.Text = "Добавить";
			this.AddNodesButton.ToolTipText = "Добавить... (Insert)";
			this.AddNodesButton.MouseEnter += new System.EventHandler(this.ToolStrip_ShowHint);
			this.AddNodesButton.MouseLeave += new System.EventHandler(this.HideHint);
			// 
			// DelNodesButton
			// 
			this.DelNodesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.DelNodesButton.Enabled = false;
			this.DelNodesButton.Image = ((System.Drawing.Image)(resources.GetObject("DelNodesButton.Image")));
			this.DelNodesButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.DelNodesButton.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.DelNodesButton.Name = "DelNodesButton";
			this.DelNodesButton.Size = new System.Drawing.Size(36, 36);
			this.DelNodesButton.Text = "Удалить";
			this.DelNodesButton.ToolTipText = "Удалить (Delete)";
			this.DelNodesButton.Click += new System.EventHandler(this.DelNodesButton_Click);
			this.DelNodesButton.MouseEnter += new System.EventHandler(this.ToolStrip_ShowHint);
			this.DelNodesButton.MouseLeave += new System.EventHandler(this.HideHint);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 39);
			// 
			// SaveAllButton
			// 
			this.SaveAllButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.SaveAllButton.Enabled = false;
			this.SaveAllButton.Image = ((System.Drawing.Image)(resources.GetObject("SaveAllButton.Image")));
			this.SaveAllButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.SaveAllButton.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.SaveAllButton.Name = "SaveAllButton";
			this.SaveAllButton.Size = new System.Drawing.Size(36, 36);
			this.SaveAllButton.Text = "Сохранить";
			this.SaveAllButton.ToolTipText = "Сохранить (Ctrl+S)";
			this.SaveAllButton.Click += new System.EventHandler(this.SaveAllButton_Click);
			this.SaveAllButton.MouseEnter += new System.EventHandler(this.ToolStrip_ShowHint);
			this.SaveAllButton.MouseLeave += new System.EventHandler(this.HideHint);
			// 
			// ReloadButton
			// 
			this.ReloadButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.ReloadButton.Enabled = false;
			this.ReloadButton.Image = ((System.Drawing.Image)(resources.GetObject("ReloadButton.Image")));
			this.ReloadButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.ReloadButton.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.ReloadButton.Name = "ReloadButton";
			this.ReloadButton.Size = new System.Drawing.Size(36, 36);
			this.ReloadButton.Text = "Отменить всё";
			this.ReloadButton.ToolTipText = "Отменить всё";
			this.ReloadButton.Click += new System.EventHandler(this.ReloadButton_Click);
			this.ReloadButton.MouseEnter += new System.EventHandler(this.ToolStrip_ShowHint);
			this.ReloadButton.MouseLeave += new System.EventHandler(this.HideHint);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(6, 39);
			// 
			// ExpandButton
			// 
			this.ExpandButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.ExpandButton.Image = ((System.Drawing.Image)(resources.GetObject("ExpandButton.Image")));
			this.ExpandButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.ExpandButton.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.ExpandButton.Name = "ExpandButton";
			this.ExpandButton.Size = new System.Drawing.Size(36, 36);
			this.ExpandButton.Text = "Развернуть";
			this.ExpandButton.ToolTipText = "Развернуть";
			this.ExpandButton.Click += new System.EventHandler(this.ExpandButton_Click);
			this.ExpandButton.MouseEnter += new System.EventHandler(this.ToolStrip_ShowHint);
			this.ExpandButton.MouseLeave += new System.EventHandler(this.HideHint);
			// 
			// CollapseButton
			// 
			this.CollapseButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.CollapseButton.Image = ((System.Drawing.Image)(resources.GetObject("CollapseButton.Image")));
			this.CollapseButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.CollapseButton.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.CollapseButton.Name = "CollapseButton";
			this.CollapseButton.Size = new System.Drawing.Size(36, 36);
			this.CollapseButton.Text = "Свернуть";
			this.CollapseButton.ToolTipText = "Свернуть";
			this.CollapseButton.Click += new System.EventHandler(this.CollapseButton_Click);
			this.CollapseButton.MouseEnter += new System.EventHandler(this.ToolStrip_ShowHint);
			this.CollapseButton.MouseLeave += new System.EventHandler(this.HideHint);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(6, 39);
			// 
			// ViewButton
			// 
			this.ViewButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.ViewButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.ToolStripViewBigIcons,
			this.ToolStripViewList,
			this.ToolStripViewTable,
			this.ToolStripViewTile,
			this.toolStripSeparator5,
			this.ToolStripShowText});
			this.ViewButton.Image = ((System.Drawing.Image)(resources.GetObject("ViewButton.Image")));
			this.ViewButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.ViewButton.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.ViewButton.Name = "ViewButton";
			this.ViewButton.Size = new System.Drawing.Size(48, 36);
			this.ViewButton.Text = "Вид";
			this.ViewButton.ToolTipText = "Вид";
			this.ViewButton.ButtonClick += new System.EventHandler(this.ViewButton_ButtonClick);
			this.ViewButton.MouseEnter += new System.EventHandler(this.ToolStrip_ShowHint);
			this.ViewButton.MouseLeave += new System.EventHandler(this.HideHint);
			// 
			// ToolStripViewBigIcons
			// 
			this.ToolStripViewBigIcons.Checked = true;
			this.ToolStripViewBigIcons.CheckOnClick = true;
			this.ToolStripViewBigIcons.CheckState = System.Windows.Forms.CheckState.Indeterminate;
			this.ToolStripViewBigIcons.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.ToolStripViewBigIcons.Name = "ToolStripViewBigIcons";
			this.ToolStripViewBigIcons.Size = new System.Drawing.Size(249, 22);
			this.ToolStripViewBigIcons.Tag = "1";
			this.ToolStripViewBigIcons.Text = "Крупные значки";
			this.ToolStripViewBigIcons.Click += new System.EventHandler(this.ToolStripMenuItem_Click);
			// 
			// ToolStripViewList
			// 
			this.ToolStripViewList.CheckOnClick = true;
			this.ToolStripViewList.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.ToolStripViewList.Name = "ToolStripViewList";
			this.ToolStripViewList.Size = new System.Drawing.Size(249, 22);
			this.ToolStripViewList.Tag = "2";
			this.ToolStripViewList.Text = "Список";
			this.ToolStripViewList.Click += new System.EventHandler(this.ToolStripMenuItem_Click);
			// 
			// ToolStripViewTable
			// 
			this.ToolStripViewTable.CheckOnClick = true;
			this.ToolStripViewTable.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.ToolStripViewTable.Name = "ToolStripViewTable";
			this.ToolStripViewTable.Size = new System.Drawing.Size(249, 22);
			this.ToolStripViewTable.Tag = "3";
			this.ToolStripViewTable.Text = "Таблица";
			this.ToolStripViewTable.Click += new System.EventHandler(this.ToolStripMenuItem_Click);
			// 
			// ToolStripViewTile
			// 
			this.ToolStripViewTile.CheckOnClick = true;
			this.ToolStripViewTile.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.ToolStripViewTile.Name = "ToolStripViewTile";
			this.ToolStripViewTile.Size = new System.Drawing.Size(249, 22);
			this.ToolStripViewTile.Tag = "4";
			this.ToolStripViewTile.Text = "Плитка";
			this.ToolStripViewTile.Click += new System.EventHandler(this.ToolStripMenuItem_Click);
			// 
			// toolStripSeparator5
			// 
			this.toolStripSeparator5.Name = "toolStripSeparator5";
			this.toolStripSeparator5.Size = new System.Drawing.Size(246, 6);
			// 
			// ToolStripShowText
			// 
			this.ToolStripShowText.CheckOnClick = true;
			this.ToolStripShowText.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.ToolStripShowText.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.ToolStripShowText.Name = "ToolStripShowText";
			this.ToolStripShowText.Size = new System.Drawing.Size(249, 22);
			this.ToolStripShowText.Text = "Показывать подписи к кнопкам";
			this.ToolStripShowText.Click += new System.EventHandler(this.ToolStripMenuItem_Click);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(6, 39);
			// 
			// CloseButton
			// 
			this.CloseButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.CloseButton.Image = ((System.Drawing.Image)(resources.GetObject("CloseButton.Image")));
			this.CloseButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
			this.CloseButton.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.CloseButton.Name = "CloseButton";
			this.CloseButton.Size = new System.Drawing.Size(36, 36);
			this.CloseButton.Text = "Выход";
			this.CloseButton.ToolTipText = "Выход (Ctrl+Q)";
			this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
			this.CloseButton.MouseEnter += new System.EventHandler(this.ToolStrip_ShowHint);
			this.CloseButton.MouseLeave += new System.EventHandler(this.HideHint);
			// 
			// ToolStrip
			// 
			this.ToolStrip.Enabled = false;
			this.ToolStrip.ImageScalingSize = new System.Drawing.Size(32, 32);
			this.ToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.AddNodesButton,
			this.DelNodesButton,
			this.toolStripSeparator1,
			this.ReloadButton,
			this.SaveAllButton,
			this.toolStripSeparator2,
			this.ExpandButton,
			this.CollapseButton,
			this.toolStripSeparator3,
			this.ViewButton,
			this.toolStripSeparator4,
			this.CloseButton});
			this.ToolStrip.Location = new System.Drawing.Point(0, 0);
			this.ToolStrip.Name = "ToolStrip";
			this.ToolStrip.Size = new System.Drawing.Size(861, 39);
			this.ToolStrip.TabIndex = 11;
			// 
			// DevIcon32List
			// 
			this.DevIcon32List.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("DevIcon32List.ImageStream")));
			this.DevIcon32List.TransparentColor = System.Drawing.Color.Transparent;
			this.DevIcon32List.Images.SetKeyName(0, "0.png");
			this.DevIcon32List.Images.SetKeyName(1, "1.png");
			this.DevIcon32List.Images.SetKeyName(2, "2.png");
			this.DevIcon32List.Images.SetKeyName(3, "3.png");
			this.DevIcon32List.Images.SetKeyName(4, "4.png");
			this.DevIcon32List.Images.SetKeyName(5, "5.png");
			this.DevIcon32List.Images.SetKeyName(6, "6.png");
			this.DevIcon32List.Images.SetKeyName(7, "7.png");
			this.DevIcon32List.Images.SetKeyName(8, "8.png");
			this.DevIcon32List.Images.SetKeyName(9, "9.png");
			this.DevIcon32List.Images.SetKeyName(10, "10.png");
			this.DevIcon32List.Images.SetKeyName(11, "11.png");
			this.DevIcon32List.Images.SetKeyName(12, "12.png");
			this.DevIcon32List.Images.SetKeyName(13, "13.png");
			this.DevIcon32List.Images.SetKeyName(14, "14.png");
			this.DevIcon32List.Images.SetKeyName(15, "15.png");
			this.DevIcon32List.Images.SetKeyName(16, "16.png");
			this.DevIcon32List.Images.SetKeyName(17, "17.png");
			this.DevIcon32List.Images.SetKeyName(18, "18.png");
			this.DevIcon32List.Images.SetKeyName(19, "19.png");
			this.DevIcon32List.Images.SetKeyName(20, "20.png");
			this.DevIcon32List.Images.SetKeyName(21, "21.png");
			this.DevIcon32List.Images.SetKeyName(22, "22.png");
			this.DevIcon32List.Images.SetKeyName(23, "23.png");
			this.DevIcon32List.Images.SetKeyName(24, "24.png");
			this.DevIcon32List.Images.SetKeyName(25, "25.png");
			this.DevIcon32List.Images.SetKeyName(26, "26.png");
			this.DevIcon32List.Images.SetKeyName(27, "27.png");
			this.DevIcon32List.Images.SetKeyName(28, "28.png");
			this.DevIcon32List.Images.SetKeyName(29, "29.png");
			this.DevIcon32List.Images.SetKeyName(30, "30.png");
			this.DevIcon32List.Images.SetKeyName(31, "31.png");
			this.DevIcon32List.Images.SetKeyName(32, "32.png");
			this.DevIcon32List.Images.SetKeyName(33, "33.png");
			this.DevIcon32List.Images.SetKeyName(34, "34.png");
			this.DevIcon32List.Images.SetKeyName(35, "35.png");
			this.DevIcon32List.Images.SetKeyName(36, "36.png");
			this.DevIcon32List.Images.SetKeyName(37, "37.png");
			this.DevIcon32List.Images.SetKeyName(38, "38.png");
			this.DevIcon32List.Images.SetKeyName(39, "39.png");
			this.DevIcon32List.Images.SetKeyName(40, "40.png");
			this.DevIcon32List.Images.SetKeyName(41, "41.png");
			this.DevIcon32List.Images.SetKeyName(42, "42.png");
			this.DevIcon32List.Images.SetKeyName(43, "43.png");
			this.DevIcon32List.Images.SetKeyName(44, "44.png");
			this.DevIcon32List.Images.SetKeyName(45, "45.png");
			this.DevIcon32List.Images.SetKeyName(46, "46.png");
			this.DevIcon32List.Images.SetKeyName(47, "47.png");
			this.DevIcon32List.Images.SetKeyName(48, "48.png");
			this.DevIcon32List.Images.SetKeyName(49, "49.png");
			// 
			// TreeContextMenu
			// 
			this.TreeContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.AddMenuItem,
			this.DelMenuItem});
			this.TreeContextMenu.Name = "ContextMenu";
			this.TreeContextMenu.Size = new System.Drawing.Size(127, 48);
			// 
			// AddMenuItem
			// 
			this.AddMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("AddMenuItem.Image")));
			this.AddMenuItem.Name = "AddMenuItem";
			this.AddMenuItem.Size = new System.Drawing.Size(126, 22);
			this.AddMenuItem.Text = "Добавить";
			// 
			// DelMenuItem
			// 
			this.DelMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("DelMenuItem.Image")));
			this.DelMenuItem.Name = "DelMenuItem";
			this.DelMenuItem.Size = new System.Drawing.Size(126, 22);
			this.DelMenuItem.Text = "Удалить";
			this.DelMenuItem.Click += new System.EventHandler(this.DelNodesButton_Click);
			// 
			// GroupImageList
			// 
			this.GroupImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("GroupImageList.ImageStream")));
			this.GroupImageList.TransparentColor = System.Drawing.Color.Transparent;
			this.GroupImageList.Images.SetKeyName(0, "down.png");
			this.GroupImageList.Images.SetKeyName(1, "left.png");
			this.GroupImageList.Images.SetKeyName(2, "right.png");
			this.GroupImageList.Images.SetKeyName(3, "up.png");
			// 
			// ListContextMenu
			// 
			this.ListContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.DelListMenuItem});
			this.ListContextMenu.Name = "ListContextMenu";
			this.ListContextMenu.Size = new System.Drawing.Size(119, 26);
			this.ListContextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.ListContextMenu_Opening);
			// 
			// DelListMenuItem
			// 
			this.DelListMenuItem.Enabled = false;
			this.DelListMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("DelListMenuItem.Image")));
			this.DelListMenuItem.Name = "DelListMenuItem";
			this.DelListMenuItem.Size = new System.Drawing.Size(118, 22);
			this.DelListMenuItem.Text = "Удалить";
			this.DelListMenuItem.Click += new System.EventHandler(this.DelListMenuItem_Click);
			// 
			// SplitContainer
			// 
			this.SplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.SplitContainer.Location = new System.Drawing.Point(0, 39);
			this.SplitContainer.Name = "SplitContainer";
			// 
			// SplitContainer.Panel1
			// 
			this.SplitContainer.Panel1.CausesValidation = false;
			this.SplitContainer.Panel1.Controls.Add(this.TreeView);
			this.SplitContainer.Panel1MinSize = 150;
			// 
			// SplitContainer.Panel2
			// 
			this.SplitContainer.Panel2.AutoScroll = true;
			this.SplitContainer.Panel2.Controls.Add(this.TabControl);
			this.SplitContainer.Panel2.Controls.Add(this.label1);
			this.SplitContainer.Panel2MinSize = 295;
			this.SplitContainer.Size = new System.Drawing.Size(861, 449);
			this.SplitContainer.SplitterDistance = 210;
			this.SplitContainer.TabIndex = 20;
			// 
			// TreeView
			// 
			this.TreeView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.TreeView.HideSelection = false;
			this.TreeView.HotTracking = true;
			this.TreeView.ImageIndex = 0;
			this.TreeView.ImageList = this.DevIcon16List;
			this.TreeView.Indent = 19;
			this.TreeView.ItemHeight = 20;
			this.TreeView.Location = new System.Drawing.Point(0, 0);
			this.TreeView.Name = "TreeView";
			this.TreeView.SelectedImageIndex = 0;
			this.TreeView.Size = new System.Drawing.Size(210, 449);
			this.TreeView.TabIndex = 20;
			this.TreeView.NodeMouseHover += new System.Windows.Forms.TreeNodeMouseHoverEventHandler(this.TreeView_NodeMouseHover);
			this.TreeView.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.TreeView_BeforeSelect);
			this.TreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.TreeView_AfterSelect);
			this.TreeView.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.TreeView_NodeMouseClick);
			this.TreeView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TreeView_KeyDown);
			this.TreeView.MouseLeave += new System.EventHandler(this.HideHint);
			// 
			// TabControl
			// 
			this.TabControl.Controls.Add(this.ParamsTabPage);
			this.TabControl.Controls.Add(this.ConfigTabPage);
			this.TabControl.Controls.Add(this.GroupTabPage);
			this.TabControl.Controls.Add(this.ChildTabPage);
			this.TabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.TabControl.Location = new System.Drawing.Point(0, 0);
			this.TabControl.Name = "TabControl";
			this.TabControl.SelectedIndex = 0;
			this.TabControl.Size = new System.Drawing.Size(647, 449);
			this.TabControl.TabIndex = 20;
			this.TabControl.Visible = false;
			this.TabControl.SelectedIndexChanged += new System.EventHandler(this.TabControl_SelectedIndexChanged);
			// 
			// ParamsTabPage
			// 
			this.ParamsTabPage.Controls.Add(this.tableLayoutPanel1);
			this.ParamsTabPage.Location = new System.Drawing.Point(4, 22);
			this.ParamsTabPage.Margin = new System.Windows.Forms.Padding(0);
			this.ParamsTabPage.Name = "ParamsTabPage";
			this.ParamsTabPage.Size = new System.Drawing.Size(639, 423);
			this.ParamsTabPage.TabIndex = 2;
			this.ParamsTabPage.Text = "Параметры";
			this.ParamsTabPage.UseVisualStyleBackColor = true;
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.AutoScroll = true;
			this.tableLayoutPanel1.AutoSize = true;
			this.tableLayoutPanel1.ColumnCount = 1;
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.Controls.Add(this.PropertyGrid, 0, 1);
			this.tableLayoutPanel1.Controls.Add(this.CopyParamsButton, 0, 0);
			this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel1.GrowStyle = System.Windows.Forms.TableLayoutPanelGrowStyle.FixedSize;
			this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
			this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.RowCount = 2;
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel1.Size = new System.Drawing.Size(639, 423);
			this.tableLayoutPanel1.TabIndex = 2;
			// 
			// PropertyGrid
			// 
			this.PropertyGrid.AccessibleDescription = "";
			this.PropertyGrid.Dock = System.Windows.Forms.DockStyle.Fill;
			this.PropertyGrid.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.PropertyGrid.Location = new System.Drawing.Point(3, 35);
			this.PropertyGrid.MinimumSize = new System.Drawing.Size(1, 1);
			this.PropertyGrid.Name = "PropertyGrid";
			this.PropertyGrid.PropertySort = System.Windows.Forms.PropertySort.CategorizedAlphabetical;
			this.PropertyGrid.Size = new System.Drawing.Size(633, 385);
			this.PropertyGrid.TabIndex = 23;
			this.PropertyGrid.ToolbarVisible = false;
			this.PropertyGrid.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(this.PropertyGrid_PropertyValueChanged);
			this.PropertyGrid.SelectedGridItemChanged += new System.Windows.Forms.SelectedGridItemChangedEventHandler(this.PropertyGrid_SelectedGridItemChanged);
			// 
			// CopyParamsButton
			// 
			this.CopyParamsButton.Location = new System.Drawing.Point(3, 3);
			this.CopyParamsButton.Name = "CopyParamsButton";
			this.CopyParamsButton.Size = new System.Drawing.Size(394, 26);
			this.CopyParamsButton.TabIndex = 22;
			this.CopyParamsButton.Text = "Копировать параметры текущего устройства в другие устройства...";
			this.CopyParamsButton.UseVisualStyleBackColor = true;
			this.CopyParamsButton.Click += new System.EventHandler(this.CopyParamsButton_Click);
			// 
			// ConfigTabPage
			// 
			this.ConfigTabPage.AutoScroll = true;
			this.ConfigTabPage.Controls.Add(this.ExportGroupBox);
			this.ConfigTabPage.Controls.Add(this.ImportGroupBox);
			this.ConfigTabPage.Location = new System.Drawing.Point(4, 22);
			this.ConfigTabPage.Margin = new System.Windows.Forms.Padding(70);
			this.ConfigTabPage.Name = "ConfigTabPage";
			this.ConfigTabPage.Padding = new System.Windows.Forms.Padding(10);
			this.ConfigTabPage.Size = new System.Drawing.Size(639, 423);
			this.ConfigTabPage.TabIndex = 3;
			this.ConfigTabPage.Text = "Конфигурация";
			this.ConfigTabPage.UseVisualStyleBackColor = true;
			// 
			// ExportGroupBox
			// 
			this.ExportGroupBox.Controls.Add(this.ExportLabel);
			this.ExportGroupBox.Controls.Add(this.ExportButton);
			this.ExportGroupBox.Controls.Add(this.ExportPictureBox);
			this.ExportGroupBox.Dock = System.Windows.Forms.DockStyle.Top;
			this.ExportGroupBox.Location = new System.Drawing.Point(10, 174);
			this.ExportGroupBox.Margin = new System.Windows.Forms.Padding(8);
			this.ExportGroupBox.Name = "ExportGroupBox";
			this.ExportGroupBox.Size = new System.Drawing.Size(619, 164);
			this.ExportGroupBox.TabIndex = 1;
			this.ExportGroupBox.TabStop = false;
			this.ExportGroupBox.Text = "Экспорт конфигурации";
			this.ExportGroupBox.Visible = false;
			// 
			// ExportLabel
			// 
			this.ExportLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.ExportLabel.BackColor = System.Drawing.SystemColors.Window;
			this.ExportLabel.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.ExportLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this.ExportLabel.Location = new System.Drawing.Point(60, 19);
			this.ExportLabel.Multiline = true;
			this.ExportLabel.Name = "ExportLabel";
			this.ExportLabel.ReadOnly = true;
			this.ExportLabel.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.ExportLabel.Size = new System.Drawing.Size(546, 102);
			this.ExportLabel.TabIndex = 7;
			this.ExportLabel.Text = "Выгрузка конфигурации устройства в файл";
			// 
			// ExportButton
			// 
			this.ExportButton.AutoSize = true;
			this.ExportButton.Location = new System.Drawing.Point(60, 127);
			this.ExportButton.Name = "ExportButton";
			this.ExportButton.Size = new System.Drawing.Size(160, 26);
			this.ExportButton.TabIndex = 1;
			this.ExportButton.Text = "Экспорт...";
			this.ExportButton.UseVisualStyleBackColor = true;
			this.ExportButton.Click += new System.EventHandler(this.ExportButton_Click);
			// 
			// ExportPictureBox
			// 
			this.ExportPictureBox.ErrorImage = ((System.Drawing.Image)(resources.GetObject("ExportPictureBox.ErrorImage")));
			this.ExportPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("ExportPictureBox.Image")));
			this.ExportPictureBox.InitialImage = ((System.Drawing.Image)(resources.GetObject("ExportPictureBox.InitialImage")));
			this.ExportPictureBox.Location = new System.Drawing.Point(17, 20);
			this.ExportPictureBox.Name = "ExportPictureBox";
			this.ExportPictureBox.Size = new System.Drawing.Size(32, 32);
			this.ExportPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.ExportPictureBox.TabIndex = 2;
			this.ExportPictureBox.TabStop = false;
			// 
			// ImportGroupBox
			// 
			this.ImportGroupBox.Controls.Add(this.ImportClearLink);
			this.ImportGroupBox.Controls.Add(this.ImportLabel);
			this.ImportGroupBox.Controls.Add(this.ImportButton);
			this.ImportGroupBox.Controls.Add(this.ImportPictureBox);
			this.ImportGroupBox.Dock = System.Windows.Forms.DockStyle.Top;
			this.ImportGroupBox.Location = new System.Drawing.Point(10, 10);
			this.ImportGroupBox.Margin = new System.Windows.Forms.Padding(8);
			this.ImportGroupBox.Name = "ImportGroupBox";
			this.ImportGroupBox.Size = new System.Drawing.Size(619, 164);
			this.ImportGroupBox.TabIndex = 0;
			this.ImportGroupBox.TabStop = false;
			this.ImportGroupBox.Text = "Импорт конфигурации";
			this.ImportGroupBox.Visible = false;
			// 
			// ImportClearLink
			// 
			this.ImportClearLink.AutoSize = true;
			this.ImportClearLink.Location = new System.Drawing.Point(226, 133);
			this.ImportClearLink.Name = "ImportClearLink";
			this.ImportClearLink.Size = new System.Drawing.Size(170, 13);
			this.ImportClearLink.TabIndex = 7;
			this.ImportClearLink.TabStop = true;
			this.ImportClearLink.Text = "Очистка текущей конфигурации";
			this.ImportClearLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ImportClearLink_LinkClicked);
			// 
			// ImportLabel
			// 
			this.ImportLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.ImportLabel.BackColor = System.Drawing.SystemColors.Window;
			this.ImportLabel.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.ImportLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this.ImportLabel.Location = new System.Drawing.Point(60, 19);
			this.ImportLabel.Multiline = true;
			this.ImportLabel.Name = "ImportLabel";
			this.ImportLabel.ReadOnly = true;
			this.ImportLabel.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.ImportLabel.Size = new System.Drawing.Size(546, 102);
			this.ImportLabel.TabIndex = 6;
			this.ImportLabel.Text = "Загрузка конфигурации устройства из файла";
			// 
			// ImportButton
			// 
			this.ImportButton.AutoSize = true;
			this.ImportButton.Location = new System.Drawing.Point(60, 127);
			this.ImportButton.Name = "ImportButton";
			this.ImportButton.Size = new System.Drawing.Size(160, 26);
			this.ImportButton.TabIndex = 1;
			this.ImportButton.Text = "Импорт...";
			this.ImportButton.UseVisualStyleBackColor = true;
			this.ImportButton.Click += new System.EventHandler(this.ImportButton_Click);
			// 
			// ImportPictureBox
			// 
			this.ImportPictureBox.ErrorImage = ((System.Drawing.Image)(resources.GetObject("ImportPictureBox.ErrorImage")));
			this.ImportPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("ImportPictureBox.Image")));
			this.ImportPictureBox.InitialImage = ((System.Drawing.Image)(resources.GetObject("ImportPictureBox.InitialImage")));
			this.ImportPictureBox.Location = new System.Drawing.Point(17, 20);
			this.ImportPictureBox.Name = "ImportPictureBox";
			this.ImportPictureBox.Size = new System.Drawing.Size(32, 32);
			this.ImportPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.ImportPictureBox.TabIndex = 2;
			this.ImportPictureBox.TabStop = false;
			// 
			// GroupTabPage
			// 
			this.GroupTabPage.BackColor = System.Drawing.SystemColors.ButtonFace;
			this.GroupTabPage.Controls.Add(this.GroupLayoutPanel);
			this.GroupTabPage.Controls.Add(this.GroupFilterPanel);
			this.GroupTabPage.Location = new System.Drawing.Point(4, 22);
			this.GroupTabPage.Name = "GroupTabPage";
			this.GroupTabPage.Size = new System.Drawing.Size(639, 423);
			this.GroupTabPage.TabIndex = 5;
			this.GroupTabPage.Text = "Группировка";
			// 
			// GroupLayoutPanel
			// 
			this.GroupLayoutPanel.ColumnCount = 3;
			this.GroupLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
			this.GroupLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 80F));
			this.GroupLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
			this.GroupLayoutPanel.Controls.Add(this.GroupSelectedPanel, 2, 0);
			this.GroupLayoutPanel.Controls.Add(this.GroupButtonPanel, 1, 0);
			this.GroupLayoutPanel.Controls.Add(this.GroupExistsPanel, 0, 0);
			this.GroupLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.GroupLayoutPanel.Location = new System.Drawing.Point(0, 45);
			this.GroupLayoutPanel.Name = "GroupLayoutPanel";
			this.GroupLayoutPanel.RowCount = 1;
			this.GroupLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.GroupLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 378F));
			this.GroupLayoutPanel.Size = new System.Drawing.Size(639, 378);
			this.GroupLayoutPanel.TabIndex = 1;
			// 
			// GroupSelectedPanel
			// 
			this.GroupSelectedPanel.Controls.Add(this.GroupSelectedListBox);
			this.GroupSelectedPanel.Controls.Add(this.GroupSelectedLabel);
			this.GroupSelectedPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.GroupSelectedPanel.Location = new System.Drawing.Point(359, 0);
			this.GroupSelectedPanel.Margin = new System.Windows.Forms.Padding(0);
			this.GroupSelectedPanel.Name = "GroupSelectedPanel";
			this.GroupSelectedPanel.Size = new System.Drawing.Size(280, 378);
			this.GroupSelectedPanel.TabIndex = 3;
			// 
			// GroupSelectedListBox
			// 
			this.GroupSelectedListBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.GroupSelectedListBox.DisplayMember = "Name";
			this.GroupSelectedListBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.GroupSelectedListBox.FormattingEnabled = true;
			this.GroupSelectedListBox.Location = new System.Drawing.Point(0, 25);
			this.GroupSelectedListBox.Name = "GroupSelectedListBox";
			this.GroupSelectedListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.GroupSelectedListBox.Size = new System.Drawing.Size(280, 353);
			this.GroupSelectedListBox.TabIndex = 2;
			this.GroupSelectedListBox.SelectedIndexChanged += new System.EventHandler(this.GroupAnyListBox_SelectedIndexChanged);
			this.GroupSelectedListBox.DoubleClick += new System.EventHandler(this.GroupOutButton_Click);
			this.GroupSelectedListBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.GroupSelectedListBox_KeyDown);
			// 
			// GroupSelectedLabel
			// 
			this.GroupSelectedLabel.AutoEllipsis = true;
			this.GroupSelectedLabel.Dock = System.Windows.Forms.DockStyle.Top;
			this.GroupSelectedLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.GroupSelectedLabel.Location = new System.Drawing.Point(0, 0);
			this.GroupSelectedLabel.Name = "GroupSelectedLabel";
			this.GroupSelectedLabel.Padding = new System.Windows.Forms.Padding(6);
			this.GroupSelectedLabel.Size = new System.Drawing.Size(280, 25);
			this.GroupSelectedLabel.TabIndex = 1;
			this.GroupSelectedLabel.Text = "Выбранные устройства";
			this.GroupSelectedLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// GroupButtonPanel
			// 
			this.GroupButtonPanel.BackColor = System.Drawing.Color.Transparent;
			this.GroupButtonPanel.Controls.Add(this.panel2);
			this.GroupButtonPanel.Controls.Add(this.panel1);
			this.GroupButtonPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.GroupButtonPanel.Location = new System.Drawing.Point(279, 0);
			this.GroupButtonPanel.Margin = new System.Windows.Forms.Padding(0);
			this.GroupButtonPanel.Name = "GroupButtonPanel";
			this.GroupButtonPanel.Size = new System.Drawing.Size(80, 378);
			this.GroupButtonPanel.TabIndex = 1;
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.GroupButtonsPanel);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel2.Location = new System.Drawing.Point(0, 25);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(80, 353);
			this.panel2.TabIndex = 1;
			// 
			// GroupButtonsPanel
			// 
			this.GroupButtonsPanel.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.GroupButtonsPanel.BackColor = System.Drawing.Color.Transparent;
			this.GroupButtonsPanel.Controls.Add(this.GroupDownButton);
			this.GroupButtonsPanel.Controls.Add(this.GroupUpButton);
			this.GroupButtonsPanel.Controls.Add(this.GroupOutButton);
			this.GroupButtonsPanel.Controls.Add(this.GroupInButton);
			this.GroupButtonsPanel.Location = new System.Drawing.Point(0, 109);
			this.GroupButtonsPanel.Name = "GroupButtonsPanel";
			this.GroupButtonsPanel.Size = new System.Drawing.Size(80, 136);
			this.GroupButtonsPanel.TabIndex = 2;
			// 
			// GroupDownButton
			// 
			this.GroupDownButton.Image = ((System.Drawing.Image)(resources.GetObject("GroupDownButton.Image")));
			this.GroupDownButton.Location = new System.Drawing.Point(9, 37);
			this.GroupDownButton.Name = "GroupDownButton";
			this.GroupDownButton.Size = new System.Drawing.Size(64, 28);
			this.GroupDownButton.TabIndex = 7;
			this.GroupDownButton.UseVisualStyleBackColor = true;
			this.GroupDownButton.Click += new System.EventHandler(this.GroupDownButton_Click);
			// 
			// GroupUpButton
			// 
			this.GroupUpButton.Image = ((System.Drawing.Image)(resources.GetObject("GroupUpButton.Image")));
			this.GroupUpButton.Location = new System.Drawing.Point(9, 3);
			this.GroupUpButton.Name = "GroupUpButton";
			this.GroupUpButton.Size = new System.Drawing.Size(64, 28);
			this.GroupUpButton.TabIndex = 6;
			this.GroupUpButton.UseVisualStyleBackColor = true;
			this.GroupUpButton.Click += new System.EventHandler(this.GroupUpButton_Click);
			// 
			// GroupOutButton
			// 
			this.GroupOutButton.Image = ((System.Drawing.Image)(resources.GetObject("GroupOutButton.Image")));
			this.GroupOutButton.Location = new System.Drawing.Point(9, 104);
			this.GroupOutButton.Name = "GroupOutButton";
			this.GroupOutButton.Size = new System.Drawing.Size(64, 28);
			this.GroupOutButton.TabIndex = 5;
			this.GroupOutButton.UseVisualStyleBackColor = true;
			this.GroupOutButton.Click += new System.EventHandler(this.GroupOutButton_Click);
			// 
			// GroupInButton
			// 
			this.GroupInButton.Image = ((System.Drawing.Image)(resources.GetObject("GroupInButton.Image")));
			this.GroupInButton.Location = new System.Drawing.Point(9, 70);
			this.GroupInButton.Name = "GroupInButton";
			this.GroupInButton.Size = new System.Drawing.Size(64, 28);
			this.GroupInButton.TabIndex = 4;
			this.GroupInButton.UseVisualStyleBackColor = true;
			this.GroupInButton.Click += new System.EventHandler(this.GroupInButton_Click);
			// 
			// panel1
			// 
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(80, 25);
			this.panel1.TabIndex = 0;
			// 
			// GroupExistsPanel
			// 
			this.GroupExistsPanel.Controls.Add(this.GroupAvailableListBox);
			this.GroupExistsPanel.Controls.Add(this.GroupExistsLabel);
			this.GroupExistsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.GroupExistsPanel.Location = new System.Drawing.Point(0, 0);
			this.GroupExistsPanel.Margin = new System.Windows.Forms.Padding(0);
			this.GroupExistsPanel.Name = "GroupExistsPanel";
			this.GroupExistsPanel.Size = new System.Drawing.Size(279, 378);
			this.GroupExistsPanel.TabIndex = 2;
			// 
			// GroupAvailableListBox
			// 
			this.GroupAvailableListBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.GroupAvailableListBox.DisplayMember = "Name";
			this.GroupAvailableListBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.GroupAvailableListBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.GroupAvailableListBox.FormattingEnabled = true;
			this.GroupAvailableListBox.Location = new System.Drawing.Point(0, 25);
			this.GroupAvailableListBox.Name = "GroupAvailableListBox";
			this.GroupAvailableListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.GroupAvailableListBox.Size = new System.Drawing.Size(279, 353);
			this.GroupAvailableListBox.Sorted = true;
			this.GroupAvailableListBox.TabIndex = 1;
			this.GroupAvailableListBox.SelectedIndexChanged += new System.EventHandler(this.GroupAnyListBox_SelectedIndexChanged);
			this.GroupAvailableListBox.DoubleClick += new System.EventHandler(this.GroupInButton_Click);
			// 
			// GroupExistsLabel
			// 
			this.GroupExistsLabel.AutoEllipsis = true;
			this.GroupExistsLabel.Dock = System.Windows.Forms.DockStyle.Top;
			this.GroupExistsLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.GroupExistsLabel.Location = new System.Drawing.Point(0, 0);
			this.GroupExistsLabel.Margin = new System.Windows.Forms.Padding(0);
			this.GroupExistsLabel.Name = "GroupExistsLabel";
			this.GroupExistsLabel.Padding = new System.Windows.Forms.Padding(6);
			this.GroupExistsLabel.Size = new System.Drawing.Size(279, 25);
			this.GroupExistsLabel.TabIndex = 0;
			this.GroupExistsLabel.Text = "Доступные устройства";
			this.GroupExistsLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// GroupFilterPanel
			// 
			this.GroupFilterPanel.BackColor = System.Drawing.Color.Transparent;
			this.GroupFilterPanel.Controls.Add(this.GroupFilterСomboBox);
			this.GroupFilterPanel.Controls.Add(this.GroupFilterLabel);
			this.GroupFilterPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.GroupFilterPanel.Location = new System.Drawing.Point(0, 0);
			this.GroupFilterPanel.Margin = new System.Windows.Forms.Padding(0);
			this.GroupFilterPanel.Name = "GroupFilterPanel";
			this.GroupFilterPanel.Size = new System.Drawing.Size(639, 45);
			this.GroupFilterPanel.TabIndex = 0;
			// 
			// GroupFilterСomboBox
			// 
			this.GroupFilterСomboBox.DisplayMember = "Name";
			this.GroupFilterСomboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.GroupFilterСomboBox.FormattingEnabled = true;
			this.GroupFilterСomboBox.Location = new System.Drawing.Point(177, 14);
			this.GroupFilterСomboBox.Name = "GroupFilterСomboBox";
			this.GroupFilterСomboBox.Size = new System.Drawing.Size(257, 21);
			this.GroupFilterСomboBox.TabIndex = 1;
			this.GroupFilterСomboBox.SelectedValueChanged += new System.EventHandler(this.GroupFilterСomboBox_SelectedValueChanged);
			// 
			// GroupFilterLabel
			// 
			this.GroupFilterLabel.AutoSize = true;
			this.GroupFilterLabel.Location = new System.Drawing.Point(14, 17);
			this.GroupFilterLabel.Name = "GroupFilterLabel";
			this.GroupFilterLabel.Size = new System.Drawing.Size(157, 13);
			this.GroupFilterLabel.TabIndex = 0;
			this.GroupFilterLabel.Text = "Фильтр доступных устройств";
			// 
			// ChildTabPage
			// 
			this.ChildTabPage.Controls.Add(this.ChildListView);
			this.ChildTabPage.Location = new System.Drawing.Point(4, 22);
			this.ChildTabPage.Name = "ChildTabPage";
			this.ChildTabPage.Padding = new System.Windows.Forms.Padding(3);
			this.ChildTabPage.Size = new System.Drawing.Size(639, 423);
			this.ChildTabPage.TabIndex = 6;
			this.ChildTabPage.Text = "Дочерние устройства";
			this.ChildTabPage.UseVisualStyleBackColor = true;
			// 
			// ChildListView
			// 
			this.ChildListView.Activation = System.Windows.Forms.ItemActivation.OneClick;
			this.ChildListView.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.ChildListView.CausesValidation = false;
			this.ChildListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.NameColumn,
			this.DevTypeColumn,
			this.AddressColumn});
			this.ChildListView.ContextMenuStrip = this.ListContextMenu;
			this.ChildListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ChildListView.FullRowSelect = true;
			this.ChildListView.HideSelection = false;
			this.ChildListView.LargeImageList = this.DevIcon32List;
			this.ChildListView.Location = new System.Drawing.Point(3, 3);
			this.ChildListView.Name = "ChildListView";
			this.ChildListView.ShowGroups = false;
			this.ChildListView.Size = new System.Drawing.Size(633, 417);
			this.ChildListView.SmallImageList = this.DevIcon16List;
			this.ChildListView.TabIndex = 13;
			this.ChildListView.UseCompatibleStateImageBehavior = false;
			this.ChildListView.DoubleClick += new System.EventHandler(this.ChildListView_DoubleClick);
			this.ChildListView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ChildListView_KeyDown);
			// 
			// NameColumn
			// 
			this.NameColumn.Text = "Название";
			this.NameColumn.Width = 124;
			// 
			// DevTypeColumn
			// 
			this.DevTypeColumn.DisplayIndex = 2;
			this.DevTypeColumn.Text = "Тип устройства";
			this.DevTypeColumn.Width = 99;
			// 
			// AddressColumn
			// 
			this.AddressColumn.DisplayIndex = 1;
			this.AddressColumn.Text = "Адрес";
			// 
			// label1
			// 
			this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.label1.Location = new System.Drawing.Point(0, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(647, 449);
			this.label1.TabIndex = 0;
			this.label1.Text = "Нет параметров и дочерних устройств";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// WaitImageList
			// 
			this.WaitImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("WaitImageList.ImageStream")));
			this.WaitImageList.TransparentColor = System.Drawing.Color.Transparent;
			this.WaitImageList.Images.SetKeyName(0, "ok.png");
			this.WaitImageList.Images.SetKeyName(1, "time.png");
			// 
			// ParamImageList
			// 
			this.ParamImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ParamImageList.ImageStream")));
			this.ParamImageList.TransparentColor = System.Drawing.Color.Transparent;
			this.ParamImageList.Images.SetKeyName(0, "incorrect.png");
			this.ParamImageList.Images.SetKeyName(1, "required.png");
			// 
			// ConfigForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(861, 510);
			this.Controls.Add(this.SplitContainer);
			this.Controls.Add(this.StatusBar);
			this.Controls.Add(this.ToolStrip);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(600, 400);
			this.Name = "ConfigForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Конфигуратор";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ConfigForm_FormClosing);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ConfigForm_FormClosed);
			this.Load += new System.EventHandler(this.ConfigForm_Load);
			this.ResizeEnd += new System.EventHandler(this.ConfigForm_ResizeEnd);
			this.StatusBar.ResumeLayout(false);
			this.StatusBar.PerformLayout();
			this.ToolStrip.ResumeLayout(false);
			this.ToolStrip.PerformLayout();
			this.TreeContextMenu.ResumeLayout(false);
			this.ListContextMenu.ResumeLayout(false);
			this.SplitContainer.Panel1.ResumeLayout(false);
			this.SplitContainer.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.SplitContainer)).EndInit();
			this.SplitContainer.ResumeLayout(false);
			this.TabControl.ResumeLayout(false);
			this.ParamsTabPage.ResumeLayout(false);
			this.ParamsTabPage.PerformLayout();
			this.tableLayoutPanel1.ResumeLayout(false);
			this.ConfigTabPage.ResumeLayout(false);
			this.ExportGroupBox.ResumeLayout(false);
			this.ExportGroupBox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.ExportPictureBox)).EndInit();
			this.ImportGroupBox.ResumeLayout(false);
			this.ImportGroupBox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.ImportPictureBox)).EndInit();
			this.GroupTabPage.ResumeLayout(false);
			this.GroupLayoutPanel.ResumeLayout(false);
			this.GroupSelectedPanel.ResumeLayout(false);
			this.GroupButtonPanel.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.GroupButtonsPanel.ResumeLayout(false);
			this.GroupExistsPanel.ResumeLayout(false);
			this.GroupFilterPanel.ResumeLayout(false);
			this.GroupFilterPanel.PerformLayout();
			this.ChildTabPage.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
