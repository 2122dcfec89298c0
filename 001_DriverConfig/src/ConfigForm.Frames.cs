/*
 * Builds the right-hand tab pages for the device selected in TreeView from that device's XML
 * template element. ShowFrames reads the element's children: "params" runs the parameter pipeline
 * (GetParamsFromTemplate, then BuildStandardParams, then GetParamsData) into a property grid
 * object, "config" sets up the import and export boxes, and "group" sets up the group editor
 * through FillAllGroups and its recursive tree searches. A four-slot flag array records which
 * pages to show, and the first visible page is selected. GetParamsData also checks the device's
 * params against the template: it drops params the template no longer has and records the driver's
 * DeviceNo in IsNeedReSaveForChangedTemplateList. FillAllParams runs the same parameter pipeline
 * without building any UI.
 */
namespace DriverConfig
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows.Forms;
    using System.Xml;

    public sealed partial class ConfigForm : Form, IExtConfigAsyncCallback
    {
        /// <summary>
        /// Shows the pages for the node selected in TreeView. The parameter steps must run in this
        /// order: template params the device lacks are added, then Name, DevType and Address are
        /// ensured, and then GetParamsData links each param to its template node and adds it to the
        /// grid object. CopyParamEnable and the visibility check further down read the XMLNode
        /// values that GetParamsData set.
        /// </summary>
        private void ShowFrames()
        {
            // The grid is cleared first, so a device whose template has no "params" element, or no
            // selection at all, never keeps the previous device's properties.
            this.PropertyGrid.SelectedObject = null;
            if (this.TreeView.SelectedNode != null)
            {
                // The selected node's Tag is expected to hold its TDeviceNodeData.
                TDeviceNodeData device = this.TreeView.SelectedNode.Tag as TDeviceNodeData;
                // Slot 0 is the parameters page, 1 the import/export page, 2 the group page and 3
                // the children page. The same order decides which page gets selected at the end.
                bool[] isPageShown = new bool[4];
                for (int i = 0; i < device.ParsedElement.XMLNode.ChildNodes.Count; i++)
                {
                    XmlNode childNode = device.ParsedElement.XMLNode.ChildNodes[i];
                    // Template element names are lowercased here, so "Params" and "params" both
                    // match. Unknown elements are ignored.
                    switch (childNode.Name.ToLower())
                    {
                        case "params":
                        {
                            // A new dynamic object is built on every display, so properties never
                            // pile up from earlier selections.
                            TDynamicObject propertyGridObject = new TDynamicObject(this);
                            this.GetParamsFromTemplate(device, childNode);
                            this.BuildStandardParams(device);
                            // At this point Params holds the device's stored params, the missing
                            // template params and the three standard ones. Each one that is
                            // visible and found in the template, or is a standard one, becomes a
                            // grid property.
                            this.GetParamsData(propertyGridObject, device);
                            this.PropertyGrid.SelectedObject = propertyGridObject;
                            // The grid takes its site from the dynamic object. This has to follow
                            // the SelectedObject assignment that creates the grid items used
                            // below.
                            this.PropertyGrid.Site = propertyGridObject.GetSite();
                            GridItem gridItem = this.PropertyGrid.SelectedGridItem;
                            if (gridItem != null)
                            {
                                // Walks up from whichever item the grid selected to the root, so
                                // every category can be searched for the "Name" property.
                                while (gridItem.Parent != null)
                                {
                                    gridItem = gridItem.Parent;
                                }
                                // The break leaves only the inner loop, so later categories are
                                // still searched. If more than one category has a "Name" property,
                                // the last one found stays selected.
                                foreach (GridItem categoryItem in gridItem.GridItems)
                                {
                                    foreach (GridItem propertyItem in categoryItem.GridItems)
                                    {
                                        if (propertyItem.PropertyDescriptor.Name == "Name")
                                        {
                                            this.PropertyGrid.ExpandAllGridItems();
                                            this.PropertyGrid.SelectedGridItem = propertyItem;
                                            break;
                                        }
                                    }
                                }
                            }
                            // Runs after GetParamsData, which has attached the template nodes
                            // whose IsCopyParam attribute CopyParamEnable reads.
                            this.CopyParamEnable();
                            // The parameters page is shown only if at least one param is visible.
                            // A missing IsVisible attribute means visible, "true" or "false" parse
                            // directly, and any other text goes to ParamIsVisible together with
                            // the device. Example: IsVisible="False" hides the param, and no
                            // attribute shows it.
                            for (int j = 0; j < device.Params.Count; j++)
                            {
                                // The null-conditional handles nodes with no attribute collection.
                                // Here a null result for the attribute means the param is visible.
                                bool isVisible = device.Params[j].XMLNode.Attributes?["IsVisible"] == null;
                                if (!isVisible)
                                {
                                    if (!bool.TryParse(device.Params[j].XMLNode.Attributes?["IsVisible"]?.Value, out isVisible))
                                    {
                                        // Reached only when the attribute exists but its value is
                                        // not a boolean literal.
                                        isVisible = this.ParamIsVisible(device.Params[j].XMLNode.Attributes, device);
                                    }
                                }
                                if (isVisible)
                                {
                                    isPageShown[0] = true;
                                    break;
                                }
                            }
                            break;
                        }
                        case "config":
                        {
                            // The import clear link and both boxes are hidden before the loop. A
                            // template with only a Save element therefore leaves the import box
                            // hidden, and one with only Load leaves the export box hidden.
                            bool hasLoadOrSave = false;
                            this.ImportClearLink.Visible = false;
                            this.ImportGroupBox.Visible = false;
                            this.ExportGroupBox.Visible = false;
                            for (int j = 0; j < childNode.ChildNodes.Count; j++)
                            {
                                // Unlike the outer switch, this match is case-sensitive: only
                                // "Load" and "Save" are recognised.
                                switch (childNode.ChildNodes[j].Name)
                                {
                                    case "Load":
                                        if (childNode.ChildNodes[j].Attributes["Description"] != null)
                                        {
                                            this.ImportLabel.Text = childNode.ChildNodes[j].Attributes["Description"].Value;
                                        }
                                        if (childNode.ChildNodes[j].Attributes["ShowClear"] != null)
                                        {
                                            // bool.Parse accepts only "true" or "false" in any
                                            // letter case and throws FormatException for other
                                            // text.
                                            this.ImportClearLink.Visible = bool.Parse(childNode.ChildNodes[j].Attributes["ShowClear"].Value);
                                        }
                                        this.ImportGroupBox.Visible = true;
                                        hasLoadOrSave = true;
                                        break;

                                    case "Save":
                                        if (childNode.ChildNodes[j].Attributes["Description"] != null)
                                        {
                                            this.ExportLabel.Text = childNode.ChildNodes[j].Attributes["Description"].Value;
                                        }
                                        this.ExportGroupBox.Visible = true;
                                        hasLoadOrSave = true;
                                        break;
                                }
                            }
                            // A "config" element with neither a Load nor a Save child leaves the
                            // page hidden.
                            if (hasLoadOrSave)
                            {
                                isPageShown[1] = true;
                            }
                            break;
                        }
                        case "group":
                            // A read-only group shows only the list of selected devices. The
                            // panels holding the available list and the move buttons are hidden.
                            this.GroupExistsPanel.Visible = !device.ParsedElement.GroupReadOnly;
                            this.GroupButtonPanel.Visible = !device.ParsedElement.GroupReadOnly;
                            if (device.ParsedElement.GroupReadOnly)
                            {
                                this.GroupUpButton.Visible = false;
                                this.GroupDownButton.Visible = false;
                                this.GroupInButton.Visible = false;
                                this.GroupOutButton.Visible = false;
                                // With one column only the selected list's column is laid out. The
                                // Tag records 0 for read-only mode and 1 for editable mode.
                                this.GroupLayoutPanel.ColumnCount = 1;
                                this.GroupSelectedListBox.Tag = 0;
                            }
                            else
                            {
                                // Editable mode uses three columns, for the selected list, the
                                // move buttons and the available list.
                                this.GroupLayoutPanel.ColumnCount = 3;
                                this.GroupSelectedListBox.Tag = 1;
                                // When sorting is shown, the up and down buttons sit above In and
                                // Out. Taller panel: 136 px at top 139, with In at 70 and Out at
                                // 104. Without sorting: 74 px at top 165, with In and Out moved up
                                // to 3 and 37.
                                bool isShowSort = device.ParsedElement.GroupIsShowSort;
                                this.GroupUpButton.Visible = isShowSort;
                                this.GroupDownButton.Visible = isShowSort;
                                if (isShowSort)
                                {
                                    this.GroupButtonsPanel.Height = 136;
                                    this.GroupButtonsPanel.Top = 139;
                                    this.GroupInButton.Top = 70;
                                    this.GroupOutButton.Top = 104;
                                }
                                else
                                {
                                    this.GroupButtonsPanel.Height = 74;
                                    this.GroupButtonsPanel.Top = 165;
                                    this.GroupInButton.Top = 3;
                                    this.GroupOutButton.Top = 37;
                                }
                                this.GroupUpButton.Tag = isShowSort;
                                this.GroupDownButton.Tag = isShowSort;
                                // ListBox.Sorted keeps items in alphabetical order. It is turned
                                // off when the up and down buttons are shown, so the manual order
                                // stays as the user sets it.
                                this.GroupSelectedListBox.Sorted = !isShowSort;
                            }
                            // Fills the selected list and, when the element has a group ID, the
                            // filter combo and the available list.
                            this.FillAllGroups(device);
                            isPageShown[2] = true;
                            break;
                    }
                }
                // The children page depends only on the device having at least one child node, not
                // on the template.
                isPageShown[3] = device.Count > 0;
                // The tab control is hidden while pages are added and removed. The finally block
                // makes it visible again even if a page operation throws.
                this.TabControl.Visible = false;
                try
                {
                    if (isPageShown[0])
                    {
                        this.ShowPage(this.ParamsTabPage);
                    }
                    else
                    {
                        this.HidePage(this.ParamsTabPage);
                    }
                    if (isPageShown[1])
                    {
                        this.ShowPage(this.ConfigTabPage);
                    }
                    else
                    {
                        this.HidePage(this.ConfigTabPage);
                    }
                    if (isPageShown[2])
                    {
                        this.ShowPage(this.GroupTabPage);
                    }
                    else
                    {
                        this.HidePage(this.GroupTabPage);
                    }
                    if (isPageShown[3])
                    {
                        this.ShowPage(this.ChildTabPage);
                    }
                    else
                    {
                        this.HidePage(this.ChildTabPage);
                    }
                    // The lookup by the key "ChildTabPage" depends on the page's Name being that
                    // string. TabIndex is set to the current page count.
                    if (this.TabControl.TabPages.Contains(this.ChildTabPage))
                    {
                        this.TabControl.TabPages["ChildTabPage"].TabIndex = this.TabControl.TabCount;
                    }
                    // Selection priority: parameters, then import/export, then group, then
                    // children. If no slot is set, the selection is left unchanged.
                    if (isPageShown[0])
                    {
                        this.TabControl.SelectedTab = this.ParamsTabPage;
                    }
                    else if (isPageShown[1])
                    {
                        this.TabControl.SelectedTab = this.ConfigTabPage;
                    }
                    else if (isPageShown[2])
                    {
                        this.TabControl.SelectedTab = this.GroupTabPage;
                    }
                    else if (isPageShown[3])
                    {
                        this.TabControl.SelectedTab = this.ChildTabPage;
                    }
                }
                finally
                {
                    this.TabControl.Visible = true;
                }
                // Made visible in the finally block for the page operations, then hidden again if
                // every page was removed.
                this.TabControl.Visible = this.TabControl.TabCount > 0;
                this.ShowChildOnRightFrame();
            }
            // Focus goes back to the tree even when no node is selected, so keyboard navigation
            // continues there.
            this.TreeView.Focus();
        }

        /// <summary>
        /// Enables the copy-params button only when no property is focus-locked, the device has a
        /// parent, another device of the same DevType exists under the driver, and at least one
        /// param has IsCopyParam="true" (in any letter case).
        /// </summary>
        private void CopyParamEnable()
        {
            TDeviceNodeData device = this.TreeView.SelectedNode.Tag as TDeviceNodeData;
            bool enabled = false;
            // The parent check keeps the root node out, whatever its params say.
            if ((this.FFocusLockedProperty == null) && (device.Parent != null))
            {
                // The search starts from the node returned by GetDriver and looks for a different
                // node with the current DevType.
                enabled = this.FindAnotherDevTypeFromDevTree(device.GetDriver(), device);
                if (enabled)
                {
                    enabled = false;
                    for (int i = 0; i < device.Params.Count; i++)
                    {
                        // Each part of the check guards the next step, so params without a
                        // template node or attributes simply don't count.
                        if (((device.Params[i].XMLNode != null) && (device.Params[i].XMLNode.Attributes != null)) && ((device.Params[i].XMLNode.Attributes["IsCopyParam"] != null) && (device.Params[i].XMLNode.Attributes["IsCopyParam"].Value.ToLower() == "true")))
                        {
                            enabled = true;
                            break;
                        }
                    }
                }
            }
            this.CopyParamsButton.Enabled = enabled;
        }

        /// <summary>
        /// Depth-first search of the descendants of ADevice; ADevice itself is never compared.
        /// Reference equality excludes the current device, so a match must be another node of the
        /// same DevType. The search returns true at the first match.
        /// </summary>
        private bool FindAnotherDevTypeFromDevTree(TDeviceNodeData ADevice, TDeviceNodeData ACurrentDevice)
        {
            foreach (TDeviceNodeData data in ADevice)
            {
                if (!ReferenceEquals(data, ACurrentDevice) && (data.DevType == ACurrentDevice.DevType))
                {
                    return true;
                }
                // Recursion runs only when the direct child did not match, and it stops the whole
                // search as soon as a deeper match is found.
                if (this.FindAnotherDevTypeFromDevTree(data, ACurrentDevice))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills the group editor lists. The selected list mirrors GroupedList in its order. Each
        /// BeginUpdate and EndUpdate pair sits in try/finally, so drawing resumes even if adding
        /// items throws.
        /// </summary>
        private void FillAllGroups(TDeviceNodeData ADeviceNodeData)
        {
            this.GroupSelectedListBox.BeginUpdate();
            try
            {
                this.GroupSelectedListBox.Items.Clear();
                for (int i = 0; i < ADeviceNodeData.GroupedList.Count; i++)
                {
                    this.GroupSelectedListBox.Items.Add(ADeviceNodeData.GroupedList[i]);
                }
            }
            finally
            {
                this.GroupSelectedListBox.EndUpdate();
            }
            // A negative GroupID skips the filter combo and the available list. Both then keep
            // whatever they showed before.
            if (ADeviceNodeData.ParsedElement.GroupID >= 0)
            {
                List<TDeviceNodeData> filterGroupList = new List<TDeviceNodeData>();
                // Collects every device under the driver whose GroupFilterID equals this element's
                // GroupID. These become the filter choices.
                this.GetAllDevicesWithFilterGroupID(ADeviceNodeData.Driver, ADeviceNodeData.ParsedElement.GroupID, ref filterGroupList);
                this.GroupFilterСomboBox.BeginUpdate();
                try
                {
                    this.GroupFilterСomboBox.Items.Clear();
                    // Entry 0 is the "all devices" choice. Selecting it matches the null filter
                    // passed to FillAvailableDevicesFromGroup just after.
                    this.GroupFilterСomboBox.Items.Add("<все устройства>");
                    for (int i = 0; i < filterGroupList.Count; i++)
                    {
                        this.GroupFilterСomboBox.Items.Add(filterGroupList[i]);
                    }
                    this.GroupFilterСomboBox.SelectedIndex = 0;
                }
                finally
                {
                    this.GroupFilterСomboBox.EndUpdate();
                }
                this.FillAvailableDevicesFromGroup(ADeviceNodeData, null);
            }
        }

        /// <summary>
        /// Builds the list of devices that may join the group. Candidates come from the whole
        /// driver tree or only from the chosen filter device's subtree. Devices already in this
        /// group are then removed, and for a monopoly group so are devices already in any group
        /// with the same GroupID.
        /// </summary>
        private void FillAvailableDevicesFromGroup(TDeviceNodeData ADeviceNodeData, TDeviceNodeData AParentDeviceFromFilter = null)
        {
            List<TDeviceNodeData> availableList = new List<TDeviceNodeData>();
            if (AParentDeviceFromFilter == null)
            {
                this.GetRecurseAvailableToGroup(ADeviceNodeData.Driver, ADeviceNodeData.ParsedElement.GroupID, ref availableList);
            }
            else
            {
                this.GetRecurseAvailableToGroup(AParentDeviceFromFilter, ADeviceNodeData.ParsedElement.GroupID, ref availableList);
            }
            // Walks backwards so that RemoveAt does not shift items that have not been checked
            // yet. Example: candidates [A, B, C] with B grouped: index 1 is removed, leaving [A,
            // C].
            for (int i = availableList.Count - 1; i >= 0; i--)
            {
                if (ADeviceNodeData.GroupedList.Contains(availableList[i]))
                {
                    availableList.RemoveAt(i);
                }
            }
            // In a monopoly group a device may belong to only one group with this GroupID across
            // the whole driver.
            if (ADeviceNodeData.ParsedElement.IsMonopolyInGroup)
            {
                for (int j = availableList.Count - 1; j >= 0; j--)
                {
                    if (this.IsExistInAnyGroups(availableList[j], ADeviceNodeData.ParsedElement.GroupID))
                    {
                        availableList.RemoveAt(j);
                    }
                }
            }
            this.GroupAvailableListBox.BeginUpdate();
            try
            {
                this.GroupAvailableListBox.Items.Clear();
                for (int i = 0; i < availableList.Count; i++)
                {
                    this.GroupAvailableListBox.Items.Add(availableList[i]);
                }
            }
            finally
            {
                this.GroupAvailableListBox.EndUpdate();
            }
        }

        /// <summary>
        /// Pre-order walk over the descendants of ANode (ANode itself is never tested), adding each
        /// node whose GroupFilterID matches. Results are appended to the list the caller passes in.
        /// </summary>
        private void GetAllDevicesWithFilterGroupID(TDeviceNodeData ANode, int AFilterGroupID, ref List<TDeviceNodeData> AFilterGroupList)
        {
            for (int i = 0; i < ANode.Count; i++)
            {
                if (ANode[i].ParsedElement.GroupFilterID == AFilterGroupID)
                {
                    AFilterGroupList.Add(ANode[i]);
                }
                this.GetAllDevicesWithFilterGroupID(ANode[i], AFilterGroupID, ref AFilterGroupList);
            }
        }

        /// <summary>
        /// Gathers every node under the device's driver whose GroupID equals AGroupID and returns
        /// true if any of their GroupedList collections contains the device.
        /// </summary>
        private bool IsExistInAnyGroups(TDeviceNodeData ADeviceNodeData, int AGroupID)
        {
            List<TDeviceNodeData> groupList = new List<TDeviceNodeData>();
            this.GetAllGroupsByID(ADeviceNodeData.Driver, AGroupID, ref groupList);
            for (int i = 0; i < groupList.Count; i++)
            {
                if (groupList[i].GroupedList.Contains(ADeviceNodeData))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same walk as GetAllDevicesWithFilterGroupID, but matching on GroupID. It collects the
        /// group-owner nodes that IsExistInAnyGroups checks.
        /// </summary>
        private void GetAllGroupsByID(TDeviceNodeData ANode, int AGroupID, ref List<TDeviceNodeData> AGroupList)
        {
            for (int i = 0; i < ANode.Count; i++)
            {
                if (ANode[i].ParsedElement.GroupID == AGroupID)
                {
                    AGroupList.Add(ANode[i]);
                }
                this.GetAllGroupsByID(ANode[i], AGroupID, ref AGroupList);
            }
        }

        /// <summary>
        /// A node whose ListOfGroups contains the group ID adds its direct children, not itself, as
        /// candidates. ANode's own list is never checked, so its direct children are added only
        /// through its parent. Every node is visited once and has one parent, so each device is
        /// added at most once.
        /// </summary>
        private void GetRecurseAvailableToGroup(TDeviceNodeData ANode, int AGroupID, ref List<TDeviceNodeData> AAvailableList)
        {
            for (int i = 0; i < ANode.Count; i++)
            {
                if (ANode[i].ParsedElement.ListOfGroups.Contains(AGroupID))
                {
                    for (int j = 0; j < ANode[i].Count; j++)
                    {
                        AAvailableList.Add(ANode[i][j]);
                    }
                }
                // Recursion goes into every child whether or not that child matched, so nested
                // matching nodes also add their children.
                this.GetRecurseAvailableToGroup(ANode[i], AGroupID, ref AAvailableList);
            }
        }

        /// <summary>
        /// Builds the tooltip text for a parameter. With a template node the text comes from its
        /// Type, Min, Max, ReadOnly, IsRequired and IsUnique attributes. Without one, a fixed text
        /// is chosen for the standard IDs Name, DevType, Address and ID, and any other ID gets an
        /// empty string.
        /// </summary>
        private string GetHintText(XmlNode AXMLNode, string AParamID = "", bool IsReadOnlyWithoutTemplate = false)
        {
            string hint = "";
            if (AXMLNode != null)
            {
                bool isReadOnly = false;
                if ((AXMLNode.Attributes != null) && (AXMLNode.Attributes["ReadOnly"] != null))
                {
                    // The value is lowercased before bool.Parse; values other than true or false
                    // still throw FormatException.
                    isReadOnly = bool.Parse(AXMLNode.Attributes["ReadOnly"].Value.ToLower());
                }
                bool isRequired = false;
                if ((AXMLNode.Attributes != null) && (AXMLNode.Attributes["IsRequired"] != null))
                {
                    isRequired = bool.Parse(AXMLNode.Attributes["IsRequired"].Value.ToLower());
                }
                string type = "string";
                if ((AXMLNode.Attributes != null) && (AXMLNode.Attributes["Type"] != null))
                {
                    type = AXMLNode.Attributes["Type"].Value.ToLower();
                }
                // Defaults: minimum "0", or "1" for a required field, maximum "99", type "string".
                // Example: Type="int", IsRequired="true", no Min or Max gives an integer range of
                // 1 to 99 plus the required line.
                string minValue = "0";
                if (isRequired)
                {
                    minValue = "1";
                }
                if ((AXMLNode.Attributes != null) && (AXMLNode.Attributes["Min"] != null))
                {
                    minValue = AXMLNode.Attributes["Min"].Value;
                }
                string maxValue = "99";
                if ((AXMLNode.Attributes != null) && (AXMLNode.Attributes["Max"] != null))
                {
                    maxValue = AXMLNode.Attributes["Max"].Value;
                }
                switch (type)
                {
                    case "string":
                        hint = "Строка, от " + minValue + " до " + maxValue + " символов.";
                        break;

                    case "int":
                        hint = "Целое число, от " + minValue + " до " + maxValue + ".";
                        break;

                    case "float":
                    {
                        string separatorName;
                        // Names the current culture's decimal separator. Only comma and period
                        // have word names; any other separator is shown quoted.
                        switch (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                        {
                            case ",":
                                separatorName = "запятая";
                                break;

                            case ".":
                                separatorName = "точка";
                                break;

                            default:
                                separatorName = "'" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "'";
                                break;
                        }
                        // A period in Min or Max is replaced with the culture's separator.
                        // Example: Min="0.5" under a comma culture is shown as "0,5".
                        hint = "Дробное число, от " + minValue.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) + " до " + maxValue.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) + ". Делитель дробной части - " + separatorName + ".";
                        break;
                    }
                    case "bool":
                        hint = "Двоичное значение.";
                        break;

                    case "list":
                        hint = "Список значений.";
                        break;

                    case "devicelist":
                        hint = "Список узлов.";
                        break;

                    case "pass":
                        hint = "Пароль, от " + minValue + " до " + maxValue + " символов.";
                        break;

                    case "filepath":
                        hint = "Путь к файлу.";
                        break;

                    case "dirpath":
                        hint = "Путь к папке.";
                        break;

                    case "calc":
                    {
                        string formula = "";
                        if ((AXMLNode.Attributes != null) && (AXMLNode.Attributes["Default"] != null))
                        {
                            // The formula is the lowercased Default attribute. Without Default
                            // only the field description remains.
                            formula = " Формула: " + AXMLNode.Attributes["Default"].Value.ToLower();
                        }
                        hint = "Высчитываемое поле. " + formula;
                        break;
                    }
                }
                // Unknown Type values leave the base text empty, but the unique, read-only and
                // required suffixes are still appended.
                if ((AXMLNode.Attributes["IsUnique"] != null) && (AXMLNode.Attributes["IsUnique"].Value.ToLower() == "true"))
                {
                    hint = hint + " Поле должно быть уникальным в пределах этого уровня.";
                }
                if (isReadOnly)
                {
                    hint = hint + "\nТолько для чтения";
                }
                // The required line is left out for bool and list types.
                if (isRequired && (type != "bool") && (type != "list"))
                {
                    hint = hint + "\nОбязательный параметр";
                }
            }
            else
            {
                // No template node: the hint depends only on the standard ID.
                // IsReadOnlyWithoutTemplate adds the read-only line only for DevType and Address.
                switch (AParamID)
                {
                    case "Name":
                        hint = "Строка, от 1 до 255 символов.\nОбязательный параметр";
                        break;

                    case "DevType":
                        hint = "Описание типа устройства.";
                        if (IsReadOnlyWithoutTemplate)
                        {
                            hint = hint + "\nТолько для чтения";
                        }
                        break;

                    case "Address":
                        hint = "Адрес устройства. Должен быть уникальным в пределах этого уровня.";
                        if (IsReadOnlyWithoutTemplate)
                        {
                            hint = hint + "\nТолько для чтения";
                        }
                        break;

                    case "ID":
                        hint = "Уникальный идентификатор устройства.\nТолько для чтения.";
                        break;
                }
            }
            return hint;
        }

        /// <summary>
        /// Each param ends up in one of three cases. A param found in the template gets that node
        /// attached, its visibility computed and a grid property added. A standard param with no
        /// template entry gets a minimal node and a built-in property. Any other param is removed,
        /// and the driver is marked for re-saving. With a null ADynamicObject only the node linking
        /// and cleanup happen.
        /// </summary>
        private void GetParamsData(TDynamicObject ADynamicObject, TDeviceNodeData ADeviceNodeData)
        {
            List<TParam> unmatchedParams = new List<TParam>();
            for (int i = 0; i < ADeviceNodeData.Params.Count; i++)
            {
                TParam param = ADeviceNodeData.Params[i];
                string groupName = "";
                // groupName comes back non-empty only when the match was inside a named
                // ParamGroup.
                XmlNode templateFromDBParam = this.GetTemplateFromDBParam(param, ADeviceNodeData.ParsedElement.XMLNode, out groupName);
                if (templateFromDBParam != null)
                {
                    param.XMLNode = templateFromDBParam;
                    // Same visibility rule as in ShowFrames: no IsVisible attribute means visible,
                    // a boolean literal is taken as written, and any other text goes to
                    // ParamIsVisible.
                    bool isVisible = templateFromDBParam.Attributes?["IsVisible"] == null;
                    if (!isVisible)
                    {
                        if (!bool.TryParse(templateFromDBParam.Attributes?["IsVisible"]?.Value, out isVisible))
                        {
                            isVisible = this.ParamIsVisible(templateFromDBParam.Attributes, ADeviceNodeData);
                        }
                    }
                    if (isVisible && (ADynamicObject != null))
                    {
                        if (groupName != "")
                        {
                            // GetTemplateFromDBParam has already turned each literal "\t" in the
                            // group name into a leading tab. One more tab is added here.
                            this.ShowParamInFrame(ADynamicObject, param, templateFromDBParam, "\t" + groupName, ADeviceNodeData);
                        }
                        else if (param.ID == "ID")
                        {
                            // A templated "ID" param goes to the common category with the standard
                            // fields, not to the general category.
                            this.ShowParamInFrame(ADynamicObject, param, templateFromDBParam, TConst.CommonParamText, ADeviceNodeData);
                        }
                        else
                        {
                            // Templated params outside any ParamGroup go to the general "other
                            // params" category.
                            this.ShowParamInFrame(ADynamicObject, param, templateFromDBParam, "Прочие параметры", ADeviceNodeData);
                        }
                    }
                }
                else if ((((param.ID == "Name") || (param.ID == "DevType")) || (param.ID == "Address")) || (param.ID == "ID"))
                {
                    // Standard params with no template entry get a minimal Param node holding ID
                    // and Name, so every param kept on the device has an XMLNode.
                    XmlDocument document = new XmlDocument();
                    document.LoadXml("<Param ID=\"" + param.ID + "\" Name=\"" + param.VisibleName + "\"></Param>");
                    param.XMLNode = document.ChildNodes[0];
                    if (ADynamicObject != null)
                    {
                        switch (param.ID)
                        {
                            case "Name":
                                ADynamicObject.AddNameProperty(param.ID, param.VisibleName, ADeviceNodeData.Name, TConst.CommonParamText, false, ADeviceNodeData.GetDefaultName("", false), this.GetHintText(null, param.ID, false));
                                break;

                            case "DevType":
                                // A root device's type is always read-only. A child's type is also
                                // read-only when its parent offers fewer than two addable types or
                                // the element has a NodeParamID.
                                if (ADeviceNodeData.Parent == null)
                                {
                                    ADynamicObject.AddProperty<string>(param.ID, param.VisibleName, TConst.GetDevTypeByID(ADeviceNodeData.DevType), TConst.CommonParamText, true, "", true, this.GetHintText(null, param.ID, false));
                                }
                                else if ((ADeviceNodeData.Parent.AddingList.Count < 2) || (ADeviceNodeData.ParsedElement.NodeParamID != ""))
                                {
                                    ADynamicObject.AddProperty<string>(param.ID, param.VisibleName, TConst.GetDevTypeByID(ADeviceNodeData.DevType), TConst.CommonParamText, true, "", true, this.GetHintText(null, param.ID, true));
                                }
                                else
                                {
                                    // Offers each type from the parent's AddingList that still has
                                    // room (its sibling count is below MaxAddr) plus the current
                                    // type, so the current value stays selectable. Example: X with
                                    // max 2 and Y with max 1, siblings X, X, Y, current Y: X is
                                    // full, so the list is [Y], which falls back to read-only.
                                    List<string> items = new List<string>();
                                    int selectedIndex = 0;
                                    for (int k = 0; k < ADeviceNodeData.Parent.AddingList.Count; k++)
                                    {
                                        int sameTypeCount = 0;
                                        for (int m = 0; m < ADeviceNodeData.Parent.Count; m++)
                                        {
                                            if (ADeviceNodeData.Parent[m].DevType == ADeviceNodeData.Parent.AddingList[k].DevType)
                                            {
                                                sameTypeCount++;
                                            }
                                        }
                                        if ((sameTypeCount < ADeviceNodeData.Parent.AddingList[k].MaxAddr) || (ADeviceNodeData.Parent.AddingList[k].DevType == ADeviceNodeData.DevType))
                                        {
                                            items.Add(TConst.GetDevTypeByID(ADeviceNodeData.Parent.AddingList[k].DevType));
                                            if (ADeviceNodeData.Parent.AddingList[k].DevType == ADeviceNodeData.DevType)
                                            {
                                                selectedIndex = items.Count - 1;
                                            }
                                        }
                                    }
                                    // A drop-down list is used only if there is a real choice;
                                    // with one item the type is shown read-only.
                                    if (items.Count > 1)
                                    {
                                        ADynamicObject.AddListProperty(param.ID, param.VisibleName, items, TConst.CommonParamText, false, items[selectedIndex], this.GetHintText(null, param.ID, false), selectedIndex);
                                    }
                                    else
                                    {
                                        ADynamicObject.AddProperty<string>(param.ID, param.VisibleName, TConst.GetDevTypeByID(ADeviceNodeData.DevType), TConst.CommonParamText, true, "", true, this.GetHintText(null, param.ID, true));
                                    }
                                }
                                break;

                            case "Address":
                            {
                                // The AddressChange attribute on the device element picks the
                                // editor. Missing means "false", which falls to the read-only
                                // default case.
                                string addressChange = "false";
                                if ((ADeviceNodeData.ParsedElement.XMLNode.Attributes != null) && (ADeviceNodeData.ParsedElement.XMLNode.Attributes["AddressChange"] != null))
                                {
                                    addressChange = ADeviceNodeData.ParsedElement.XMLNode.Attributes["AddressChange"].Value.ToLower();
                                }
                                switch (addressChange)
                                {
                                    case "true":
                                    case "list":
                                    {
                                        // Lists the addresses 1 to MaxAddr (99 by default) not
                                        // held by any sibling. An address equal to the device's
                                        // own address never counts as taken. Example: MaxAddr 4,
                                        // siblings at 1, 2 and 3, current at 2: the free list is
                                        // [2, 4] and "2" is selected.
                                        int maxAddr = 99;
                                        if ((ADeviceNodeData.ParsedElement.XMLNode.Attributes != null) && (ADeviceNodeData.ParsedElement.XMLNode.Attributes["MaxAddr"] != null))
                                        {
                                            maxAddr = int.Parse(ADeviceNodeData.ParsedElement.XMLNode.Attributes["MaxAddr"].Value);
                                        }
                                        List<string> freeAddrs = new List<string>();
                                        int selectedIndex = 0;
                                        for (int addr = 1; addr <= maxAddr; addr++)
                                        {
                                            bool isTaken = false;
                                            for (int j = 0; j < ADeviceNodeData.Parent.Count; j++)
                                            {
                                                if ((ADeviceNodeData.Parent[j].Addr == addr) && (ADeviceNodeData.Parent[j].Addr != ADeviceNodeData.Addr))
                                                {
                                                    isTaken = true;
                                                    break;
                                                }
                                            }
                                            if (!isTaken)
                                            {
                                                freeAddrs.Add(addr.ToString());
                                            }
                                        }
                                        // If the current address is not in the free list,
                                        // selectedIndex stays 0 and the first free address is
                                        // shown as the value.
                                        for (int j = 0; j < freeAddrs.Count; j++)
                                        {
                                            if (freeAddrs[j] == ADeviceNodeData.Addr.ToString())
                                            {
                                                selectedIndex = j;
                                                break;
                                            }
                                        }
                                        // With only one free address (or none) there is nothing to
                                        // choose, so the address is shown read-only.
                                        if (freeAddrs.Count > 1)
                                        {
                                            ADynamicObject.AddListProperty(param.ID, param.VisibleName, freeAddrs, TConst.CommonParamText, false, freeAddrs[selectedIndex], this.GetHintText(null, param.ID, false), selectedIndex);
                                        }
                                        else
                                        {
                                            ADynamicObject.AddProperty<int>(param.ID, param.VisibleName, ADeviceNodeData.Addr, TConst.CommonParamText, true, "", true, this.GetHintText(null, param.ID, true));
                                        }
                                        break;
                                    }
                                    case "int":
                                    {
                                        // The address is edited as free text. MinAddr (default 1)
                                        // and MaxAddr (default 99) appear only in the appended
                                        // hint line; nothing here enforces them.
                                        string hintText = this.GetHintText(null, param.ID, false);
                                        int minAddr = 1;
                                        int maxAddr = 99;
                                        if (ADeviceNodeData.ParsedElement.XMLNode.Attributes != null)
                                        {
                                            if (ADeviceNodeData.ParsedElement.XMLNode.Attributes["MaxAddr"] != null)
                                            {
                                                maxAddr = int.Parse(ADeviceNodeData.ParsedElement.XMLNode.Attributes["MaxAddr"].Value);
                                            }
                                            if (ADeviceNodeData.ParsedElement.XMLNode.Attributes["MinAddr"] != null)
                                            {
                                                minAddr = int.Parse(ADeviceNodeData.ParsedElement.XMLNode.Attributes["MinAddr"].Value);
                                            }
                                        }
                                        hintText = hintText + Environment.NewLine + "Целое число, от " + minAddr + " до " + maxAddr + ".";
                                        // The param value is set to the current address so that it
                                        // matches what the grid shows.
                                        param.Value = ADeviceNodeData.Addr.ToString();
                                        ADynamicObject.AddProperty<string>(param.ID, param.VisibleName, ADeviceNodeData.Addr.ToString(), TConst.CommonParamText, false, ADeviceNodeData.Addr.ToString(), true, hintText);
                                        break;
                                    }
                                    default:
                                        ADynamicObject.AddProperty<int>(param.ID, param.VisibleName, ADeviceNodeData.Addr, TConst.CommonParamText, true, "", true, this.GetHintText(null, param.ID, true));
                                        break;
                                }
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // IndexInGroup has no template entry but is kept on the device rather than
                    // dropped.
                    if (param.ID == "IndexInGroup")
                    {
                        continue;
                    }
                    // The param is missing from the template. The device is marked changed and its
                    // driver is listed for re-saving.
                    unmatchedParams.Add(param);
                    ADeviceNodeData.IsChanged = true;
                    this.AddToListIsNeedReSaveForChangedTemplate(ADeviceNodeData.Driver);
                }
            }
            // Removal happens after the loop so the index in the main loop stays valid.
            for (int j = unmatchedParams.Count - 1; j >= 0; j--)
            {
                ADeviceNodeData.Params.Remove(unmatchedParams[j]);
                unmatchedParams[j] = null;
            }
        }

        /// <summary>
        /// Adds Name, DevType and Address params when the device lacks them, filled from the
        /// device's current name, type text and address. Existing params are left as they are. ID
        /// is not added here.
        /// </summary>
        private void BuildStandardParams(TDeviceNodeData ADeviceNodeData)
        {
            bool hasName = false;
            bool hasDevType = false;
            bool hasAddress = false;
            for (int i = 0; i < ADeviceNodeData.Params.Count; i++)
            {
                if (ADeviceNodeData.Params[i].ID == "Name")
                {
                    hasName = true;
                }
                if (ADeviceNodeData.Params[i].ID == "DevType")
                {
                    hasDevType = true;
                }
                if (ADeviceNodeData.Params[i].ID == "Address")
                {
                    hasAddress = true;
                }
            }
            if (!hasName)
            {
                ADeviceNodeData.Params.Add(new TParam("Name", ADeviceNodeData.Name, "Название"));
            }
            if (!hasDevType)
            {
                ADeviceNodeData.Params.Add(new TParam("DevType", TConst.GetDevTypeByID(ADeviceNodeData.DevType), "Тип устройства"));
            }
            if (!hasAddress)
            {
                ADeviceNodeData.Params.Add(new TParam("Address", ADeviceNodeData.Addr.ToString(), "Адрес"));
            }
        }

        /// <summary>
        /// Finds the template node for a param by ID, case-sensitively, inside the first "params"
        /// child only. It searches direct Param elements and the children of ParamGroup elements,
        /// in document order. The first match is returned, with the enclosing group's name when
        /// there is one; otherwise null is returned with an empty group name.
        /// </summary>
        private XmlNode GetTemplateFromDBParam(TParam AParam, XmlNode AXMLNode, out string AGroupName)
        {
            XmlNode templateNode = null;
            AGroupName = "";
            for (int i = 0; i < AXMLNode.ChildNodes.Count; i++)
            {
                if (AXMLNode.ChildNodes[i].Name.ToLower() == "params")
                {
                    for (int j = 0; j < AXMLNode.ChildNodes[i].ChildNodes.Count; j++)
                    {
                        XmlNode childNode = AXMLNode.ChildNodes[i].ChildNodes[j];
                        switch (childNode.Name.ToLower())
                        {
                            case "param":
                                if (((childNode.Attributes != null) && (childNode.Attributes["ID"] != null)) && (childNode.Attributes["ID"].Value == AParam.ID))
                                {
                                    templateNode = childNode;
                                }
                                break;

                            case "paramgroup":
                                for (int index = 0; index < childNode.ChildNodes.Count; index++)
                                {
                                    if (((childNode.ChildNodes[index].Attributes != null) && (childNode.ChildNodes[index].Attributes["ID"] != null)) && (childNode.ChildNodes[index].Attributes["ID"].Value == AParam.ID))
                                    {
                                        templateNode = childNode.ChildNodes[index];
                                        if (childNode.Attributes["Name"] != null)
                                        {
                                            AGroupName = childNode.Attributes["Name"].Value;
                                            // Each literal backslash-t pair is removed and a real
                                            // tab is put at the front instead. Example: `A\tB`
                                            // becomes a tab followed by "AB", and `\t\tNet`
                                            // becomes two tabs followed by "Net".
                                            while (AGroupName.Contains(@"\t"))
                                            {
                                                int startIndex = AGroupName.IndexOf(@"\t", StringComparison.Ordinal);
                                                AGroupName = "\t" + AGroupName.Substring(0, startIndex) + AGroupName.Substring(startIndex + 2);
                                            }
                                        }
                                        break;
                                    }
                                }
                                break;
                        }
                        // Stops scanning the params element once either branch has found a match.
                        if (templateNode != null)
                        {
                            break;
                        }
                    }
                    // Only the first "params" element is searched, whether or not it matched.
                    break;
                }
            }
            return templateNode;
        }

        /// <summary>
        /// Linear, case-sensitive check for a param ID in the list.
        /// </summary>
        private bool IsExistParamOnDevice(List<TParam> AParamList, string AParamID)
        {
            for (int i = 0; i < AParamList.Count; i++)
            {
                if (AParamList[i].ID == AParamID)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds to the device every template param, direct or inside a ParamGroup, whose ID is not
        /// already on it. Candidates are collected before any are added, so the existence check
        /// sees only the device's params from before this call.
        /// </summary>
        private void GetParamsFromTemplate(TDeviceNodeData ADeviceNodeData, XmlNode AXMLFrameData)
        {
            List<XmlNode> templateParams = new List<XmlNode>();
            foreach (XmlNode node in AXMLFrameData.ChildNodes)
            {
                string elementName = node.Name.ToLower();
                if (elementName != null)
                {
                    if (!(elementName == "param"))
                    {
                        if (elementName != "paramgroup")
                        {
                            continue;
                        }
                        int index = 0;
                        while (index < node.ChildNodes.Count)
                        {
                            // ParamGroup children are checked one by one. Children without an ID
                            // attribute are skipped.
                            if (((node.ChildNodes[index].Attributes != null) && (node.ChildNodes[index].Attributes["ID"] != null)) && !this.IsExistParamOnDevice(ADeviceNodeData.Params, node.ChildNodes[index].Attributes["ID"].Value))
                            {
                                templateParams.Add(node.ChildNodes[index]);
                            }
                            index++;
                        }
                        continue;
                    }
                    if (((node.Attributes != null) && (node.Attributes["ID"] != null)) && !this.IsExistParamOnDevice(ADeviceNodeData.Params, node.Attributes["ID"].Value))
                    {
                        templateParams.Add(node);
                    }
                }
            }
            for (int i = 0; i < templateParams.Count; i++)
            {
                string visibleName = "";
                if ((templateParams[i].Attributes != null) && (templateParams[i].Attributes["Name"] != null))
                {
                    visibleName = templateParams[i].Attributes["Name"].Value;
                }
                string id = "";
                if ((templateParams[i].Attributes != null) && (templateParams[i].Attributes["ID"] != null))
                {
                    id = templateParams[i].Attributes["ID"].Value;
                }
                string value = "";
                // A list param takes the Value of its first child marked IsDefault="true", or the
                // first child if none is marked. A list with no children gets an empty visible
                // name and an empty value.
                if (((templateParams[i].Attributes != null) && (templateParams[i].Attributes["Type"] != null)) && (templateParams[i].Attributes["Type"].Value.ToLower() == "list"))
                {
                    if (templateParams[i].ChildNodes.Count > 0)
                    {
                        int index = 0;
                        for (int j = 0; j < templateParams[i].ChildNodes.Count; j++)
                        {
                            // bool.Parse throws on IsDefault values other than true or false.
                            if (((templateParams[i].ChildNodes[j].Attributes != null) && (templateParams[i].ChildNodes[j].Attributes["IsDefault"] != null)) && bool.Parse(templateParams[i].ChildNodes[j].Attributes["IsDefault"].Value))
                            {
                                index = j;
                                break;
                            }
                        }
                        value = templateParams[i].ChildNodes[index].Attributes["Value"].Value;
                    }
                    else
                    {
                        visibleName = "";
                    }
                }
                else if (templateParams[i].Attributes["Default"] != null)
                {
                    // A float default is stored with a comma decimal separator whatever the
                    // current culture is. Example: "2.5" is stored as "2,5".
                    if ((templateParams[i].Attributes["Type"] != null) && (templateParams[i].Attributes["Type"].Value.ToLower() == "float"))
                    {
                        value = templateParams[i].Attributes["Default"].Value.Replace(".", ",");
                    }
                    else
                    {
                        value = templateParams[i].Attributes["Default"].Value;
                    }
                }
                // Template nodes with no ID attribute were already filtered out, so this check
                // only guards against an empty ID value.
                if (id != "")
                {
                    ADeviceNodeData.Params.Add(new TParam(id, value, visibleName) { XMLNode = templateParams[i] });
                }
            }
        }

        /// <summary>
        /// Runs the parameter pipeline for a device without showing it. Template params come from
        /// the first "params" element only, then the standard params are added, and GetParamsData
        /// with a null object links nodes, removes params missing from the template and records
        /// drivers for re-saving.
        /// </summary>
        public void FillAllParams(TDeviceNodeData ADeviceNodeData)
        {
            for (int i = 0; i < ADeviceNodeData.ParsedElement.XMLNode.ChildNodes.Count; i++)
            {
                if (ADeviceNodeData.ParsedElement.XMLNode.ChildNodes[i].Name.ToLower() == "params")
                {
                    this.GetParamsFromTemplate(ADeviceNodeData, ADeviceNodeData.ParsedElement.XMLNode.ChildNodes[i]);
                    break;
                }
            }
            this.BuildStandardParams(ADeviceNodeData);
            this.GetParamsData(null, ADeviceNodeData);
        }

        /// <summary>
        /// Records the DeviceNo of the node's BSubDevice once. A repeated call for the same number
        /// leaves the list unchanged. GetParamsData passes the device's driver node here.
        /// </summary>
        public void AddToListIsNeedReSaveForChangedTemplate(TDeviceNodeData ADeviceNodeData)
        {
            if (this.IsNeedReSaveForChangedTemplateList.IndexOf(ADeviceNodeData.BSubDevice.DeviceNo) == -1)
            {
                this.IsNeedReSaveForChangedTemplateList.Add(ADeviceNodeData.BSubDevice.DeviceNo);
            }
        }
    }
}
