/*
 * Drives the configurator window's tree of device nodes, its child list, its device-group tab, and
 * import or export of a configuration through an extension library. The tree is always rebuilt
 * from the TDeviceNodeData model, and each TreeNode.Tag holds its data node, so handlers read the
 * model from TreeView.SelectedNode. Group edits change the selected node's GroupedList and the two
 * list boxes together, mark every group member changed, then call OnChangedData and
 * SetEnableGroupButtons. Window layout and view choices are kept as named child elements of an XML
 * file under the user's application data folder. That file is reopened and rewritten on every
 * single read or write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using BastionCommonConst;
using System.Xml;
using System.Text;
using System.Drawing;

namespace DriverConfig
{
	#region Стандартный класс для экранной формы
	/// <summary>
	/// Форма конфигуратора
	/// </summary>
	public sealed partial class ConfigForm : Form, IExtConfigAsyncCallback
	{
		/// <summary>
		/// Удаляет из всех групп объект, которого удаляют.
		/// </summary>
		public void RecurseDeleteDeviceFromGroups(TDeviceNodeData ANode,
			TDeviceNodeData ADevice)
		{
			// Only the children and deeper descendants of ANode are visited, not ANode itself.
			for (var i = 0; i < ANode.Count; i++)
			{
				// Only a node that holds grouped members can contain the device, so the device is
				// removed both from the BSubDevice group under this node's SubDevGroupID and from
				// the GroupedList model.
				if (ANode[i].GroupedList.Count > 0)
				{
					ANode[i].BSubDevice.RemoveGroupChild(ANode[i].ParsedElement.SubDevGroupID,
						ADevice.BSubDevice);
					ANode[i].GroupedList.Remove(ADevice);
				}
				// Recursion continues below every child, grouped or not, so groups at any depth
				// are cleared.
				RecurseDeleteDeviceFromGroups(ANode[i], ADevice);
			}
		}

		/// <summary>
		/// Удаляет SubDevID из параметров устройства, если оно удаляется
		/// </summary>
		public void DeleteDeviceFromParams(TDeviceNodeData ANode)
		{
			// An SDN of -1 is skipped, because no parameter can refer to it. The search starts at
			// the node's Driver, so device-list parameters anywhere under that driver are cleared.
			if (ANode.BSubDevice != null && (ANode.BSubDevice.SDN != -1))
			{
				RecurseDeleteDeviceFromParams(ANode.Driver, ANode.BSubDevice.SDN);
			}
		}

		/// <summary>
		/// Удаляет SubDevID из параметров устройства рекурсивным образом
		/// </summary>
		private void RecurseDeleteDeviceFromParams(TDeviceNodeData ADevice,
			int ASDN)
		{
			for (var i = 0; i < ADevice.Params.Count; i++)
			{
				// Only parameters whose XML definition has Type="devicelist" store a device
				// number, and each link in the chain is null-checked first.
				if ((ADevice.Params[i].XMLNode != null)
					&& (ADevice.Params[i].XMLNode.Attributes != null)
					&& ADevice.Params[i].XMLNode.Attributes["Type"] != null
					&& (ADevice.Params[i].XMLNode.Attributes["Type"].Value == "devicelist"))
				{
					// Values are compared as text. For example, with ASDN 12 a parameter holding
					// "12" is reset to "0" and its node is flagged for saving.
					if (ADevice.Params[i].Value == ASDN.ToString())
					{
						ADevice.Params[i].Value = "0";
						ADevice.IsChanged = true;
					}
				}
			}
			for (var i = 0; i < ADevice.Count; i++)
			{
				RecurseDeleteDeviceFromParams(ADevice[i], ASDN);
			}
		}

		/// <summary>
		/// Обновить дочерние элементы для выбранного объекта
		/// </summary>
		public void UpdateChildsFromSelectedNode()
		{
			// With a selection only that node's subtree is rebuilt, which keeps the rest of the
			// tree and its expansion as they are. Without a selection the whole tree is redrawn.
			if (TreeView.SelectedNode != null)
			{
				TreeView.BeginUpdate();
				try
				{
					// The children are cleared first because UpdateTreeChilds only adds nodes.
					// Without the clear, every refresh would duplicate the children.
					TreeView.SelectedNode.Nodes.Clear();
					var DataNode = (TDeviceNodeData)TreeView.SelectedNode.Tag;
					for (var i = 0; i < DataNode.Count; i++)
					{
						UpdateTreeChilds(TreeView.SelectedNode, DataNode[i]);
					}
				}
				finally
				{
					TreeView.EndUpdate();
				}
			}
			else
			{
				UpdateAllTree();
			}
		}

		/// <summary>
		/// Перерисовывает дерево
		/// </summary>
		/// <param name="ASelectedPath"></param>
		public void UpdateAllTree(string ASelectedPath = null)
		{
			// BeginUpdate/EndUpdate in try/finally stops repainting during the rebuild and always
			// turns painting back on, even if building a node throws.
			TreeView.BeginUpdate();
			try
			{
				TreeView.Nodes.Clear();
				// Mono keeps the cleared node selected; .NET has no selection after a clear.
				TreeView.SelectedNode = null;
				// Грузим все объекты
				for (var i = 0; i < FTree.Count; i++)
				{
					// Root data nodes are passed with a null parent, so they are added at the top
					// level of the TreeView.
					UpdateTreeChilds(null, FTree[i], ASelectedPath);
				}
			}
			finally
			{
				TreeView.EndUpdate();
			}
		}

		/// <summary>
		/// Рекурсивное обновление дерева на форме
		/// </summary>
		/// <param name="ATreeNode">node элемента</param>
		/// <param name="ADataNode">Отображаемый объект</param>
		/// <param name="ASelectedPath">Путь выделенного элемента</param>
		private void UpdateTreeChilds(TreeNode ATreeNode, TDeviceNodeData ADataNode,
			string ASelectedPath = null)
		{
			var CurTreeNode = new TreeNode
			{
				Tag = ADataNode,
				Text = ADataNode.Name,
				ImageIndex = ADataNode.ParsedElement.IconIndex
			};
			// The selected icon is set equal to the normal one, so a node's picture does not
			// change when it is selected.
			CurTreeNode.SelectedImageIndex = CurTreeNode.ImageIndex;
			if (ATreeNode == null)
			{
				TreeView.Nodes.Add(CurTreeNode);
			}
			else
			{
				ATreeNode.Nodes.Add(CurTreeNode);
			}

			for (var i = 0; i < ADataNode.Count; i++)
			{
				UpdateTreeChilds(CurTreeNode, ADataNode[i], ASelectedPath);
			}

			// This check runs after the subtree is built. FullPath is made from the node texts, so
			// a saved path finds the node again only if the names have not changed. If two nodes
			// have the same path, the one checked last stays selected.
			if (!string.IsNullOrEmpty(ASelectedPath) && CurTreeNode.FullPath == ASelectedPath)
			{
				TreeView.SelectedNode = CurTreeNode;
			}
		}

		/// <summary>
		/// Двойной щелчок по объекту справа
		/// </summary>
		private void ChildListView_DoubleClick(
			object sender, EventArgs e)
		{
			if (ChildListView.SelectedItems.Count > 0)
			{
				// Opening an item in the right-hand list moves the tree to the child at the same
				// index. This relies on the list order matching the order of the selected node's
				// child nodes.
				var SelectedIndex = ChildListView.SelectedItems[0].Index;

				if (TreeView.SelectedNode.Nodes.Count >= SelectedIndex)
				{
					TreeView.SelectedNode = TreeView.SelectedNode.Nodes[SelectedIndex];
				}
			}
		}

		/// <summary>
		/// Закрытие конфигуратора, освобождение памяти
		/// </summary>
		private void ConfigForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Drivers queued in ReloadDrvList have their configuration reloaded when the form
			// closes.
			foreach (int ReloadDrv in ReloadDrvList)
			{
				FCore.DeviceManager.ReloadConfig(ReloadDrv, true);
			}


			// The focused path is stored under a key that includes the driver ID, so each driver
			// instance restores its own selection later.
			SaveConfigParam(TConst.FocusedNodes + FTree.DrvID,
				TreeView.SelectedNode?.FullPath);
			// A minimized window has off-screen bounds, so the stored ones are kept.
			if (WindowState != FormWindowState.Minimized)
			{
				SaveConfigParam("FormTop", Top.ToString());
				SaveConfigParam("FormLeft", Left.ToString());
				SaveConfigParam("FormHeight", Height.ToString());
				SaveConfigParam("FormWidth", Width.ToString());
			}
			// The maximized flag is saved separately from the bounds. On the next load the stored
			// normal size is applied first and the window is then maximized.
			SaveConfigParam("IsMaximized", (WindowState == FormWindowState.Maximized).ToString());
			SaveConfigParam("FormSplitterLeft", SplitContainer.SplitterDistance.ToString());
			SaveConfigParam("ShowTextOnToolbar", ToolStripShowText.Checked.ToString());
		}

		/// <summary>
		/// Обработка нажатий кнопок при фокусе на дереве
		/// </summary>
		private void TreeView_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Insert:
					if ((TreeView.SelectedNode != null) && (AddNodesButton.Enabled))
					{
						// When the node allows only one kind of child, Insert adds it at once
						// through AddNodeClick. A temporary button carries AddNodesButton's tag,
						// as if that item had been clicked.
						if (((TDeviceNodeData)TreeView.SelectedNode.Tag).AddingList.Count == 1)
						{
							AddNodeClick(new ToolStripButton { Tag = (TAddingElementFromMenu)AddNodesButton.Tag },
								new EventArgs());
						}
						else
						{
							// Otherwise the context menu opens at the selected node's bounds, and
							// its first item is selected so the keyboard can pick from it right
							// away.
							TreeContextMenu.Show(TreeView,
								new Point(TreeView.SelectedNode.Bounds.X, TreeView.SelectedNode.Bounds.Y));
							TreeContextMenu.Items[0].Select();
						}
					}
					break;
				case Keys.Delete:
					if ((TreeView.SelectedNode != null) && (DelNodesButton.Enabled))
					{
						// Delete reuses the toolbar button's handler, and only while that button
						// is enabled.
						DelNodesButton_Click(sender, EventArgs.Empty);
					}
					break;
			}
		}

		/// <summary>
		/// Смена отображения подписей на панели инструментов
		/// </summary>
		private void ToolStripMenuItem_Click(object sender, EventArgs e)
		{
			SetToolbarTextView(ToolStripShowText.Checked);
			var Item = (ToolStripMenuItem)sender;
			// Tagged menu items are the view styles. The clicked one is marked Indeterminate,
			// which ViewButton_ButtonClick and ChangeChildViewStyle use as the "current style"
			// marker. Untagged items such as the show-text toggle are left alone.
			for (var i = 0; i < Item.Owner.Items.Count; i++)
			{
				if (Item.Owner.Items[i].Tag != null)
				{
					if ((Item.Owner.Items[i] == Item))
					{
						((ToolStripMenuItem)Item.Owner.Items[i]).CheckState = CheckState.Indeterminate;
					}
					else
					{
						((ToolStripMenuItem)Item.Owner.Items[i]).CheckState = CheckState.Unchecked;
					}
				}
			}
			// The tag text is parsed as a style number from 1 to 4, as used in
			// ChangeChildViewStyle.
			if (((ToolStripMenuItem)sender).Tag != null)
				ChangeChildViewStyle(int.Parse(((ToolStripMenuItem)sender).Tag.ToString()));
		}

		/// <summary>
		/// Нажатие на ToolStripItem Вид
		/// </summary>
		private void ViewButton_ButtonClick(object sender, EventArgs e)
		{
			// The split button only cycles styles while the child tab is shown.
			if (TabControl.SelectedTab == ChildTabPage)
			{
				// Type
				for (var i = 0; i < ViewButton.DropDownItems.Count; i++)
				{
					if ((ViewButton.DropDownItems[i].Tag != null)
						&& (((ToolStripMenuItem)ViewButton.DropDownItems[i]).CheckState == CheckState.Indeterminate))
					{
						// Pressing the button moves to the next style and wraps from 4 to 1. For
						// example, with Details (3) current, Tile (4) is chosen. From Tile,
						// LargeIcon (1) is chosen.
						var TagStyle = int.Parse(ViewButton.DropDownItems[i].Tag.ToString()) + 1;
						if (TagStyle > 4)
						{
							TagStyle = 1;
						}
						ChangeChildViewStyle(TagStyle);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Смена значка у ToolStripItem Вид
		/// </summary>
		/// <param name="AChildViewStyleNo">Номер вида отбображения</param>
		/// <param name="AIsNeedToSave">Надо ли сохранять значение</param>
		private void ChangeChildViewStyle(int AChildViewStyleNo, bool AIsNeedToSave = true)
		{
			// Смена значка
			for (var i = 0; i < ViewButton.DropDownItems.Count; i++)
			{
				if (ViewButton.DropDownItems[i].Tag != null)
				{
					// The item whose tag equals the new style becomes the Indeterminate marker,
					// and every other tagged item is unchecked.
					if (int.Parse(ViewButton.DropDownItems[i].Tag.ToString()) == AChildViewStyleNo)
					{
						((ToolStripMenuItem)ViewButton.DropDownItems[i]).CheckState =
							CheckState.Indeterminate;
					}
					else
					{
						((ToolStripMenuItem)ViewButton.DropDownItems[i]).CheckState = CheckState.Unchecked;
					}
				}
			}
			// Смена отображения
			switch (AChildViewStyleNo)
			{
				// The numbers map to 1 LargeIcon, 2 List, 3 Details and 4 Tile. Any other number
				// updates the marks but leaves View unchanged.
				case 1:
					ChildListView.View = View.LargeIcon;
					break;
				case 2:
					ChildListView.View = View.List;
					break;
				case 3:
					ChildListView.View = View.Details;
					break;
				case 4:
					ChildListView.View = View.Tile;
					break;
			}
			// Смена размера колонок для представления
			ConfigForm_ResizeEnd(null, EventArgs.Empty);

			// Passing false lets a caller apply a style without writing it back to the settings
			// file.
			if (AIsNeedToSave)
			{
				SaveConfigParam("ChildViewStyle", AChildViewStyleNo.ToString());
			}
		}

		/// <summary>
		/// Создать файл конфигурации
		/// </summary>
		private string CreateConfigFile()
		{
			// Берем путь для папки конфигурации
			var ConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), TConst.ConfigFilePath);
			// The folder is created if it is missing, so the file write below has somewhere to go.
			if (!Directory.Exists(ConfigFile))
			{
				Directory.CreateDirectory(ConfigFile);
			}
			// Берем путь файла конфигурации
			ConfigFile = Path.Combine(ConfigFile, TConst.ConfigFileName);
			// The file is test-loaded as XML. A missing file also makes Load throw, so it lands
			// here too.
			var IsLoadable = true;
			try
			{
				var check = new XmlDocument();
				check.Load(ConfigFile);
			}
			catch
			{
				IsLoadable = false;
			}

			// A missing or unreadable file is replaced with a new file whose empty root element is
			// named BastionConfigurator. Any earlier contents are lost.
			if (!File.Exists(ConfigFile) || !IsLoadable)
			{
				var Writer = new XmlTextWriter(ConfigFile, null);
				Writer.WriteStartDocument();
				Writer.WriteStartElement("BastionConfigurator");
				Writer.WriteEndElement();
				Writer.Close();
			}

			return ConfigFile;
		}

		/// <summary>
		/// Сохранить параметр в файл конфигурации
		/// </summary>
		private void SaveConfigParam(string AName, string AValue)
		{
			var ConfigFile = CreateConfigFile();
			// Ищем по значению
			var Doc = new XmlDocument();
			Doc.Load(ConfigFile);
			XmlNode Node = null;
			// The first direct child of the root with the given element name is taken as the
			// stored setting.
			for (var i = 0; i < Doc.DocumentElement.ChildNodes.Count; i++)
			{
				if (Doc.DocumentElement.ChildNodes[i].Name == AName)
				{
					Node = Doc.DocumentElement.ChildNodes[i];
					break;
				}
			}
			if (Node == null)
			{
				Node = Doc.CreateElement(AName);
			}
			Node.InnerText = AValue;
			// AppendChild adds a new element. An existing element is moved to the end of the
			// root's children, so the order of settings changes but none are duplicated.
			Doc.DocumentElement.AppendChild(Node);
			// A failed save is ignored. The setting is simply not kept, and the form goes on
			// working.
			try
			{
				Doc.Save(ConfigFile);
			}
			catch
			{
				// Нет прав - нет сохранения
			}
		}

		/// <summary>
		/// Загрузить параметр из файла конфигурации
		/// </summary>
		private string LoadConfigParam(string AName)
		{
			var ConfigFile = CreateConfigFile();
			// Ищем по значению
			var Doc = new XmlDocument();
			Doc.Load(ConfigFile);
			for (var i = 0; i < Doc.DocumentElement.ChildNodes.Count; i++)
			{
				if (Doc.DocumentElement.ChildNodes[i].Name == AName)
				{
					return Doc.DocumentElement.ChildNodes[i].InnerText;
				}
			}
			// An empty string means "not stored", and every caller in ConfigForm_Load checks for
			// "" before parsing.
			return "";
		}

		/// <summary>
		/// События клавиатуры
		/// </summary>
		private void ChildListView_KeyDown(
			object sender, KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Return:
					// Enter acts like a double-click and opens the selected child in the tree.
					ChildListView_DoubleClick(sender, EventArgs.Empty);
					break;
				case Keys.Delete:
					DelListMenuItem_Click(sender, EventArgs.Empty);
					break;
				case Keys.A:
					// Ctrl+A selects every item. BeginUpdate avoids a repaint for each index
					// added.
					if (e.Control)
					{
						ChildListView.BeginUpdate();
						try
						{
							for (var i = 0; i < ChildListView.Items.Count; i++)
							{
								ChildListView.SelectedIndices.Add(i);
							}
						}
						finally
						{
							ChildListView.EndUpdate();
						}
					}
					break;
			}
		}

		/// <summary>
		/// Обработка изменения вдимого размера окна
		/// </summary>
		private void ConfigForm_ResizeEnd(object sender, EventArgs e)
		{
			// Column widths follow the list width as 33%, 33% and 30%. For example, a width of 600
			// gives 198, 198 and 180, with some room left for the border and scroll bar.
			ChildListView.Columns[0].Width = ChildListView.Width * 33 / 100;
			ChildListView.Columns[1].Width = ChildListView.Width * 33 / 100;
			ChildListView.Columns[2].Width = ChildListView.Width * 30 / 100;
		}

		/// <summary>
		/// Смена надписей на панели иструментов
		/// </summary>
		private void SetToolbarTextView(bool AIsShowText)
		{
			// Every toolbar item switches between icon only and icon with text. The menu check is
			// synced so the state saved on close matches.
			for (var i = 0; i < ToolStrip.Items.Count; i++)
			{
				if (AIsShowText)
				{
					ToolStrip.Items[i].DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
				}
				else
				{
					ToolStrip.Items[i].DisplayStyle = ToolStripItemDisplayStyle.Image;
				}
			}
			ToolStripShowText.Checked = AIsShowText;
		}

#region Группы устройств для экземпляра драйвера
		/// <summary>
		/// Перенести объект в группу
		/// </summary>
		private void GroupInButton_Click(object sender, EventArgs e)
		{
			if (TreeView.SelectedNode != null)
			{
				var IsFullListChanged = false;
				GroupSelectedListBox.BeginUpdate();
				GroupAvailableListBox.BeginUpdate();
				try
				{
					// В ToList потому что из-за изменяющегося SeleectedIndices есть кривотень при удалении
					foreach (var Item in GroupAvailableListBox.SelectedItems.Cast<TDeviceNodeData>().ToList())
					{
						GroupSelectedListBox.Items.Add(Item);
						GroupAvailableListBox.Items.Remove(Item);
						var DeviceData = (TDeviceNodeData)TreeView.SelectedNode.Tag;
						DeviceData.GroupedList.Add(Item);
						if (DeviceData.ParsedElement.GroupIsShowSort)
						{
							// When the group shows sorting, the member's IndexInGroup is its
							// 1-based position after the add. For example, the third member gets
							// "3".
							AddParam(Item.Params, "IndexInGroup", DeviceData.GroupedList.Count.ToString(), "");
						}
						DeviceData.IsChanged = true;
						IsFullListChanged = true;
					}
				}
				finally
				{
					// Every group member is flagged changed, not only the new ones, because the
					// group's stored order involves all of them.
					if (IsFullListChanged)
					{
						var DeviceData = (TDeviceNodeData)TreeView.SelectedNode.Tag;
						if (DeviceData != null)
						{
							for (var i = 0; i < DeviceData.GroupedList.Count; i++)
							{
								DeviceData.GroupedList[i].IsChanged = true;
							}
						}
					}
					GroupSelectedListBox.EndUpdate();
					GroupAvailableListBox.EndUpdate();
				}
				if (IsFullListChanged)
				{
					OnChangedData();
				}
			}
			SetEnableGroupButtons();
		}

		/// <summary>
		/// Вывести объект из группы
		/// </summary>
		private void GroupOutButton_Click(object sender, EventArgs e)
		{
			// The list box Tag set to "0" disables taking members out of the group. A Tag that is
			// not a number would make int.Parse throw.
			if (int.Parse(GroupSelectedListBox.Tag.ToString()) == 0)
				return;
			var IsFullListChanged = false;
			GroupSelectedListBox.BeginUpdate();
			GroupAvailableListBox.BeginUpdate();
			try
			{
				// В ToList потому что из-за изменяющегося SelectedIndices есть кривотень при удалении
				foreach (var Item in GroupSelectedListBox.SelectedItems.Cast<TDeviceNodeData>().ToList())
				{
					var InCombo = true;
					// With a filter chosen (index above 0), the item goes back to the available
					// list only if one of its ancestors is the filter node. The parent chain is
					// walked until a match is found or it ends.
					if (GroupFilterСomboBox.SelectedIndex > 0)
					{
						var ParentNode = Item.Parent;
						while (ParentNode != null)
						{
							InCombo = (ParentNode == GroupFilterСomboBox.SelectedItem);
							ParentNode = ParentNode.Parent;
							if (InCombo)
								break;
						}
					}
					if (InCombo)
						GroupAvailableListBox.Items.Add(Item);
					GroupSelectedListBox.Items.Remove(Item);
					var DeviceData = (TDeviceNodeData)TreeView.SelectedNode.Tag;

					// Leaving the group removes the member's IndexInGroup parameter and flags the
					// member for saving.
					DelParam(Item.Params, "IndexInGroup");
					Item.IsChanged = true;

					DeviceData.GroupedList.Remove(Item);
					DeviceData.IsChanged = true;
					IsFullListChanged = true;
				}
			}
			finally
			{
				// All remaining members are flagged changed, because the group's order changed.
				var DeviceData = (TDeviceNodeData)TreeView.SelectedNode.Tag;
				for (var i = 0; i < DeviceData.GroupedList.Count; i++)
				{
					DeviceData.GroupedList[i].IsChanged = true;
				}
				GroupSelectedListBox.EndUpdate();
				GroupAvailableListBox.EndUpdate();
			}
			if (IsFullListChanged)
			{
				OnChangedData();
			}
			SetEnableGroupButtons();
		}

		/// <summary>
		/// Поднять объект в группе
		/// </summary>
		private void GroupUpButton_Click(object sender, EventArgs e)
		{
			MoveSelectedInGroup(true);
		}

		/// <summary>
		/// Опустить объект в группе
		/// </summary>
		private void GroupDownButton_Click(object sender, EventArgs e)
		{
			MoveSelectedInGroup(false);
		}

		/// <summary>
		/// Флаг перемещения объекта в группе
		/// </summary>
		/// <param name="AIsUp">Вверх или вниз</param>
		private void MoveSelectedInGroup(bool AIsUp)
		{
			if ((TreeView.SelectedNode != null) && (GroupSelectedListBox.SelectedIndices.Count > 0))
			{
				var DeviceData = (TDeviceNodeData)TreeView.SelectedNode.Tag;
				// IsReselected records the new index of each moved item, so the selection follows
				// it after the list box is refilled.
				var IsReselected = new bool[DeviceData.GroupedList.Count];
				if (AIsUp)
				{
					// Moving up walks the selected indices from the lowest, so a selected top item
					// is met first, and the method returns before anything moves. For example,
					// selecting 2 and 3 moves them to 1 and 2, shifting the block together.
					for (var i = 0; i < GroupSelectedListBox.SelectedIndices.Count; i++)
					{
						var Index = GroupSelectedListBox.SelectedIndices[i];
						if (Index > 0)
						{
							var Item = DeviceData.GroupedList[Index];
							DeviceData.GroupedList.Remove(Item);
							DeviceData.GroupedList.Insert(Index - 1, Item);
							IsReselected[Index - 1] = true;
						}
						else
						{
							return;
						}
					}
				}
				else
				{
					// Moving down walks from the highest index, for the same reason. An item
					// already at the bottom stops the move before anything changes.
					for (var i = GroupSelectedListBox.SelectedIndices.Count - 1; i >= 0; i--)
					{
						var Index = GroupSelectedListBox.SelectedIndices[i];
						if (Index < DeviceData.GroupedList.Count - 1)
						{
							var Item = DeviceData.GroupedList[Index];
							DeviceData.GroupedList.Remove(Item);
							DeviceData.GroupedList.Insert(Index + 1, Item);
							IsReselected[Index + 1] = true;
						}
						else
						{
							return;
						}
					}
				}

				// Устанавливаем признак того, что объекты отмечены для сохранения
				for (var i = 0; i < DeviceData.GroupedList.Count; i++)
				{
					DeviceData.GroupedList[i].IsChanged = true;
				}

				GroupSelectedListBox.BeginUpdate();
				try
				{
					// The list box is refilled from GroupedList so its order matches the model
					// exactly. Moved items are then selected again.
					GroupSelectedListBox.Items.Clear();
					for (var i = 0; i < DeviceData.GroupedList.Count; i++)
					{
						GroupSelectedListBox.Items.Add(DeviceData.GroupedList[i]);
						if (IsReselected[i])
						{
							GroupSelectedListBox.SelectedItems.Add(DeviceData.GroupedList[i]);
						}
					}
				}
				finally
				{
					GroupSelectedListBox.EndUpdate();
				}
				DeviceData.IsChanged = true;
				OnChangedData();
				SetEnableGroupButtons();
			}
		}

		/// <summary>
		/// Смена вкладки на форме
		/// </summary>
		private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The view-style items apply only to the child list, so they are disabled on the other
			// tabs.
			ToolStripViewBigIcons.Enabled = (TabControl.SelectedTab == ChildTabPage);
			ToolStripViewList.Enabled = (TabControl.SelectedTab == ChildTabPage);
			ToolStripViewTable.Enabled = (TabControl.SelectedTab == ChildTabPage);
			ToolStripViewTile.Enabled = (TabControl.SelectedTab == ChildTabPage);

			if (TabControl.SelectedTab == GroupTabPage)
			{
				SetEnableGroupButtons();
			}
		}

		/// <summary>
		/// Сделать кнопки в групповой вкладке доступными или нет
		/// </summary>
		private void SetEnableGroupButtons()
		{
			// Если нет выделения - выделяем 1-й объект в списке
			if (GroupSelectedListBox.SelectedItems.Count == 0 && GroupSelectedListBox.Items.Count > 0)
				GroupSelectedListBox.SelectedIndices.Add(0);
			// If a list has items but nothing selected, its first item is selected, so the
			// keyboard and the buttons always have something to work on.
			if (GroupAvailableListBox.SelectedItems.Count == 0 && GroupAvailableListBox.Items.Count > 0)
				GroupAvailableListBox.SelectedIndices.Add(0);
			// Ставим по выделению
			GroupOutButton.Enabled = GroupSelectedListBox.SelectedItems.Count > 0;
			GroupInButton.Enabled = GroupAvailableListBox.SelectedItems.Count > 0;
			// Up is disabled when the first selected item is already at index 0. Down is disabled
			// when the last selected item is already at the end, matching the limits in
			// MoveSelectedInGroup.
			GroupUpButton.Enabled = (GroupSelectedListBox.SelectedIndices.Count > 0)
				&& (GroupSelectedListBox.SelectedIndices[0] != 0);
			GroupDownButton.Enabled = (GroupSelectedListBox.SelectedIndices.Count > 0)
				&& (GroupSelectedListBox.SelectedIndices[GroupSelectedListBox.SelectedIndices.Count - 1]
				< GroupSelectedListBox.Items.Count - 1);
		}

		/// <summary>
		/// Смена выделения в списках
		/// </summary>
		private void GroupAnyListBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetEnableGroupButtons();
		}

		/// <summary>
		/// Смена фильтра в комбобоксе
		/// </summary>
		private void GroupFilterСomboBox_SelectedValueChanged(object sender, EventArgs e)
		{
			if (TreeView.SelectedNode != null)
			{
				// Index 0 of the filter combo means no filter and is passed as null. Any other
				// entry is itself a device node used as the filter.
				if (GroupFilterСomboBox.SelectedIndex == 0)
				{
					FillAvailableDevicesFromGroup((TDeviceNodeData)TreeView.SelectedNode.Tag, null);
				}
				else
				{
					FillAvailableDevicesFromGroup((TDeviceNodeData)TreeView.SelectedNode.Tag,
						(TDeviceNodeData)GroupFilterСomboBox.SelectedItem);
				}
			}
		}

		private void GroupSelectedListBox_KeyDown(object sender, KeyEventArgs e)
		{
			// Ctrl+Up and Ctrl+Down reorder the group only while the matching buttons are visible.
			// Setting Handled stops the list box from also moving its selection.
			if (GroupUpButton.Visible &&
				e.Control && (e.KeyCode == Keys.Up))
			{
				MoveSelectedInGroup(true);
				e.Handled = true;
			}
			else if (GroupDownButton.Visible &&
				e.Control && (e.KeyCode == Keys.Down))
			{
				MoveSelectedInGroup(false);
				e.Handled = true;
			}
		}

		private void CopyParamsButton_Click(object sender, EventArgs e)
		{
			if (TreeView.SelectedNode != null)
			{
				var DataNode = (TDeviceNodeData)TreeView.SelectedNode.Tag;
				// Parameters can be copied only for a node that has a parent. The dialog is modal
				// and is disposed when it closes.
				if (DataNode.Parent != null)
				{
					using (var Frm = new CopyParamsForm(this, DataNode))
					{
						Frm.ShowDialog();
					}
				}
			}
		}
#endregion

		#region Пользовательская инициализация формы

		/// <summary>
		/// Вызывается после загрузки формы
		/// </summary>
		private void ConfigForm_Load(object sender, EventArgs e)
		{
			// Устанавливаем размер и местоположение окна
			string StringValue;
			// Size is applied before maximizing and position after it, so the normal bounds are
			// restored behind a maximized window. A stored value that is not a number makes
			// int.Parse throw.
			StringValue = LoadConfigParam("FormHeight");
			if (StringValue != "")
			{
				Height = int.Parse(StringValue);
			}
			StringValue = LoadConfigParam("FormWidth");
			if (StringValue != "")
			{
				Width = int.Parse(StringValue);
			}
			// Разворачиваем окно во весь экран
			StringValue = LoadConfigParam("IsMaximized");
			bool IsMax;
			if ((StringValue != "") && bool.TryParse(StringValue, out IsMax) && IsMax)
			{
				WindowState = FormWindowState.Maximized;
			}
			// Продолжаем устанавливать размер и местоположение окна
			StringValue = LoadConfigParam("FormTop");
			if (StringValue != "")
			{
				Top = int.Parse(StringValue);
			}
			StringValue = LoadConfigParam("FormLeft");
			if (StringValue != "")
			{
				Left = int.Parse(StringValue);
			}
			// Загружаем размер форм на форме
			StringValue = LoadConfigParam("FormSplitterLeft");
			if (StringValue != "")
			{
				SplitContainer.SplitterDistance = int.Parse(StringValue);
			}
			// The property grid starts with no height, and later layout code sizes it.
			PropertyGrid.Height = 0;
			// Если не пустая конфигурация - то надо загрузить первый раз сразу
			if ((FNewConfig != "") || (FAllDriversConfig != null))
			{
				// A configuration passed in at startup is imported once. Both sources are then
				// cleared, so later import and export calls go through the file dialog instead.
				ImportExportCommon(true, true);
				FNewConfig = "";
				if (FAllDriversConfig != null)
				{
					FAllDriversConfig.Clear();
					FAllDriversConfig = null;
				}
			}
		}
		#endregion

		#region Загрузка объектов
		/// <summary>
		/// Откатить изменения
		/// </summary>
		public void RollbackAll()
		{
			// The tree and the available-devices list are cleared, then the model is rebuilt for
			// the same core and driver ID. This drops unsaved edits, and OnActualizeData marks the
			// data as current.
			TreeView.Nodes.Clear();
			this.GroupAvailableListBox.Items.Clear();
			CreateTree(FCore, FDrvID);
			OnActualizeData();
		}
		#endregion

		#region Импорт и экспорт файлов конфигурации
		/// <summary>
		/// Показать прогресс импорта
		/// </summary>
		public void SetProgress(int CurrentValue, int MaxValue)
		{
			// The progress is set through Invoke, so it can be called from a worker thread, and
			// each control change runs on the form's UI thread.
			Invoke((Action)delegate
				{
					FImportWaitForm.ProgressBar.Maximum = MaxValue;
				});
			Invoke((Action)delegate
			{
				FImportWaitForm.ProgressBar.Value = CurrentValue;
			});
		}

		/// <summary>
		/// Сохранить путь к файлу
		/// </summary>
		private void SetFilePath(string APath)
		{
			// This is the callback that receives the path picked in the file dialog thread.
			FSelectedFilePath = APath;
		}

		/// <summary>
		/// Обработка нажатия кнопки импорта
		/// </summary>
		private void ImportButton_Click(object sender, EventArgs e)
		{
			ImportExportCommon(true);
		}

		/// <summary>
		/// Обработка нажатия кнопки экспорта
		/// </summary>
		private void ExportButton_Click(object sender, EventArgs e)
		{
			ImportExportCommon(false);
		}

		private void ImportExportCommon(bool AIsImport, bool AIsLoadConfigOnStart = false)
		{
			// Everything depends on the selected node's XML description, so nothing happens
			// without a selection.
			if (TreeView.SelectedNode == null)
				return;

			var ExtensionPath = "";
			// DeleteMissed defaults to true when the load or save element does not set it. A value
			// other than true or false makes bool.Parse throw.
			var DeleteMissed = true;
			var ElementName = "load";
			if (!AIsImport)
			{
				ElementName = "save";
			}
			var Cnt = 0;
			var DataNode = TreeView.SelectedNode.Tag as TDeviceNodeData;
			do
			{
				// The node's XML is searched for a <config> child holding a <load> element
				// (import) or a <save> element (export), matched case-insensitively. That element
				// supplies the extension library path and the DeleteMissed option.
				for (var j = 0; j < DataNode.ParsedElement.XMLNode.ChildNodes.Count; j++)
				{
					var SettingsNode = DataNode.ParsedElement.XMLNode.ChildNodes[j];
					if (SettingsNode.Name.ToLower() == "config")
					{
						for (var k = 0; k < SettingsNode.ChildNodes.Count; k++)
						{
							var LoadNode = SettingsNode.ChildNodes[k];
							if ((LoadNode.Name.ToLower() == ElementName) && (LoadNode.Attributes != null))
							{
								if (LoadNode.Attributes["ExtensionPath"] != null)
								{
									ExtensionPath = LoadNode.Attributes["ExtensionPath"].InnerText;
								}
								if (LoadNode.Attributes["DeleteMissed"] != null)
								{
									DeleteMissed = bool.Parse(LoadNode.Attributes["DeleteMissed"].InnerText);
								}
								break;
							}
						}
					}
				}
				// With a startup configuration pending and no extension found, the selection moves
				// to the top node on start, or to its first child otherwise, and the search
				// repeats. Cnt limits this to two passes.
				if (
					(ExtensionPath == "")
					&& (
						(FNewConfig != "")
						|| (FAllDriversConfig != null)
					   )
				   )
				{
					if (AIsLoadConfigOnStart)
					{
						TreeView.SelectedNode = TreeView.TopNode;
					}
					else
					{
						TreeView.SelectedNode = TreeView.TopNode.FirstNode;
					}
					ShowFrames();
					DataNode = TreeView.SelectedNode.Tag as TDeviceNodeData;
					Cnt++;
				}
			}
			while ((ExtensionPath == "") && (Cnt <= 1) && ((FNewConfig != "") || (FAllDriversConfig != null)));

			if (ExtensionPath != "")
			{
				// A relative ExtensionPath is resolved against the folder of the running assembly,
				// and the file must exist before anything is imported.
				var DllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				if (DllPath != null)
					ExtensionPath = Path.GetFullPath(DllPath + Path.DirectorySeparatorChar + ExtensionPath);
				if (!File.Exists(ExtensionPath))
				{
					MessageBox.Show("Не найдена библиотека расширения конфигуратора \"" + ExtensionPath + "\"",
						"Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
			}

			// Cleared so that a cancelled dialog leaves it empty, which stops the import or the
			// export below.
			FSelectedFilePath = "";

			if ((FNewConfig == "") && (FAllDriversConfig == null))
			{
				try
				{
					// The path chosen in the dialog comes back through SetFilePath into
					// FSelectedFilePath, which the steps below read. The dialog is skipped when a
					// startup configuration is being loaded.
					new TDialogThread(SetFilePath, AIsImport);
				}
				catch (Exception)
				{
					MessageBox.Show("Не найден файл конфигурации", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			}

			if (AIsImport)
			{
				string ConfigText;
				if ((FNewConfig == "") && (FAllDriversConfig == null))
				{
					try
					{
						if (FSelectedFilePath == "")
							return;
						if (!File.Exists(FSelectedFilePath))
						{
							MessageBox.Show("Не найден файл конфигурации", Text, MessageBoxButtons.OK,
								MessageBoxIcon.Warning);
							return;
						}
						// The file is read with Encoding.Default, the system's default text
						// encoding.
						ConfigText = File.ReadAllText(FSelectedFilePath, Encoding.Default);
					}
					catch (Exception)
					{
						MessageBox.Show("Ошибка чтения файла конфигурации", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return;
					}
				}
				else
				{
					ConfigText = FNewConfig;
				}
				// Empty text is refused unless a full-system configuration is supplied, which does
				// not need text.
				if (ConfigText == "" && FAllDriversConfig == null)
				{
					MessageBox.Show("Выбранный файл пустой", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}

				try
				{
					FImportWaitForm = new TImportWaitForm(this, ExtensionPath, ConfigText, FAllDriversConfig, true,
					                                      DeleteMissed);
					
					// Грузим информацию об объектах в дерево
					if (FAllDriversConfig != null)
					{
						// При полной загрузке сохраняем то, что было выбранно ранее
						var SelectedPath = LoadConfigParam(TConst.FocusedNodes + FDrvID);
						// A full-system import reuses the driver's stored focused path to restore
						// the selection. IsTreeChanged then decides whether the data is reported
						// as changed or as current.
						FImportWaitForm.FullSystemImport(SelectedPath);
						
						if (IsTreeChanged())
						{
							OnChangedData();
						}
						else
						{
							OnActualizeData();
						}
					}
					else
					{
						// After a successful import the property grid, the child list, the group
						// lists and the selected node's subtree are all rebuilt from DataNode. The
						// data is then marked changed.
						if (FImportWaitForm.RunImportExport(AIsLoadConfigOnStart))
						{
							var Param = new TDynamicObject(this);

							// Создаем невидимые параметры
							GetParamsData(Param, DataNode);
							// Кидаем на PropertyGrid
							PropertyGrid.SelectedObject = Param;
							PropertyGrid.Site = Param.GetSite();

							// Заполняем список дочерних объектов
							ShowChildOnRightFrame();
							// Заполняем список доступных объектов для групп
							FillAllGroups(DataNode);

							// Импортируем конфигурацию дочерних
							UpdateChildsFromSelectedNode();

							// Так как изменения были - изменили кнопку записи файла в контроллер
							OnChangedData();
						}
					}
				}
				catch (Exception Ex)
				{
					// Any exception from the extension library is logged with the driver ID and
					// shown to the user, and the form stays open.
					TLogCommonFunc.ErrorMes(
						"Ошибка в библиотеке расширения конфигуратора с ID=" + FDrvID + ": " + Ex.Message);
					MessageBox.Show("Ошибка в библиотеке расширения конфигуратора с ID=" + FDrvID, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			else
			{
				if (FSelectedFilePath == "")
					return;
				try
				{
					// For export the chosen file path is passed where the import passes the
					// configuration text.
					FImportWaitForm = new TImportWaitForm(this, ExtensionPath, FSelectedFilePath, null, false, false);
					FImportWaitForm.RunImportExport(false);
				}
				catch (Exception Ex)
				{
					TLogCommonFunc.ErrorMes(
						"Ошибка в библиотеке расширения конфигуратора с ID=" + FDrvID + ": " + Ex.Message);
					MessageBox.Show("Ошибка в библиотеке расширения конфигуратора с ID=" + FDrvID, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}

		}
		#endregion

    }
	#endregion
}
