/*
 * Opens a configuration window for one driver. CreateTree finds the driver's XML template by
 * driver ID, checks that the template does not need a newer configurator, and hands loading to a
 * modal wait form. Selecting a tree node works out how many children of each type may still be
 * added, wires the Add button and menus to match, and sets the delete controls. ShowParamInFrame
 * turns one template parameter into a typed property on a dynamic object, filling in defaults; for
 * device-list parameters it collects candidate nodes with RecurseFindNodesByNodeTypeID.
 * FFocusLockedProperty is shared state: while it is set, Escape restores the old value and
 * selection changes are ignored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Windows.Forms.Design;
using System.Security.Principal;

using Fors.Bastion.Com;

using TelnoLio.Bastion.IKDv2;

using BastionCommonConst;
using System.Globalization;

namespace DriverConfig
{
#pragma warning disable 618
    public sealed partial class ConfigForm : Form, IExtConfigAsyncCallback
    {
        /// <summary>
        /// Core passed to CreateTree. It can be null, and then the device-count lookup that picks
        /// the window caption is skipped.
        /// </summary>
        IBCore FCore;
        /// <summary>
        /// Driver ID from CreateTree. It forms the template file name, the key for the saved
        /// focused nodes, and the error texts.
        /// </summary>
        int FDrvID;
        /// <summary>
        /// Cleared at the start of every CreateTree and otherwise read and written only through
        /// GetTree and SetTree.
        /// </summary>
        TDrvsNodeData FTree;
        /// <summary>
        /// Adding list of the node that was last selected with room for more children. It is
        /// replaced on each such selection and read for the single-type add element.
        /// </summary>
        List<TParsedElement> FAddingList = new List<TParsedElement>();
        public readonly List<int> ReloadDrvList = new List<int>();
        readonly List<TParamAsNode> FParamAsNodeList = new List<TParamAsNode>();
        /// <summary>
        /// Non-null while a grid value is being edited. Escape handling and TreeView_AfterSelect
        /// both check it.
        /// </summary>
        GridItem FFocusLockedProperty;
        TImportWaitForm FImportWaitForm;
        public readonly List<int> IsNeedReSaveForChangedTemplateList = new List<int>();
        /// <summary>
        /// Config text passed to the first constructor; nothing shown here reads it.
        /// </summary>
        string FNewConfig;
        string FSelectedFilePath = "";

        // Для случаев установки драйверныx параметров
        // после сборки решения и копирования контента в папку устанвки
        Dictionary<int, String> FAllDriversConfig;

        /// <summary>
        /// Both constructors store their own argument and then run the same CreateConfigForm, so
        /// the field the other constructor sets stays at its default.
        /// </summary>
        public ConfigForm(String ANewConfig = "")
        {
            FNewConfig = ANewConfig;

            CreateConfigForm();
        }
                
        public ConfigForm(Dictionary<int, String> AAllDriversConfig)
        {
            FAllDriversConfig = AAllDriversConfig;
            
            CreateConfigForm();
        }

        /// <summary>
        /// Builds the controls and then applies the saved view options. InitializeComponent must
        /// run first, because ChangeChildViewStyle and SetToolbarTextView act on controls it
        /// creates.
        /// </summary>
        public void CreateConfigForm()
        {
            InitializeComponent();
            this.DoubleBuffered = true;

            // A missing saved style falls back to "1", so a first run calls
            // ChangeChildViewStyle(1, false). A stored value that is not an integer makes
            // Int32.Parse throw.
            String lViewStyle = LoadConfigParam("ChildViewStyle");
            if (lViewStyle == "")
            {
                lViewStyle = "1";
            }
            ChangeChildViewStyle(Int32.Parse(lViewStyle), false);

            // A missing toolbar-text setting falls back to "false". A stored value other than
            // true/false makes bool.Parse throw.
            String lShowText = LoadConfigParam("ShowTextOnToolbar");
            if (lShowText == "")
            {
                lShowText = "false";
            }
            SetToolbarTextView(bool.Parse(lShowText));
        }

        /// <summary>
        /// Handled keys are neutralised by setting the message's WParam to zero rather than by the
        /// return value, which is false in every branch.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message AMsg, Keys AKeyData)
        {
            // Escape is taken over only while a property is being edited; then the old parameter
            // value is put back.
            if ((AKeyData == Keys.Escape) && (FFocusLockedProperty != null))
            {
                // при редактировании поля пришла клавиша Escape
                // Отменяем ввод, Возвращаем старое значение
                AMsg.WParam = IntPtr.Zero;
                SetOldValueParam();
            }
            else if ((AKeyData == (Keys.S | Keys.Control)) && (SaveAllButton.Enabled))
            {
                AMsg.WParam = IntPtr.Zero;
                SaveAllButton_Click(null, EventArgs.Empty);
            }
            else if (AKeyData == (Keys.Q | Keys.Control))
            {
                AMsg.WParam = IntPtr.Zero;
                Close();
            }
            else if ((AKeyData == (Keys.C | Keys.Control)) ||
              (AKeyData == (Keys.V | Keys.Control)) ||
              (AKeyData == (Keys.X | Keys.Control)) ||
              (AKeyData == (Keys.LButton | Keys.MButton | Keys.Back | Keys.Space | Keys.Shift)) ||
              (AKeyData == (Keys.LButton | Keys.MButton | Keys.Back | Keys.Space | Keys.Control)) ||
              (AKeyData == (Keys.RButton | Keys.MButton | Keys.Back | Keys.Space | Keys.Shift)))
            {
                if (PropertyGrid.SelectedGridItem != null)
                {
                    // если находимся в режиме редактирования, запрещаем аккордеонный обработчик надсюу
                    AMsg.WParam = IntPtr.Zero;
                }
            }
            return false;
        }

        // подготватвливает окно для редактирования конфигурации по заданному b-core.
        public void CreateTree(IBCore ACore, int ADrvID)
        {
            // Core and ID are stored before the template search, because the error paths below
            // report FDrvID.
            FCore = ACore;
            FDrvID = ADrvID;

            // The old tree is dropped, and the toolbar and tabs are disabled until loading
            // finishes. TreeView_AfterSelect re-enables the toolbar only if a node ends up
            // selected.
            FTree = null;

            ToolStrip.Enabled = false;
            TabControl.Visible = false;

            XmlDocument lXMLDoc = new XmlDocument();
            try
            {
                // ищем файл конфигурации в корневой папке
                String lPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // получить доступ к корневой папке конфигуратора драйверов
                if (lPath != null)
                {
                    // Searches every folder below the parent of the executable's folder for
                    // "<ID>.xml", for example "42.xml" for driver 42, and loads the first path
                    // returned.
                    String[] lConfigFilePath = Directory.GetFiles(Directory.GetParent(lPath).FullName, ADrvID + ".xml", SearchOption.AllDirectories);
                    if (lConfigFilePath.Any())
                    {
                        lXMLDoc.Load(lConfigFilePath[0]);
                        
                        // The caption starts as the "many" form and switches to the "one" form
                        // only when the core reports exactly one logical device for this driver.
                        // Any exception from that lookup is swallowed, so the caption stays
                        // "many".
                        Text = TConst.ConfigCaptionMany;
                        if (FCore != null)
                        {
                            // в системе есть доступные экстеры
                            try
                            {
                                if ((FCore.DeviceManager.LogicDeviceListByDriverID(FDrvID) as IBUnknownList).Count == 1)
                                {
                                    // найдено одно физическое устройство - указываем, что работаем только с этим драйвером.
                                    Text = TConst.ConfigCaptionOne;
                                }
                            }
                            catch
                            {

                            }
                        }
                        // A template without a DrvClassName attribute throws here, and the outer
                        // catch reports it as a missing template.
                        Text += " \"" + lXMLDoc.DocumentElement.Attributes["DrvClassName"].Value + "\"";

                        // Builds the running version as Major, the culture's decimal separator,
                        // then Minor, so version 2.1 parses to 2.1 whatever the culture.
                        float lConfiguratorCurrVersion = float.Parse(Assembly.GetExecutingAssembly().GetName().Version.Major + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + Assembly.GetExecutingAssembly().GetName().Version.Minor);
                        // The template's ConfiguratorVersion uses a dot, which is swapped for the
                        // culture separator before parsing. A higher value shows an error and
                        // closes the form; a missing attribute skips the check.
                        if (lXMLDoc.DocumentElement.Attributes["ConfiguratorVersion"] != null &&
                            float.Parse(lXMLDoc.DocumentElement.Attributes["ConfiguratorVersion"].Value.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)) > lConfiguratorCurrVersion)
                        {
                            MessageBox.Show("Шаблон драйвера " + lXMLDoc.DocumentElement.Attributes["DrvClassName"].Value + " не поддерживается текущей версией конфигуратора. Для продолжения необходимо обновить конфигуратор.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            Close();
                            return;
                        }
                    }
                    else
                    {
                        // No template file anywhere under the search root: report, close and stop.
                        MessageBox.Show("Не найден шаблон драйвера.", Text, MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        Close();
                        return;
                    }
                }
                else
                {
                    // The executable's folder could not be determined, so there is no root to
                    // search.
                    MessageBox.Show("Ошибка поиска шаблона драйвера", Text, MessageBoxButtons.OK,MessageBoxIcon.Error);
                    Close();
                    return;
                }
            }
            catch (Exception lException)
            {
                // Any exception from the search, load or version parsing is logged and shown, and
                // the form is closed. The return keeps the wait form from opening.
                TLogCommonFunc.ErrorMes("Не найден шаблон конфигуратора драйвера с ID=" + FDrvID + ": " + lException.Message);
                MessageBox.Show("Не найден шаблон конфигуратора драйвера с ID=" + FDrvID, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // заполняем дерево
            new TWaitForm(this, TLongOperationID.Load, ACore, ADrvID, lXMLDoc, LoadConfigParam(TConst.FocusedNodes + FDrvID)).ShowDialog();

            // After the modal load returns, the selection handler is run with null arguments,
            // which it ignores, to refresh the toolbar and frames for whatever node is now
            // selected.
            TreeView_AfterSelect(null, null);
        }

        /// <summary>
        /// Gives outside code the tree held by the form.
        /// </summary>
        public TDrvsNodeData GetTree()
        {
            return FTree;
        }

        /// <summary>
        /// Lets outside code replace the tree held by the form.
        /// </summary>
        public void SetTree(TDrvsNodeData ATree)
        {
            FTree = ATree;
        }

        // реакция на изменения выделенного наследника
        public void TreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Ignoring the selection while a value is being edited keeps the grid bound to the
            // node being edited.
            if (FFocusLockedProperty != null)
            {
                // если сейчас идет редактирование значения МЕ, выходим
                return;
            }
            bool isAdd = false;

            // The list-delete item is disabled on every selection and is not re-enabled in this
            // handler.
            DelListMenuItem.Enabled = false;

            // With no node selected, nothing below runs, so the toolbar keeps the state CreateTree
            // or an earlier selection left.
            if (TreeView.SelectedNode != null)
            {

                // Each tree node's Tag is expected to be a TDeviceNodeData; any other Tag makes
                // this cast throw.
                TDeviceNodeData lNode = (TDeviceNodeData)TreeView.SelectedNode.Tag;

                AddMenuItem.DropDownItems.Clear();

                if (lNode.AddingList.Count > 0)
                {
                    // Total capacity is the sum of MaxAddr over all addable types, capped by
                    // MaxChildCount when that is positive. Example: types with 4 and 8 give 12, a
                    // cap of 10 lowers it to 10, and a node that already has 10 children cannot
                    // take more.
                    int lMaxAddr = 0;

                    // 1. Ищем кол-во возможных узлов
                    for (int i = 0; i < lNode.AddingList.Count; i++)
                    {
                        lMaxAddr += lNode.AddingList[i].MaxAddr;
                    }

                    // если есть ограничение на кол-во дочерних элементов
                    if (lNode.ParsedElement.MaxChildCount > 0 && lMaxAddr > lNode.ParsedElement.MaxChildCount)
                    {
                        // то больше добавить не даем
                        lMaxAddr = lNode.ParsedElement.MaxChildCount;
                    }
                    // Adding is allowed only while the capacity is above the current child count.
                    if (lMaxAddr > lNode.Count)
                    {
                        // 2 Разрешаем добавление
                        isAdd = true;
                        FAddingList = lNode.AddingList;

                        // 3 Сбрасываем обработчики события Click

                        AddMenuItem.DropDownItems.Clear();

                        // Both possible handlers are removed before one is attached, so repeated
                        // selections do not stack handlers. The menu left in the button's Tag by
                        // an earlier selection is disposed.
                        AddNodesButton.Click -= AddNodeClick;
                        AddNodesButton.Click -= AddNodesClick;
                        TreeContextMenu.Items[0].Click -= AddNodeClick;
                        (AddNodesButton.Tag as ContextMenu)?.Dispose();

                        // передаем параметры добавляемых элементов в Tag кнопки
                        if (lNode.AddingList.Count == 1)
                        {
                            // у элемента только один тип добавляемых узлов
                            TAddingElementFromMenu lAddingElement = new TAddingElementFromMenu { MaxCount = FAddingList[0].MaxAddr };
                            // Single type: the remaining count is MaxAddr, lowered to a positive
                            // MaxChildCount, minus the existing children. Example: MaxAddr 16, cap
                            // 8, 3 children gives 5.
                            if (lNode.ParsedElement.MaxChildCount > 0 &&
                                lNode.ParsedElement.MaxChildCount < lAddingElement.MaxCount)
                            {
                                lAddingElement.MaxCount = lNode.ParsedElement.MaxChildCount;
                            }
                            lAddingElement.MaxCount -= lNode.Count;
                            lAddingElement.Node = FAddingList[0].XMLNode;

                            // The button and the first context-menu item share one handler and one
                            // add element.
                            AddNodesButton.Click += AddNodeClick;
                            TreeContextMenu.Items[0].Click += AddNodeClick;

                            AddNodesButton.Tag = lAddingElement;
                            TreeContextMenu.Items[0].Tag = lAddingElement;
                        }
                        else
                        {
                            // больше одного типа добавляемых узлов
                            // создаем кнопку для нескольких типов добавляемых напрявлений
                            ContextMenu lMenu = new ContextMenu();

                            // Several types: the button opens a menu through AddNodesClick. Each
                            // type gets a ContextMenu item and a toolbar drop-down item that share
                            // one add element.
                            AddNodesButton.Click += AddNodesClick;
                            for (int i = 0; i < lNode.AddingList.Count; i++)
                            {
                                // Per type, the room left is MaxAddr minus existing children of
                                // the same DevType, then capped by the overall room MaxChildCount
                                // minus all children. Example: MaxAddr 8 with 2 of that type gives
                                // 6, and a cap of 6 with 5 children lowers it to 1.
                                int lMax = 0;
                                for (int j = 0; j < lNode.Count; j++)
                                {
                                    if (lNode[j].DevType == lNode.AddingList[i].DevType)
                                    {
                                        lMax++;
                                    }
                                }
                                lMax = lNode.AddingList[i].MaxAddr - lMax;

                                // если есть ограничение на кол-во дочерних элементов
                                if (lNode.ParsedElement.MaxChildCount > 0 &&
                                    lMax > lNode.ParsedElement.MaxChildCount - lNode.Count)
                                {
                                    // то больше добавить не даем
                                    lMax = lNode.ParsedElement.MaxChildCount - lNode.Count;
                                }

                                TAddingElementFromMenu lAddingElement = new TAddingElementFromMenu
                                {
                                    MaxCount = lMax,
                                    Node = lNode.AddingList[i].XMLNode
                                };

                                string lName = "";
                                // The menu text keeps the whitespace-separated words of the type
                                // name, dropping empty pieces and words that start with '%'. For
                                // example, "Channel %d input" becomes "Channel input".
                                string[] lStrings = Regex.Split(lNode.AddingList[i].Name, @"\s",
                                    RegexOptions.Singleline);
                                for (int j = 0; j < lStrings.Length; j++)
                                {
                                    if (lStrings[j] != "" && lStrings[j][0] != '%')
                                    {
                                        lName += lStrings[j] + " ";
                                    }
                                }
                                lName = lName.Trim();

                                MenuItem lMenuItem = new MenuItem { Text = lName, Tag = lAddingElement };
                                lMenuItem.Click += AddNodeClickFromMenu;
                                lMenu.MenuItems.Add(lMenuItem);

                                ToolStripMenuItem lToolStripMenuItem = new ToolStripMenuItem { Text = lName, Tag = lAddingElement };
                                lToolStripMenuItem.Click += AddNodeClickFromMenu;
                                AddMenuItem.DropDownItems.Add(lToolStripMenuItem);

                                // A type with no room left still appears in both menus, but
                                // disabled.
                                lMenuItem.Enabled = lMax > 0;
                                lToolStripMenuItem.Enabled = lMenuItem.Enabled;
                            }
                            // This menu is disposed on the next selection that allows adding.
                            AddNodesButton.Tag = lMenu;
                        }
                    }
                }
                AddNodesButton.Enabled = isAdd;
                AddMenuItem.Enabled = isAdd;

                // A node can be deleted if it is not a default node and its element allows
                // add/delete. Otherwise, for a node with children, IsChildDeleting decides.
                DelNodesButton.Enabled = !lNode.ParsedElement.IsDefaultNode && lNode.ParsedElement.IsAddDel;
                if (!DelNodesButton.Enabled && lNode.Count > 0)
                {
                    DelNodesButton.Enabled = IsChildDeleting(lNode);
                }
                DelMenuItem.Enabled = DelNodesButton.Enabled;

                // The toolbar is enabled before the frames are shown for the new node.
                ToolStrip.Enabled = true;
                ShowFrames();
            }
        }

        // заполняем вкладку с дочерними узлами
        public void ShowChildOnRightFrame()
        {
            // Rebuilds the child list from the selected tree node's direct children, one row per
            // child with name, device type text and address.
            if (TreeView.SelectedNode != null)
            {
                ChildListView.BeginUpdate();
                // The wait cursor and the list update are restored in finally, so an exception
                // while filling rows does not leave the list frozen.
                this.Cursor = Cursors.WaitCursor;
                try
                {
                    ChildListView.Items.Clear();
                    for (int i = 0; i < TreeView.SelectedNode.Nodes.Count; i++)
                    {
                        TDeviceNodeData node = (TDeviceNodeData)TreeView.SelectedNode.Nodes[i].Tag;
                        ListViewItem lLVI = new ListViewItem { Text = node.BSubDevice.Name, Tag = node, ImageIndex = node.ParsedElement.IconIndex };
                        lLVI.SubItems.Add(new ListViewItem.ListViewSubItem { Text = TConst.GetDevTypeByID(node.BSubDevice.DevType) });
                        lLVI.SubItems.Add(new ListViewItem.ListViewSubItem { Text = node.BSubDevice.Address.ToString() });
                        ChildListView.Items.Add(lLVI);
                    }
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                    ChildListView.EndUpdate();
                }
            }
            // Column sizes are recalculated through the resize handler even when nothing is
            // selected.
            ConfigForm_ResizeEnd(null, EventArgs.Empty);
        }

        // заполняем грид параметрами
        private void ShowParamInFrame(TDynamicObject AParamObject, TParam AParam, XmlNode AXMLNode,
            String AGroupName, TDeviceNodeData ADeviceNodeData)
        {
            // The "ID" parameter always gets a fixed visible name and is forced read-only below,
            // whatever the template says.
            String lVisibleName = AParam.VisibleName;

            if (AParam.ID == "ID")
            {
                lVisibleName = "Уникальный идентификатор";
            }

            // The Type attribute decides which kind of property is added. It defaults to "string"
            // and is compared in lower case.
            String lType = "string";

            if (AXMLNode.Attributes["Type"] != null)
            {
                lType = AXMLNode.Attributes["Type"].Value.ToLower();
            }

            String lDefaultValue = "";

            if (AXMLNode.Attributes["Default"] != null)
            {
                lDefaultValue = AXMLNode.Attributes["Default"].Value;
            }

            // A bool with no Default attribute defaults to "false", so an empty value below also
            // becomes "false".
            if (lDefaultValue == "" && lType == "bool")
            {
                lDefaultValue = "false";
            }

            String lValue = AParam.Value;

            // An empty stored value is replaced by the template default before it is converted by
            // type.
            if (lValue == "")
            {
                lValue = lDefaultValue;
            }

            bool lReadOnly = false;

            if (AXMLNode.Attributes["ReadOnly"] != null)
            {
                lReadOnly = (AXMLNode.Attributes["ReadOnly"].Value.ToLower() == "true");
            }

            if (AParam.ID == "ID")
            {
                lReadOnly = true;
            }

            bool lIsRequired = false;

            if (AXMLNode.Attributes["IsRequired"] != null)
            {
                lIsRequired = (AXMLNode.Attributes["IsRequired"].Value.ToLower() == "true");
            }

            // Any exception while converting or adding is swallowed, so a parameter with a value
            // that does not parse is left out of the grid.
            try
            {
                switch (lType.ToLower())
                {
                    case "string":
                        {
                            // The Name parameter of a selected node becomes a name property that
                            // also carries the node's default name.
                            if (AParam.ID == "Name" && TreeView.SelectedNode != null)
                            {
                                AParamObject.AddNameProperty(AParam.ID, lVisibleName, lValue, AGroupName,
                                    lReadOnly,
                                    ((TDeviceNodeData)TreeView.SelectedNode.Tag).GetDefaultName(),
                                    GetHintText(AXMLNode));
                            }
                            else
                            {
                                AParamObject.AddProperty(AParam.ID, lVisibleName, lValue, AGroupName, lReadOnly,
                                    lDefaultValue, lIsRequired, GetHintText(AXMLNode));
                            }
                        }
                        break;
                        
                    case "int":
                        {
                            // An int value is trimmed, and an empty value or default becomes "0".
                            // Both are passed on as text.
                            lValue = lValue.Trim();
                            if (lValue == "")
                            {
                                lValue = "0";
                            }

                            if (lDefaultValue == "")
                            {
                                lDefaultValue = "0";
                            }
                            AParamObject.AddProperty(AParam.ID, lVisibleName, lValue, AGroupName, lReadOnly,
                                lDefaultValue, lIsRequired, GetHintText(AXMLNode));
                        }
                        break;

                    case "float":
                        {
                            // A float value and default are parsed with NumberStyles.Any in the
                            // current culture and passed on as text formatted by that culture.
                            if (lValue == "")
                            {
                                lValue = "0";
                            }

                            if (lDefaultValue == "")
                            {
                                lDefaultValue = "0";
                            }

                            AParamObject.AddProperty(AParam.ID, lVisibleName, 
                                float.Parse(lValue, NumberStyles.Any, CultureInfo.CurrentCulture).ToString()
                                , AGroupName, lReadOnly,
                                float.Parse(lDefaultValue, NumberStyles.Any, CultureInfo.CurrentCulture).ToString()
                                , lIsRequired, GetHintText(AXMLNode));
                            break;
                        }

                    case "bool":
                        {
                            // A bool value is trimmed and lower-cased before bool.Parse; anything
                            // but true/false throws and is caught above.
                            lValue = lValue.Trim().ToLower();
                            AParamObject.AddProperty(AParam.ID, lVisibleName, bool.Parse(lValue), AGroupName, lReadOnly,
                                lDefaultValue.ToLower(), lIsRequired, GetHintText(AXMLNode));
                        }
                        break;

                    case "list":
                        {
                            // ищем элемент по умолчанию
                            int lSelectItem = -1;
                            int lDefaultSelectItem = 0;
                            List<String> lListItem = new List<string>();
                            for (int i = 0; i < AXMLNode.ChildNodes.Count; i++)
                            {
                                if (AXMLNode.ChildNodes[i].Name.ToLower() == "listitem")
                                {
                                    if (AXMLNode.ChildNodes[i].Attributes != null &&
                                        AXMLNode.ChildNodes[i].Attributes["Value"] != null)
                                    {
                                        lListItem.Add(AXMLNode.ChildNodes[i].Attributes["Value"].Value);
                                        if (AXMLNode.ChildNodes[i].Attributes["Value"].Value == lValue)
                                        {
                                            lSelectItem = lListItem.Count - 1;
                                        }
                                        if (AXMLNode.ChildNodes[i].Attributes["IsDefault"] != null &&
                                            Boolean.Parse(AXMLNode.ChildNodes[i].Attributes["IsDefault"].Value))
                                        {
                                            if (lDefaultSelectItem == 0)
                                            {
                                                lDefaultSelectItem = lListItem.Count - 1;
                                            }
                                        }
                                    }
                                }
                            }

                            if (lSelectItem == -1)
                            {
                                lSelectItem = lDefaultSelectItem;
                            }
                            if (lSelectItem > lListItem.Count || lSelectItem == -1)
                            {
                                lSelectItem = 0;
                            }

                            if (lDefaultSelectItem > lListItem.Count || lSelectItem == -1)
                            {
                                lDefaultValue = lListItem[lSelectItem];
                            }
                            else
                            {
                                lDefaultValue = lListItem[lDefaultSelectItem];
                            }

                            // The list property is added only when at least one item was
                            // collected.
                            if (lListItem.Count > 0)
                            {
                                AParamObject.AddListProperty(AParam.ID, lVisibleName, lListItem, AGroupName,
                                    lReadOnly,
                                    lDefaultValue, GetHintText(AXMLNode),
                                    lSelectItem);
                            }
                        }
                        break;

                    case "devicelist":
                        {
                            // Device lists are relative to the selected node, so nothing is added
                            // without a selection.
                            if (TreeView.SelectedNode == null)
                            {
                                break;
                            }

                            // Index 0 is an empty node that stands for choosing no device, so the
                            // list is never empty.
                            List<TDeviceNodeData> lDeviceList = new List<TDeviceNodeData>
                                                                {
                                                                    new TDeviceNodeData()
                                                                };

                            for (int i = 0; i < AXMLNode.ChildNodes.Count; i++)
                            {
                                if (AXMLNode.ChildNodes[i].Name.ToLower() == "devicelistitem")
                                {
                                    // Only devicelistitem entries with a positive NodeTypeID are
                                    // searched.
                                    if (AXMLNode.ChildNodes[i].Attributes != null &&
                                        (AXMLNode.ChildNodes[i].Attributes["NodeTypeID"] != null &&
                                         Int32.Parse(AXMLNode.ChildNodes[i].Attributes["NodeTypeID"].Value) > 0
                                         )
                                        )
                                    {
                                        TDeviceNodeData lDeviceNode = (TDeviceNodeData)TreeView.SelectedNode.Tag;
                                        bool lIsNeedRecurseLevels = true;
                                        if (AXMLNode.ChildNodes[i].Attributes["SearchLevels"] != null)
                                        {
                                            // SearchLevels picks the search root. CurrentLevel
                                            // searches the parent's direct children, which are the
                                            // siblings. CurrentLevelAndChilds searches from the
                                            // parent down. AllDriver searches from the driver
                                            // node. A missing or other value searches down from
                                            // the selected node.
                                            switch (AXMLNode.ChildNodes[i].Attributes["SearchLevels"].Value)
                                            {
                                                case "CurrentLevel":
                                                    if (lDeviceNode.Parent != null)
                                                    {
                                                        lDeviceNode = lDeviceNode.Parent;
                                                    }
                                                    lIsNeedRecurseLevels = false; 
                                                    break;

                                                case "CurrentLevelAndChilds":
                                                    if (lDeviceNode.Parent != null)
                                                    {
                                                        lDeviceNode = lDeviceNode.Parent;
                                                    }
                                                    break;

                                                case "AllDriver":
                                                    lDeviceNode = ((TDeviceNodeData)TreeView.SelectedNode.Tag).Driver;
                                                    break;
                                            }
                                        }
                                        // The selected node is passed separately so that it never
                                        // appears in its own list.
                                        RecurseFindNodesByNodeTypeID(TreeView.SelectedNode.Tag as TDeviceNodeData, lDeviceNode, Int32.Parse(AXMLNode.ChildNodes[i].Attributes["NodeTypeID"].Value), ref lDeviceList, lIsNeedRecurseLevels);
                                    }
                                }
                            }
                            // значение из разметки это SDN выбранного узла. Нам нужно найти ID выбранного элемента
                            // ID выбранного элемента по умолчанию равно 0
                            int lSelectedIndex = -1;
                            // The stored value is the SDN of the chosen device. Zero or text that
                            // does not parse selects the empty entry; otherwise the first entry
                            // with a matching SDN is chosen.
                            int lSdn;

                            Int32.TryParse(lValue, out lSdn);
                            if (lSdn == 0)
                            {
                                lSelectedIndex = 0;
                            }
                            else
                            {
                                for (int i = 0; i < lDeviceList.Count; i++) // ищем SDN
                                {
                                    if (lDeviceList[i].BSubDevice != null && lDeviceList[i].BSubDevice.SDN == lSdn)
                                    {
                                        lSelectedIndex = i;
                                        break;
                                    }
                                }
                            }

                            // An SDN that is not found in the list falls back to the empty entry.
                            if (lSelectedIndex > lDeviceList.Count || lSelectedIndex == -1)
                            {
                                //BSubDevice не был найден, выбираем None
                                lSelectedIndex = 0;
                            }


                            // The default shown is the empty entry's name, or the chosen device's
                            // SDN as text.
                            if (lDeviceList[lSelectedIndex].BSubDevice == null)
                            {
                                lDefaultValue = lDeviceList[lSelectedIndex].Name;
                            }
                            else
                            {
                                lDefaultValue = lDeviceList[lSelectedIndex].BSubDevice.SDN.ToString();
                            }


                            AParamObject.AddDevListProperty(AParam.ID, lVisibleName, lDeviceList, AGroupName, lReadOnly,
                                lDefaultValue, GetHintText(AXMLNode),
                                lSelectedIndex);
                        }
                        break;

                    case "filepath":
                        // Path and password types receive the raw stored value, not the value with
                        // the template default filled in.
                        AParamObject.AddFilePathProperty(AParam.ID, lVisibleName, AParam.Value, AGroupName, lReadOnly, lDefaultValue,
                            lIsRequired, GetHintText(AXMLNode));
                        break;

                    case "dirpath":
                        AParamObject.AddDirPathProperty(AParam.ID, lVisibleName, AParam.Value, AGroupName, lReadOnly, lDefaultValue,
                            lIsRequired, GetHintText(AXMLNode));
                        break;

                    case "pass":
                        AParamObject.AddPassProperty(AParam.ID, lVisibleName, AParam.Value, AGroupName, lReadOnly, lDefaultValue,
                            lIsRequired, GetHintText(AXMLNode));
                        break;

                    case "calc":
                        // A calc parameter turns its Default attribute into a branch string for
                        // this node and passes the node's address.
                        String lBranchStringForCalc = TConst.GetBranchStringForCalc(lDefaultValue, ADeviceNodeData);
                        AParamObject.AddCalcProperty(AParam.ID, lVisibleName, lBranchStringForCalc, AGroupName, lReadOnly, ADeviceNodeData.Addr.ToString(), lIsRequired, GetHintText(AXMLNode));
                        break;
                }

            }
            catch
            { }
        }

        /// <summary>
        /// Adds the direct children of AParentNode whose positive NodeTypeID matches, skipping
        /// ADeviceNode. When recursion is on, it then descends into each child in order, so each
        /// level is listed before the subtrees below it. AParentNode itself is never tested.
        /// </summary>
        private static void RecurseFindNodesByNodeTypeID(TDeviceNodeData ADeviceNode, TDeviceNodeData AParentNode, int ANodeTypeID, ref List<TDeviceNodeData> ANodeList, Boolean AIsNeedRecurse)
        {
            for (int i = 0; i < AParentNode.Count; i++)
            {
                if (AParentNode[i].ParsedElement.NodeTypeID > 0 && AParentNode[i].ParsedElement.NodeTypeID == ANodeTypeID && AParentNode[i] != ADeviceNode)
                {
                    ANodeList.Add(AParentNode[i]);
                }
            }

            if (AIsNeedRecurse)
            {
                for (int i = 0; i < AParentNode.Count; i++)
                {
                    RecurseFindNodesByNodeTypeID(ADeviceNode, AParentNode[i], ANodeTypeID, ref ANodeList, true);
                }
            }
        }

        /// <summary>
        /// Removes the page only if it is currently shown, so hiding it twice does nothing.
        /// </summary>
        private void HidePage(TabPage ATabPage)
        {
            if (TabControl.TabPages.Contains(ATabPage))
            {
                TabControl.TabPages.Remove(ATabPage);
            }
        }

        /// <summary>
        /// Keeps the tab order Params, Config, Group, Child. Each page asks for its fixed index,
        /// lowered to the current tab count when fewer tabs exist. Example: with only Params shown,
        /// GroupTabPage goes in at index 1.
        /// </summary>
        private void ShowPage(TabPage ATabPage)
        {
            int lPos = 0;
            switch (ATabPage.Name)
            {
                case "ParamsTabPage":
                    lPos = 0;
                    break;

                case "ConfigTabPage":
                    if (TabControl.TabCount > 0)
                    {
                        lPos = 1;
                    }
                    else
                    {
                        lPos = TabControl.TabCount;
                    }
                    break;

                case "GroupTabPage":
                    if (TabControl.TabCount > 1)
                    {
                        lPos = 2;
                    }
                    else
                    {
                        lPos = TabControl.TabCount;
                    }
                    break;

                case "ChildTabPage":
                    if (TabControl.TabCount > 2)
                    {
                        lPos = 3;
                    }
                    else
                    {
                        lPos = TabControl.TabCount;
                    }
                    break;
            }
            // A page that is already shown is not inserted again.
            if (!TabControl.TabPages.Contains(ATabPage))
            {
                if (TabControl.TabPages.Count == 0)
                {
                    TabControl.TabPages.Add(ATabPage);
                }
                else
                {
                    TabControl.TabPages.Insert(lPos, ATabPage);
                }
            }
            // The tab-change handler runs even when the page was already shown, so the visible
            // page is always refreshed.
            TabControl_SelectedIndexChanged(null, EventArgs.Empty);
        }
#pragma warning restore 618
    }
}
