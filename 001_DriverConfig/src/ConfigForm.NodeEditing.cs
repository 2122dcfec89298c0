/*
 * Handles editing of the device tree and its property grid: adding and deleting nodes, saving,
 * reverting, closing and validating edited parameters. Adding goes through MultipleAddForm;
 * deleting and saving run modally inside TWaitForm under a TLongOperationID. Unsaved work is
 * tracked by IsChanged flags on the TDeviceNodeData tree in FTree, which decide whether closing
 * asks to save. A failed check in PropertyGrid_PropertyValueChanged stores the edited grid item in
 * FFocusLockedProperty. CheckParamOnError then locks the tree, tool strip and other tabs until the
 * value is fixed or SetOldValueParam puts the stored value back. Device-reference parameters are
 * kept in FParamAsNodeList until SaveAllParamsAsNodes writes their SDN values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;


namespace DriverConfig
{
  public sealed partial class ConfigForm : Form, IExtConfigAsyncCallback
  {
    /// <summary>
    /// Returns true as soon as one direct child is neither a default node nor lacking the
    /// add/delete flag, so at least one child is user-deletable. Only the first level is inspected.
    /// A device with no children gives false.
    /// </summary>
    private static Boolean IsChildDeleting(TDeviceNodeData ADeviceNodeData)
    {
      Boolean result = false;
      for (int i = 0; i < ADeviceNodeData.Count; i++)
      {
        if (!ADeviceNodeData[i].ParsedElement.IsDefaultNode && ADeviceNodeData[i].ParsedElement.IsAddDel)
        {
          result = true;
          break;
        }
      }
      return result;
    }

    /// <summary>
    /// The sender's Tag must hold a TAddingElementFromMenu with the XML node to add and its maximum
    /// count. A ToolStripButton and any other ToolStripItem are cast separately but read the same
    /// Tag. A Tag of another type throws InvalidCastException.
    /// </summary>
    private void AddNodeClick(object sender, EventArgs e)
    {
      TAddingElementFromMenu addingElement;
      ToolStripButton item = sender as ToolStripButton;
      if (item != null)
      {
        addingElement = (TAddingElementFromMenu)(item.Tag);
      }
      else
      {
        addingElement = (TAddingElementFromMenu)(((ToolStripItem)(sender)).Tag);
      }
      ShowMultipleAddForm(addingElement.Node, addingElement.MaxCount);
    }

    /// <summary>
    /// Shows the ContextMenu stored in the button's Tag just below the tool strip, aligned with its
    /// left edge.
    /// </summary>
    private void AddNodesClick(object sender, EventArgs e)
    {
      ((ContextMenu)((sender as ToolStripButton).Tag)).Show(ToolStrip, new Point(ToolStrip.Left, ToolStrip.Top + ToolStrip.Height));
    }

    /// <summary>
    /// Same as AddNodeClick but for classic MenuItem senders coming from that context menu, with a
    /// fallback to a ToolStripItem Tag.
    /// </summary>
    private void AddNodeClickFromMenu(object sender, EventArgs e)
    {
      TAddingElementFromMenu addingElement;
      MenuItem item = sender as MenuItem;
      if (item != null)
      {
        addingElement = (TAddingElementFromMenu)(item.Tag);
      }
      else
      {
        addingElement = (TAddingElementFromMenu)((sender as ToolStripItem).Tag);
      }
      ShowMultipleAddForm(addingElement.Node, addingElement.MaxCount);
    }

    /// <summary>
    /// Depth-first walk over the given nodes and all their descendants. Every param whose XML node
    /// has IsRequired set to true must have a non-empty Value. The first empty required param at
    /// any depth returns false. An empty collection gives true.
    /// </summary>
    private Boolean AllNodesParamRequiredOK(TreeNodeCollection ANodes)
    {
      Boolean required;
      List<TParam> nodeParams;
      for (int i = 0; i < ANodes.Count; i++)
      {
        nodeParams = ((TDeviceNodeData)(ANodes[i].Tag)).Params;
        for (int j = 0; j < nodeParams.Count; j++)
        {
          required = false;
          if ((nodeParams[j].XMLNode != null) && (nodeParams[j].XMLNode.Attributes != null) && (nodeParams[j].XMLNode.Attributes["IsRequired"] != null))
          {
            // Boolean.Parse accepts "true" or "false" in any case, but any other attribute text
            // throws FormatException.
            required = Boolean.Parse(nodeParams[j].XMLNode.Attributes["IsRequired"].Value.ToLower());
          }
          if ((required) && (nodeParams[j].Value == ""))
          {
            return false;
          }
        }
        if (!AllNodesParamRequiredOK(ANodes[i].Nodes))
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Modal dialog that gets this form, the XML node describing what to add and the maximum count,
    /// and blocks until it is closed.
    /// </summary>
    private void ShowMultipleAddForm(XmlNode ANode, int AMaxCount)
    {
      new MultipleAddForm()
      {
        MainForm = this,
        Node = ANode,
        MaxCount = AMaxCount
      }.ShowDialog();
    }

    /// <summary>
    /// Expands only the first two levels, each root and each of its direct children. Deeper nodes
    /// keep their current state.
    /// </summary>
    public void ExpandNodes()
    {
      for (int i = 0; i < TreeView.Nodes.Count; i++)
      {
        TreeView.Nodes[i].Expand();
        for (int j = 0; j < TreeView.Nodes[i].Nodes.Count; j++)
        {
          TreeView.Nodes[i].Nodes[j].Expand();
        }
      }
    }

    /// <summary>
    /// Picks one of two confirmations. If the selected device has at least one deletable child, the
    /// question covers all of its contents and the Delete operation gets true. Otherwise the
    /// question covers the node itself and the operation gets false. Nothing happens without a
    /// selection.
    /// </summary>
    private void DelNodesButton_Click(object sender, EventArgs e)
    {
      if (TreeView.SelectedNode != null)
      {
        TDeviceNodeData device = TreeView.SelectedNode.Tag as TDeviceNodeData;
        if ((device.Count > 0) && IsChildDeleting(device))
        {
          if (MessageBox.Show("Удалить всё содержимое \"" + TreeView.SelectedNode.Text + "\"?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes)
          {
            new TWaitForm(this, TLongOperationID.Delete, new object[] { true }).ShowDialog();
          }
        }
        else if (MessageBox.Show("Удалить \"" + TreeView.SelectedNode.Text + "\"?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes)
        {
          new TWaitForm(this, TLongOperationID.Delete, new object[] { false }).ShowDialog();
        }
      }
    }

    private void SaveAllButton_Click(object sender, EventArgs e)
    {
      SaveAllWithResult();
    }

    /// <summary>
    /// Returns false only when required params are empty and the user answers No. Otherwise it runs
    /// the save modally and returns true. ClosingForm uses this result to decide whether the form
    /// may close.
    /// </summary>
    private Boolean SaveAllWithResult()
    {
      if (!AllNodesParamRequiredOK(TreeView.Nodes))
      {
        if (MessageBox.Show("В конфигурации присутствуют обязательные, но незаполненные параметры устройств. Рекомендуется исправить конфигурацию во избежание некорректной работы драйвера." + Environment.NewLine + "Всё равно сохранить?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.No)
        {
          return false;
        }
      }
      // The core, the root list and the pending device-reference list are passed to the Save
      // operation in this order.
      new TWaitForm(this, TLongOperationID.Save, new object[] { FCore, FTree, FParamAsNodeList }).ShowDialog();
      return true;
    }

    /// <summary>
    /// Resolves pending device-reference params whose value is still "-1". Each takes the SDN of
    /// the device it points to, and its owner gets its XML params rewritten and is marked changed.
    /// Each distinct driver is saved once through the device manager. Example: two "-1" params on
    /// devices under one driver add that driver once, so SaveSubDevice runs once.
    /// </summary>
    public void SaveAllParamsAsNodes()
    {
      List<TDeviceNodeData> changedDrivers = new List<TDeviceNodeData>();
      for (int i = 0; i < FParamAsNodeList.Count; i++)
      {
        if (FParamAsNodeList[i].Param.Value == "-1")
        {
          // The referenced node's BSubDevice supplies the SDN that replaces "-1".
          FParamAsNodeList[i].Param.Value = FParamAsNodeList[i].ValueNode.BSubDevice.SDN.ToString();
          FParamAsNodeList[i].Node.SaveXMLParams();
          FParamAsNodeList[i].Node.IsChanged = true;
          if (!changedDrivers.Contains(FParamAsNodeList[i].Node.Driver))
          {
            changedDrivers.Add(FParamAsNodeList[i].Node.Driver);
          }
        }
      }
      // The whole list is emptied, including entries that were not "-1", so no reference stays
      // tracked after a save.
      FParamAsNodeList.Clear();
      for (int i = 0; i < changedDrivers.Count; i++)
      {
        FCore.DeviceManager.SaveSubDevice(changedDrivers[i].BSubDevice);
      }
      // Clearing the flags last makes IsTreeChanged report false afterwards, so closing no longer
      // prompts.
      for (int i = 0; i < FTree.Count; i++)
      {
        SetUnchangedToDeviceWithChilds(FTree[i]);
      }
    }

    /// <summary>
    /// Visits descendants only, never the passed node itself, and writes XML params for each
    /// changed one. Recursion also goes through unchanged nodes, so changed grandchildren are still
    /// saved.
    /// </summary>
    public void RecurseSaveParams(TDeviceNodeData ADeviceNodeData)
    {
      for (int i = 0; i < ADeviceNodeData.Count; i++)
      {
        if (ADeviceNodeData[i].IsChanged)
        {
          ADeviceNodeData[i].SaveXMLParams();
        }
        RecurseSaveParams(ADeviceNodeData[i]);
      }
    }

    /// <summary>
    /// Same traversal as RecurseSaveParams, but it saves groups. The starting node itself is
    /// skipped.
    /// </summary>
    public void RecurseSaveGroups(TDeviceNodeData ADeviceNodeData)
    {
      for (int i = 0; i < ADeviceNodeData.Count; i++)
      {
        if (ADeviceNodeData[i].IsChanged)
        {
          ADeviceNodeData[i].SaveGroups();
        }
        RecurseSaveGroups(ADeviceNodeData[i]);
      }
    }

    /// <summary>
    /// Clears IsChanged on the node and then on every descendant, pre-order.
    /// </summary>
    public void SetUnchangedToDeviceWithChilds(TDeviceNodeData ADeviceNodeData)
    {
      ADeviceNodeData.IsChanged = false;
      for (int i = 0; i < ADeviceNodeData.Count; i++)
      {
        SetUnchangedToDeviceWithChilds(ADeviceNodeData[i]);
      }
    }

    private void ReloadButton_Click(object sender, EventArgs e)
    {
      // Button2, No, is the default, so pressing Enter does not discard edits.
      if (MessageBox.Show("Вы уверены, что хотите отменить все изменения?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes)
      {
        RollbackAll();
      }
    }

    /// <summary>
    /// Expands the selected subtree, or the entire tree when nothing is selected.
    /// </summary>
    private void ExpandButton_Click(object sender, EventArgs e)
    {
      if (TreeView.SelectedNode != null)
      {
        TreeView.SelectedNode.ExpandAll();
      }
      else
      {
        TreeView.ExpandAll();
      }
    }

    /// <summary>
    /// Collapses only the selected node. Without a selection nothing happens, unlike the expand
    /// button.
    /// </summary>
    private void CollapseButton_Click(object sender, EventArgs e)
    {
      if (TreeView.SelectedNode != null)
      {
        TreeView.SelectedNode.Collapse();
      }
    }

    private void CloseButton_Click(object sender, EventArgs e)
    {
      Close();
    }

    /// <summary>
    /// Returns whether the form may close. With no unsaved changes it closes silently. Yes saves
    /// and closes unless the save is declined. No falls through to the final return and closes
    /// without saving. Cancel keeps the form open.
    /// </summary>
    private Boolean ClosingForm()
    {
      if (IsTreeChanged())
      {
        switch (MessageBox.Show("Сохранить изменения в конфигураторе перед выходом?", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
        {
          case System.Windows.Forms.DialogResult.Yes:
            {
              return SaveAllWithResult();
            }
          case System.Windows.Forms.DialogResult.Cancel:
            {
              return false;
            }
        }
      }
      return true;
    }

    /// <summary>
    /// Selects the clicked node, whichever button was used, and attaches the shared context menu to
    /// it. Menu commands therefore act on the node under the mouse, not the previous selection.
    /// </summary>
    private void TreeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
    {
      TreeView.SelectedNode = e.Node;
      TreeView.SelectedNode.ContextMenuStrip = TreeContextMenu;
    }

    /// <summary>
    /// True if the node or any descendant is flagged changed. The search stops at the first hit.
    /// </summary>
    public Boolean IsNodeChangeExists(TDeviceNodeData ANode)
    {
      Boolean isChanged = ANode.IsChanged;
      if (!isChanged)
      {
        for (int i = 0; i < ANode.Count; i++)
        {
          isChanged = IsNodeChangeExists(ANode[i]);
          if (isChanged)
          {
            break;
          }
        }
      }
      return isChanged;
    }

    /// <summary>
    /// A null tree, for example before loading, counts as unchanged.
    /// </summary>
    private Boolean IsTreeChanged()
    {
      if (FTree != null)
      {
        for (int i = 0; i < FTree.Count; i++)
        {
          if (IsNodeChangeExists(FTree[i]))
          {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Enables save and reload after an edit. OnActualizeData below disables them again.
    /// </summary>
    public void OnChangedData()
    {
      SaveAllButton.Enabled = true;
      ReloadButton.Enabled = true;
    }

    public void OnActualizeData()
    {
      SaveAllButton.Enabled = false;
      ReloadButton.Enabled = false;
    }

    /// <summary>
    /// Copies the hovered button's tooltip to the status bar. Any sender that is not a
    /// ToolStripButton is cast as a ToolStripSplitButton.
    /// </summary>
    private void ToolStrip_ShowHint(object sender, EventArgs e)
    {
      ToolStripButton button = sender as ToolStripButton;
      if (button != null)
      {
        StatusLabel.Text = button.ToolTipText;
      }
      else
      {
        StatusLabel.Text = ((ToolStripSplitButton)(sender)).ToolTipText;
      }
    }

    private void TreeView_NodeMouseHover(object sender, TreeNodeMouseHoverEventArgs e)
    {
      // Every tree node Tag is read as TDeviceNodeData to show its description.
      StatusLabel.Text = (e.Node.Tag as TDeviceNodeData).Description;
    }

    private void HideHint(object sender, EventArgs e)
    {
      StatusLabel.Text = String.Empty;
    }

    /// <summary>
    /// The device type number is also used as the image index, so type values and image list order
    /// must match. It updates the node data, the parsed element, both tree icons and the sub-device
    /// when one exists.
    /// </summary>
    private void ChangeDevType(Int32 ADevType)
    {
      if (TreeView.SelectedNode != null)
      {
        TDeviceNodeData device = (TDeviceNodeData)(TreeView.SelectedNode.Tag);
        device.DevType = ADevType;
        device.ParsedElement.DevType = ADevType;
        device.ParsedElement.IconIndex = ADevType;
        TreeView.SelectedNode.ImageIndex = ADevType;
        TreeView.SelectedNode.SelectedImageIndex = ADevType;
        if (device.BSubDevice != null)
        {
          device.BSubDevice.DevType = ADevType;
        }
      }
    }

    /// <summary>
    /// Climbs from the selected grid item to the root, then searches two levels, categories and
    /// their properties, for a descriptor named AID. Returns null with no selection or no match.
    /// Items nested deeper than a category's properties are not searched.
    /// </summary>
    private GridItem FindParamByNameInGrid(String AID)
    {
      GridItem result = PropertyGrid.SelectedGridItem;
      if (result != null)
      {
        while (result.Parent != null)
        {
          result = result.Parent;
        }
        foreach (GridItem categoryItem in result.GridItems)
        {
          foreach (GridItem propertyItem in categoryItem.GridItems)
          {
            if (propertyItem.PropertyDescriptor.Name == AID)
            {
              return propertyItem;
            }
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Writes the new address to the node and, if present, its sub-device. It then refreshes the
    /// values that depend on the address: the Name editor's default is recomputed and every Calc
    /// editor in the grid gets the address as its default.
    /// </summary>
    private void ChangeAddr(Int32 AAddr)
    {
      if (TreeView.SelectedNode != null)
      {
        TDeviceNodeData device = (TDeviceNodeData)(TreeView.SelectedNode.Tag);
        device.Addr = AAddr;
        if (device.BSubDevice != null)
        {
          device.BSubDevice.Address = AAddr;
        }
        GridItem itemName = FindParamByNameInGrid("Name");
        if (itemName != null)
        {
          for (int i = 0; i < itemName.PropertyDescriptor.Attributes.Count; i++)
          {
            if (itemName.PropertyDescriptor.Attributes[i].TypeId == typeof(TEditorTypeAttribute))
            {
              ((TEditorTypeAttribute)(itemName.PropertyDescriptor.Attributes[i])).DefaultValue = ((TDeviceNodeData)(TreeView.SelectedNode.Tag)).GetDefaultName("", false);
              break;
            }
          }
        }
        // UpdateCalc starts from the grid root so that every item in the grid is visited.
        GridItem item = PropertyGrid.SelectedGridItem;
        if (item != null)
        {
          while (item.Parent != null) item = item.Parent;
        }
        UpdateCalc(item, AAddr);
      }
    }

    /// <summary>
    /// Main check for an edited grid value. It builds or looks up the TParam and rejects duplicates
    /// among siblings, for the address and for IsUnique params. It then checks the syntax of int,
    /// float, file and dir values, followed by length or range limits. Any failure stores the
    /// edited item in FFocusLockedProperty. The value is written into the param, and the device
    /// marked changed, only when no check failed. Conditional visibility rules force the grid to be
    /// rebuilt.
    /// </summary>
    private void PropertyGrid_PropertyValueChanged(Object AObject, PropertyValueChangedEventArgs e)
    {
      String controlText;
      Boolean isNeedResetGrid = false;
      Int32 controlInt;
      Single controlFloat;
      int intValue;
      Int32 max;
      Int32 min;
      if (TreeView.SelectedNode != null)
      {
        // Every edit starts unlocked, so a new attempt on any property clears an earlier error
        // first.
        FFocusLockedProperty = null;
        TDeviceNodeData device = (TDeviceNodeData)(TreeView.SelectedNode.Tag);
        TParam param;
        // Device type and address have no stored TParam to look up, so a fresh one is built for
        // each edit.
        if (e.ChangedItem.PropertyDescriptor.Name == "Тип устройства")
        {
          param = new TParam("DevType", "", "Тип устройства");
        }
        else if (e.ChangedItem.PropertyDescriptor.Name == "Address")
        {
          param = new TParam("Address", "", "Адрес");
          String addressChange = "false";
          if ((device.ParsedElement.XMLNode != null) && (device.ParsedElement.XMLNode.Attributes != null) && (device.ParsedElement.XMLNode.Attributes["AddressChange"] != null))
          {
            addressChange = device.ParsedElement.XMLNode.Attributes["AddressChange"].Value;
          }
          // With AddressChange set to "int" and no MinAddr or MaxAddr, the range is 1..99, so
          // entering 150 locks the property. Int32.Parse throws on non-numeric text.
          if ((param.ID == "Address") && (addressChange == "int"))
          {
            Int32 minAddr = 1;
            Int32 maxAddr = 99;
            if ((device.ParsedElement.XMLNode != null) && (device.ParsedElement.XMLNode.Attributes != null))
            {
              if (device.ParsedElement.XMLNode.Attributes["MinAddr"] != null)
              {
                minAddr = Int32.Parse(device.ParsedElement.XMLNode.Attributes["MinAddr"].Value);
              }
              if (device.ParsedElement.XMLNode.Attributes["MaxAddr"] != null)
              {
                maxAddr = Int32.Parse(device.ParsedElement.XMLNode.Attributes["MaxAddr"].Value);
              }
            }
            Int32 addrValue = Int32.Parse(e.ChangedItem.Value.ToString());
            if ((addrValue > maxAddr) || (addrValue < minAddr))
            {
              FFocusLockedProperty = PropertyGrid.SelectedGridItem;
            }
          }
          // A sibling under the same parent with the same address, compared as text, is an
          // immediate error. This check runs whatever AddressChange says, and it returns before
          // anything is stored.
          foreach (TDeviceNodeData itemSibling in device.Parent)
          {
            if ((itemSibling != device) && (itemSibling.Addr.ToString() == e.ChangedItem.Value.ToString()))
            {
              FFocusLockedProperty = PropertyGrid.SelectedGridItem;
              CheckParamOnError(false);
              return;
            }
          }
        }
        else
        {
          param = GetParamByID(e.ChangedItem.PropertyDescriptor.Name);
        }
        // A param whose IsUnique is "true" in any case must differ from the param with the same ID
        // on every sibling. A match locks the property and returns before anything is written.
        if ((param != null) && (param.XMLNode != null) && (param.XMLNode.Attributes["IsUnique"] != null) && (param.XMLNode.Attributes["IsUnique"].Value.ToLower() == "true"))
        {
          foreach (TDeviceNodeData itemSibling in device.Parent)
          {
            if (itemSibling != device)
            {
              foreach (TParam itemParam in itemSibling.Params)
              {
                if ((itemParam.ID == param.ID) && (itemParam.Value == e.ChangedItem.Value.ToString()))
                {
                  FFocusLockedProperty = PropertyGrid.SelectedGridItem;
                  CheckParamOnError(false);
                  return;
                }
              }
            }
          }
        }
        // Continues when the new text differs from at least one of the stored value, the device
        // name or the node text, or when the value is a device list.
        if ((param != null) && ((e.ChangedItem.Value.ToString() != param.Value) || (e.ChangedItem.Value.ToString() != device.Name) || (e.ChangedItem.Value.ToString() != TreeView.SelectedNode.Text)) || (e.ChangedItem.Value is List<TDeviceNodeData>))
        {
          // The type defaults to "string" when the XML node has no Type attribute.
          String type = "string";
          if ((param.XMLNode != null) && (param.XMLNode.Attributes != null) && (param.XMLNode.Attributes["Type"] != null))
          {
            type = param.XMLNode.Attributes["Type"].Value.ToLower();
          }
          switch (type)
          {
            case "int":
              {
                if (!Int32.TryParse(e.ChangedItem.Value.ToString(), out controlInt))
                {
                  FFocusLockedProperty = PropertyGrid.SelectedGridItem;
                }
                break;
              }
            case "float":
              {
                if (!Single.TryParse(e.ChangedItem.Value.ToString(), out controlFloat))
                {
                  FFocusLockedProperty = PropertyGrid.SelectedGridItem;
                }
                break;
              }
            // An empty path is allowed, and a non-empty path must exist. Illegal path characters
            // raise ArgumentException, which also counts as a failure.
            case "filepath":
              {
                controlText = e.ChangedItem.Value.ToString();
                if (controlText.Length > 0)
                {
                  try
                  {
                    if (!File.Exists(controlText))
                    {
                      FFocusLockedProperty = PropertyGrid.SelectedGridItem;
                    }
                  }
                  catch (ArgumentException)
                  {
                    FFocusLockedProperty = PropertyGrid.SelectedGridItem;
                  }
                }
                break;
              }
            case "dirpath":
              {
                controlText = e.ChangedItem.Value.ToString();
                if (controlText.Length > 0)
                {
                  // A trailing separator is added before the existence check, for example
                  // "C:\data" becomes "C:\data\" on Windows.
                  if (controlText[controlText.Length - 1] != Path.DirectorySeparatorChar)
                  {
                    controlText = controlText + Path.DirectorySeparatorChar;
                  }
                  try
                  {
                    if (!Directory.Exists(controlText))
                    {
                      FFocusLockedProperty = PropertyGrid.SelectedGridItem;
                    }
                  }
                  catch (ArgumentException)
                  {
                    FFocusLockedProperty = PropertyGrid.SelectedGridItem;
                  }
                }
                break;
              }
          }
          // Range checks run only when the syntax checks passed, so the Parse calls below see
          // valid numbers.
          if (FFocusLockedProperty == null)
          {
            switch (type)
            {
              case "string":
              case "pass":
              case "filepath":
              case "dirpath":
              case "calc":
                {
                  // For text-like types the limits apply to the length. Min defaults to 0 but
                  // becomes 1 for a required param with no positive Min, so an empty required
                  // value fails. Max defaults to 255 and is raised to at least 1. Example: Max="0"
                  // with IsRequired="true" gives min 1 and max 1, so only one-character values
                  // pass.
                  min = 0;
                  if ((param.XMLNode != null) && (param.XMLNode.Attributes != null))
                  {
                    if (param.XMLNode.Attributes["Min"] != null)
                    {
                      Int32.TryParse(param.XMLNode.Attributes["Min"].Value, out min);
                    }
                    if ((min == 0) && (param.XMLNode.Attributes["IsRequired"] != null) && (param.XMLNode.Attributes["IsRequired"].Value.ToLower() == "true"))
                    {
                      min = 1;
                    }
                  }
                  max = 255;
                  if ((param.XMLNode != null) && (param.XMLNode.Attributes != null) && (param.XMLNode.Attributes["Max"] != null))
                  {
                    Int32.TryParse(param.XMLNode.Attributes["Max"].Value, out max);
                  }
                  if (max < 1)
                  {
                    max = 1;
                  }
                  controlInt = e.ChangedItem.Value.ToString().Length;
                  if (type == "pass")
                  {
                    // Password values are measured after decryption, so the limits apply to the
                    // length of the plain text.
                    controlInt = BastionCommonConst.TEncryptorDecryptor.Decrypt(e.ChangedItem.Value.ToString(), null).Length;
                  }
                  if ((controlInt > max) || (controlInt < min))
                  {
                    FFocusLockedProperty = PropertyGrid.SelectedGridItem;
                  }
                  break;
                }
              // The int range defaults to 0..99 unless Min or Max is given. TryParse leaves 0 when
              // an attribute is not a number.
              case "int":
                {
                  min = 0;
                  if ((param.XMLNode != null) && (param.XMLNode.Attributes != null) && (param.XMLNode.Attributes["Min"] != null))
                  {
                    Int32.TryParse(param.XMLNode.Attributes["Min"].Value, out min);
                  }
                  max = 99;
                  if ((param.XMLNode != null) && (param.XMLNode.Attributes != null) && (param.XMLNode.Attributes["Max"] != null))
                  {
                    Int32.TryParse(param.XMLNode.Attributes["Max"].Value, out max);
                  }
                  intValue = Int32.Parse(e.ChangedItem.Value.ToString());
                  if ((intValue > max) || (intValue < min))
                  {
                    FFocusLockedProperty = PropertyGrid.SelectedGridItem;
                  }
                  break;
                }
              case "float":
                {
                  // Float limits default to 0..99 and are parsed with the current culture, so the
                  // attributes must use the local decimal separator.
                  Single minFloat = 0;
                  if ((param.XMLNode != null) && (param.XMLNode.Attributes != null) && (param.XMLNode.Attributes["Min"] != null))
                  {
                    Single.TryParse(param.XMLNode.Attributes["Min"].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out minFloat);
                  }
                  Single maxFloat = 99;
                  if ((param.XMLNode != null) && (param.XMLNode.Attributes != null) && (param.XMLNode.Attributes["Max"] != null))
                  {
                    Single.TryParse(param.XMLNode.Attributes["Max"].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out maxFloat);
                  }
                  // The edited float is also parsed with the current culture.
                  Single floatValue = Single.Parse(e.ChangedItem.Value.ToString());
                  if ((floatValue > maxFloat) || (floatValue < minFloat))
                  {
                    FFocusLockedProperty = PropertyGrid.SelectedGridItem;
                  }
                  break;
                }
            }
          }
          // Name may arrive as a string or as a list whose first element is used, and it is cut to
          // 255 characters. An empty name is refused by writing the old value back into the grid
          // object, which leaves the node text as it was.
          if (param.ID == "Name")
          {
            controlText = e.ChangedItem.Value.ToString();
            if (!(e.ChangedItem.Value.GetType().Name == "String"))
            {
              controlText = ((List<String>)e.ChangedItem.Value)[0];
            }
            if (controlText.Length > 255)
            {
              controlText = controlText.Remove(255);
            }
            if (controlText != "")
            {
              TreeView.SelectedNode.Text = controlText;
            }
            else
            {
              ((TDynamicObject)PropertyGrid.SelectedObject)["Name"] = e.OldValue.ToString();
            }
          }
          // Проверка параметров на видимость
          foreach (TParam itemParam in device.Params)
          {
            // A non-boolean rule such as "mode=1;2" splits into "mode" and "1;2". It means
            // visibility depends on other values, so any edit requires the grid to be rebuilt.
            String visibleText = itemParam.XMLNode?.Attributes?["IsVisible"]?.Value.ToLower();
            Boolean isVisible;
            if (!String.IsNullOrEmpty(visibleText) && !Boolean.TryParse(visibleText, out isVisible))
            {
              String[] ruleParts = visibleText.Split(new Char[] { '=' });
              if ((ruleParts[0] != "") && (ruleParts[1] != ""))
              {
                isNeedResetGrid = true;
                break;
              }
            }
          }
          // Commit stage, reached only when no check locked the property.
          if (FFocusLockedProperty == null)
          {
            if (param.ID == "DevType")
            {
              // DevType arrives as a one-element list of type names, which is converted to the
              // numeric type.
              ChangeDevType(TConst.GetDevTypeByName(((List<String>)e.ChangedItem.Value)[0]));
            }
            else if (param.ID == "Address")
            {
              // Address may arrive as text or as a one-element list of strings.
              if (e.ChangedItem.Value.GetType().Name == "String")
              {
                controlInt = Int32.Parse(e.ChangedItem.Value.ToString());
              }
              else
              {
                controlInt = Int32.Parse(((List<String>)e.ChangedItem.Value)[0]);
              }
              ChangeAddr(controlInt);
            }
            else if (param.XMLNode.Attributes != null && param.XMLNode.Attributes["Type"] != null)
            {
              if (param.XMLNode.Attributes["Type"].Value.ToLower() == "list")
              {
                // For list types the first selected item is stored.
                param.Value = ((List<String>)e.ChangedItem.Value)[0];
              }
              else if (param.XMLNode.Attributes["Type"].Value.ToLower() == "devicelist")
              {
                // Device-list params store the SDN of the chosen device's sub-device, or "0" if it
                // has none. The pair is also kept in FParamAsNodeList, one entry per device and
                // param updated in place, for SaveAllParamsAsNodes to revisit.
                TDeviceNodeData childNode = ((List<TDeviceNodeData>)e.ChangedItem.Value)[0];
                if (childNode.BSubDevice == null)
                {
                  param.Value = "0";
                }
                else
                {
                  param.Value = childNode.BSubDevice.SDN.ToString();
                }
                var isTracked = false;
                for (int i = 0; i < FParamAsNodeList.Count; i++)
                {
                  if ((FParamAsNodeList[i].Node == device) && (FParamAsNodeList[i].Param == param))
                  {
                    FParamAsNodeList[i].ValueNode = childNode;
                    isTracked = true;
                    break;
                  }
                }
                if (!isTracked)
                {
                  FParamAsNodeList.Add(new TParamAsNode(device, param, childNode));
                }
              }
              else if (param.XMLNode.Attributes["Type"].Value.ToLower() == "float")
              {
                // Floats are stored with a comma in any culture, so "2.5" typed in a culture using
                // "." is saved as "2,5".
                param.Value = e.ChangedItem.Value.ToString().Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ",");
              }
              else
              {
                param.Value = e.ChangedItem.Value.ToString();
              }
            }
            device.IsChanged = true;
            // A rename is copied to the device name, the sub-device name and the param value.
            if ((param.ID == "Name") && (device.Name != TreeView.SelectedNode.Text))
            {
              device.Name = TreeView.SelectedNode.Text;
              device.BSubDevice.Name = device.Name;
              param.Value = device.Name;
            }
            OnChangedData();
          }
        }
        // Параметры перечитываются
        if (isNeedResetGrid)
        {
          // A new grid object is filled from the device so that visibility rules are evaluated
          // against the new values. The lock is dropped because the old grid item no longer
          // belongs to the grid.
          TDynamicObject gridObject = new TDynamicObject(this);
          GetParamsData(gridObject, device);
          PropertyGrid.SelectedObject = gridObject;
          PropertyGrid.Site = gridObject.GetSite();
          FFocusLockedProperty = null;
        }
      }
      // Runs on every path that reaches the end, including no selection, to refresh error icons
      // and the lock state.
      CheckParamOnError(false);
    }

    /// <summary>
    /// Applies FFocusLockedProperty to the UI. With a lock, the faulty item gets the error icon
    /// and, when asked, the selection is forced back to it. Without a lock, the error icon on the
    /// current item is cleared. The tree, tool strip and every tab except ParamsTabPage are enabled
    /// only when nothing is locked, so the user must fix or revert the value before moving
    /// elsewhere.
    /// </summary>
    private void CheckParamOnError(Boolean AIsNeedChangeFocus)
    {
      if (FFocusLockedProperty != null)
      {
        if (AIsNeedChangeFocus)
        {
          // Detaching keeps the SelectedGridItem assignment from calling this method again through
          // PropertyGrid_SelectedGridItemChanged.
          PropertyGrid.SelectedGridItemChanged -= PropertyGrid_SelectedGridItemChanged;
          PropertyGrid.SelectedGridItem.Expanded = true;
          PropertyGrid.SelectedGridItem = FFocusLockedProperty;
          PropertyGrid.SelectedGridItem.Select();
          PropertyGrid.Select();
        }
        ((TDynamicObject)(PropertyGrid.SelectedObject)).ShowErrorIcon(FFocusLockedProperty, true);
        if (AIsNeedChangeFocus)
        {
          PropertyGrid.SelectedGridItemChanged += PropertyGrid_SelectedGridItemChanged;
        }
      }
      else
      {
        ((TDynamicObject)(PropertyGrid.SelectedObject)).ShowErrorIcon(PropertyGrid.SelectedGridItem, false);
      }
      // Mono's Refresh rebuilds the grid items and selects the first, so the selected one is
      // found again by its name and put back with the handler detached.
      String selectedID = PropertyGrid.SelectedGridItem?.PropertyDescriptor?.Name;
      PropertyGrid.SelectedGridItemChanged -= PropertyGrid_SelectedGridItemChanged;
      PropertyGrid.Refresh();
      GridItem selected = FindParamByNameInGrid(selectedID);
      if (selected != null)
      {
        PropertyGrid.SelectedGridItem = selected;
      }
      PropertyGrid.SelectedGridItemChanged += PropertyGrid_SelectedGridItemChanged;
      TreeView.Enabled = (FFocusLockedProperty == null);
      ToolStrip.Enabled = (FFocusLockedProperty == null);
      CopyParamEnable();
      for (int i = 0; i < TabControl.TabCount; i++)
      {
        if (TabControl.TabPages[i].Name != "ParamsTabPage")
        {
          TabControl.TabPages[i].Enabled = (FFocusLockedProperty == null);
        }
      }
    }

    /// <summary>
    /// Puts the locked property back to the value last stored in its param, re-applies the address
    /// if that was the property, and restores the node text from the device name. It then clears
    /// the lock and refreshes. FFocusLockedProperty must be set and a node selected before this
    /// call.
    /// </summary>
    public void SetOldValueParam()
    {
      TParam oldParam = GetParamByID(FFocusLockedProperty.PropertyDescriptor.Name);
      TDeviceNodeData device = (TDeviceNodeData)(TreeView.SelectedNode.Tag);
      if ((oldParam != null) && (device != null))
      {
        // Reverses the comma storage of floats. "2,5" is shown as "2.5" in a culture using ".".
        // Other values are put back as stored.
        FFocusLockedProperty.PropertyDescriptor.SetValue(FFocusLockedProperty, oldParam.XMLNode?.Attributes?["Type"]?.Value.ToLower() == "float" ? oldParam.Value.Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) : oldParam.Value);
        if (oldParam.ID == "Address")
        {
          // ChangeAddr runs again so the Name and Calc defaults match the restored address.
          ChangeAddr(Int32.Parse(oldParam.Value));
        }
        TreeView.SelectedNode.Text = device.Name;
        FFocusLockedProperty = null;
        CheckParamOnError(false);
      }
    }

    /// <summary>
    /// Defaults to the selected node's device. If no device is given and no node is selected,
    /// ADevice stays null.
    /// </summary>
    private TParam GetParamByID(String AParamID, TDeviceNodeData ADevice = null)
    {
      if ((ADevice == null) && (TreeView.SelectedNode != null))
      {
        ADevice = (TDeviceNodeData)(TreeView.SelectedNode.Tag);
      }
      return ADevice.GetParamByID(AParamID);
    }

    /// <summary>
    /// Every selection change in the grid re-checks the lock and, if locked, moves the selection
    /// back to the faulty item.
    /// </summary>
    private void PropertyGrid_SelectedGridItemChanged(object sender, SelectedGridItemChangedEventArgs e)
    {
      CheckParamOnError(true);
    }

    /// <summary>
    /// Recurses over the whole grid item subtree. Items without a descriptor are skipped, but their
    /// children are still visited. Every Calc editor attribute gets the address as text.
    /// </summary>
    private void UpdateCalc(GridItem AGridItem, Int32 AAddr)
    {
      if (AGridItem.PropertyDescriptor != null)
      {
        for (int i = 0; i < AGridItem.PropertyDescriptor.Attributes.Count; i++)
        {
          if ((AGridItem.PropertyDescriptor.Attributes[i].TypeId == typeof(TEditorTypeAttribute)) && (((TEditorTypeAttribute)(AGridItem.PropertyDescriptor.Attributes[i])).EditorType == TEditorType.Calc))
          {
            ((TEditorTypeAttribute)(AGridItem.PropertyDescriptor.Attributes[i])).DefaultValue = AAddr.ToString();
          }
        }
      }
      foreach (GridItem gridItemChild in AGridItem.GridItems)
      {
        UpdateCalc(gridItemChild, AAddr);
      }
    }

    /// <summary>
    /// Updates or adds by ID. The first param with a matching ID gets the new value and keeps its
    /// name. Otherwise a new param with the given name is appended.
    /// </summary>
    public void AddParam(List<TParam> AParamList, String AID, String AValue, String AName = "")
    {
      Boolean exists = false;
      for (int i = 0; i < AParamList.Count; i++)
      {
        if (AParamList[i].ID == AID)
        {
          AParamList[i].Value = AValue;
          exists = true;
          break;
        }
      }
      if (!exists)
      {
        AParamList.Add(new TParam(AID, AValue, AName));
      }
    }

    /// <summary>
    /// Removes only the first param with the ID. An absent ID changes nothing.
    /// </summary>
    private void DelParam(List<TParam> AParamList, String AID)
    {
      for (int i = 0; i < AParamList.Count; i++)
      {
        if (AParamList[i].ID == AID)
        {
          AParamList.Remove(AParamList[i]);
          break;
        }
      }
    }
    
    /// <summary>
    /// The first match wins. A missing ID returns "", the same as an empty stored value.
    /// </summary>
    public String GetParamValue(List<TParam> AParamList, String AID)
    {
      for (int i = 0; i < AParamList.Count; i++)
      {
        if (AParamList[i].ID == AID)
        {
          return AParamList[i].Value;
        }
      }
      return "";
    }

    /// <summary>
    /// The rule has the form "paramID=v1;v2". It is visible only when the device's param with that
    /// ID exactly equals one of the listed values. Example: "Mode=1;3" with Mode "3" gives true,
    /// and with "2" gives false. A missing param gives false.
    /// </summary>
    public Boolean ParamIsVisible(XmlAttributeCollection AAttributes, TDeviceNodeData ADevice)
    {
      String[] rule = AAttributes?["IsVisible"]?.Value.Split(new Char[] { '=' });
      if (rule[0] != "")
      {
        TParam param = ADevice.GetParamByID(rule[0]);
        if (param != null)
        {
          String[] values = rule[1].Split(new Char[] { ';' });
          foreach (String value in values)
          {
            if (param.Value == value)
            {
              return true;
            }
          }
        }
      }
      return false;
    }

    private void ConfigForm_FormClosing(object sender, FormClosingEventArgs e)
    {
      // Closing is cancelled whenever ClosingForm returns false.
      e.Cancel = !ClosingForm();
    }

    /// <summary>
    /// Delete is enabled when at least one selected device is not a default node and allows
    /// add/delete, even if other selected items do not.
    /// </summary>
    private void ListContextMenu_Opening(object sender, CancelEventArgs e)
    {
      DelListMenuItem.Enabled = (ChildListView.SelectedItems.Count > 0);
      if (DelListMenuItem.Enabled)
      {
        Boolean isDeletable = false;
        for (int i = 0; i < ChildListView.SelectedItems.Count; i++)
        {
          TDeviceNodeData data = (TDeviceNodeData)ChildListView.SelectedItems[i].Tag;
          if ((!data.ParsedElement.IsDefaultNode) && (data.ParsedElement.IsAddDel))
          {
            isDeletable = true;
            break;
          }
        }
        DelListMenuItem.Enabled = isDeletable;
      }
    }

    private void DelListMenuItem_Click(object sender, EventArgs e)
    {
      // Recomputes the enabled state first, so the check reflects the current selection rather
      // than the one when the menu last opened.
      ListContextMenu_Opening(null, null);
      if ((ChildListView.SelectedItems.Count > 0) && DelListMenuItem.Enabled)
      {
        String text = "Удалить выделенные устройства?";
        if (ChildListView.SelectedItems.Count == 1)
        {
          text = "Удалить \"" + ChildListView.SelectedItems[0].Text + "\"?";
        }
        if (MessageBox.Show(text, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes)
        {
          DelListMenuItem.Enabled = false;
          new TWaitForm(this, TLongOperationID.DeleteFromChild, new Object[] { }).ShowDialog();
        }
      }
    }

    /// <summary>
    /// Walks the device and its whole subtree, removing each visited device from the driver's
    /// groups when its parent defines group lists.
    /// </summary>
    public void RecurseDeleteDeviceWithChildsFromGroups(TDeviceNodeData ADevice)
    {
      if ((ADevice.Parent != null) && (ADevice.Parent.ParsedElement.ListOfGroups.Count > 0))
      {
        RecurseDeleteDeviceFromGroups(ADevice.Driver, ADevice);
      }
      for (int i = 0; i < ADevice.Count; i++)
      {
        if ((ADevice.Parent != null) && (ADevice[i].Parent.ParsedElement.ListOfGroups.Count > 0))
        {
          RecurseDeleteDeviceFromGroups(ADevice.Driver, ADevice[i]);
        }
        RecurseDeleteDeviceWithChildsFromGroups(ADevice[i]);
      }
    }
  }
}
