/*
 * Drives the driver configurator through Cfg, which builds a ConfigForm on a Rig's host core,
 * selects nodes by paths of node texts, edits grid parameters as a user would and calls form
 * handlers by reflection. Each dialog an action opens needs its answer queued before that action:
 * the Modals timer answers open modal forms in queue order from inside their message loops, and it
 * leaves a form open while the queue is empty. Assertions check both the form's in-memory tree and
 * what a save writes to the rig. Disposing Cfg answers No to any unsaved-changes prompt, closes
 * the form and disposes the rig.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DriverConfig;
using Xunit;

namespace PunktirA.Tests
{
    /// <summary>The configurator's jobs, through ConfigForm and its dialogs under Xvfb.</summary>
    public class ConfigTests
    {
        /// <summary>
        /// With the default rig and driver 379, the form should show a single root with three
        /// default branches in this order and have a node selected after loading. Save should stay
        /// disabled, because loading on its own marks nothing as changed.
        /// </summary>
        [Fact]
        public void OpensWithTheTreeBuiltFromTheHostTree()
        {
            using (var cfg = new Cfg())
            {
                Assert.Equal("Конфигуратор драйвера \"Пунктир-А\"", cfg.Form.Text);
                Assert.Single(cfg.Tree.Nodes);
                Assert.Equal(new[] { "Сервер интеграции", "Сегменты охраны", "Периметры" }, cfg.Tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.NotNull(cfg.Tree.SelectedNode);
                Assert.False(cfg.CanSave);
            }
        }

        [Fact]
        public void BrowsingShowsParamsAndChildren()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                // Item climbs from the grid's selected item to its root and searches depth-first
                // by property name, so it finds Distance whatever category holds it. 150 is the
                // distance the rig's tree gives Датчик 2, and later tests check saves and reloads
                // against that value.
                Assert.Equal("150", cfg.Item("Distance").Value.ToString());
                // GetParamByID reads the node data rather than the grid, so this checks the model
                // behind the grid.
                Assert.Equal("ДД-А", cfg.Selected.GetParamByID("Type").Value);
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики");
                // Selecting a branch fills ChildListView with that branch's children in tree
                // order.
                Assert.Equal(new[] { "Датчик 1", "Датчик 2" }, cfg.Get<ListView>("ChildListView").Items.Cast<ListViewItem>().Select(i => i.Text));
            }
        }

        [Fact]
        public void EditsAParameterAndSavesToTheHost()
        {
            using (var cfg = new Cfg())
            {
                int reloads = 0;
                // Counts the reload requests that the host core receives; the form is expected to
                // make exactly one by the time it closes after a save.
                cfg.Rig.HostCore.ReloadRequested += id => reloads++;
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                cfg.Edit("Distance", "250");
                cfg.Edit("Name", "Датчик у ворот");
                Assert.Equal("Датчик у ворот", cfg.Selected.GetParamByID("Name").Value);   // what an export writes
                Assert.True(cfg.CanSave);
                // Saving must clear CanSave and write through to the rig. SDN 15 in the rig's tree
                // is Датчик 2, and its name and Distance are checked both in the live tree and in
                // the tree file.
                cfg.Click("SaveAllButton");
                Assert.False(cfg.CanSave);
                Assert.Equal("Датчик у ворот", cfg.Rig.Tree.GetBySdn(15).Name);
                // The file check matches the exact text, so a change in the attribute order or
                // spacing of saved params fails it even when the value is right.
                Assert.Contains("<Param Name=\"Distance\" Value=\"250\" />", File.ReadAllText(cfg.Rig.TreeFile));
                Assert.Equal("250", cfg.Rig.Tree.GetBySdn(15).Params.ReadStr("Distance", ""));
                cfg.Form.Close();
                // The count is read only after Close, so the single request may come from the save
                // or from the close; two requests would fail.
                Assert.Equal(1, reloads);
            }
        }
    
        /// <summary>
        /// Texts of the selected node's direct children, in order.
        /// </summary>
        private static string[] Children(Cfg cfg) => cfg.Tree.SelectedNode.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        /// <summary>
        /// The root's third child, which the first test shows to be Периметры, and then its first
        /// perimeter.
        /// </summary>
        private static TDeviceNodeData Perimeter(Cfg cfg) => cfg.Form.GetTree()[0][2][0];

        [Fact]
        public void AddsSeveralNodesThroughTheCountDialog()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики");
                // The handler is queued before the click so that the count dialog is answered from
                // its own message loop: it sets the count to 2 and presses AddButton.
                cfg.Answer(f => { Cfg.Get<NumericUpDown>(f, "CountUpDown").Value = 2; Cfg.Get<Button>(f, "AddButton").PerformClick(); });
                cfg.Click("AddNodesButton");
                Assert.Equal(new[] { "Датчик 1", "Датчик 2", "Датчик 3", "Датчик 4" }, Children(cfg));
                // Selected enumerates its children. Skipping the two stored sensors leaves the two
                // added ones, which take the next free addresses, 3 and 4.
                Assert.Equal(new[] { 3, 4 }, cfg.Selected.Skip(2).Select(d => d.BSubDevice.Address));
                Assert.True(cfg.CanSave);
                cfg.Click("SaveAllButton");
                // SDN 13 is the Датчики branch in the host tree. After the save it must hold four
                // devices, each with a positive SDN, so every added node was created in the host.
                Assert.Equal(4, cfg.Rig.Tree.GetBySdn(13).Children.Count());
                Assert.DoesNotContain(cfg.Rig.Tree.GetBySdn(13).Children, d => d.SDN <= 0);
            }
        }

        [Fact]
        public void DeletesANodeWithItsGroupMembershipAndFromTheChildList()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                // Yes answers the delete confirmation that DelNodesButton opens.
                cfg.Answer(DialogResult.Yes);
                cfg.Click("DelNodesButton");
                // Deleting the selected node moves the selection to its parent branch.
                Assert.Equal("Датчики", cfg.Tree.SelectedNode.Text);
                Assert.Equal(new[] { "Датчик 1" }, Children(cfg));
                // Датчик 2 also leaves Периметр 1's group, so deleting a node clears its group
                // membership in memory before any save.
                Assert.Equal(new[] { "Датчик 1" }, Perimeter(cfg).GroupedList.Select(d => d.Name));

                // The second deletion goes through the child tab: the tab is shown and messages
                // are pumped, the one remaining item is selected, another Yes is queued, and then
                // the menu handler is called with a null sender.
                cfg.Get<TabControl>("TabControl").SelectedTab = cfg.Get<TabPage>("ChildTabPage");
                Application.DoEvents();
                cfg.Get<ListView>("ChildListView").Items[0].Selected = true;
                cfg.Answer(DialogResult.Yes);
                cfg.Call("DelListMenuItem_Click", null, System.EventArgs.Empty);
                Assert.Empty(Children(cfg));
                cfg.Click("SaveAllButton");
                // After the save, SDN 14 (Датчик 1 in the rig's tree) is gone from the host and
                // the branch is empty.
                Assert.Empty(cfg.Rig.Tree.GetBySdn(13).Children);
                Assert.Null(cfg.Rig.Tree.GetBySdn(14));
            }
        }

        [Fact]
        public void ClearsTheDriverConfigurationButKeepsDefaultNodes()
        {
            using (var cfg = new Cfg())
            {
                // Select with no path selects the driver root, which is where the clear link acts.
                cfg.Select();
                cfg.Answer(DialogResult.Yes);
                // The link handler is called by reflection with null arguments after the
                // confirmation is queued. The three default branches survive, segments and
                // perimeters are emptied, and the clear counts as an unsaved change.
                cfg.Call("ImportClearLink_LinkClicked", null, null);
                Assert.Equal(new[] { "Сервер интеграции", "Сегменты охраны", "Периметры" }, Children(cfg));
                Assert.Equal(0, cfg.Form.GetTree()[0][1].Count);
                Assert.Equal(0, cfg.Form.GetTree()[0][2].Count);
                Assert.True(cfg.CanSave);
            }
        }

        [Fact]
        public void ReloadDiscardsChanges()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                cfg.Edit("Distance", "250");
                cfg.Answer(DialogResult.Yes);
                // Reload asks whether to discard the edit. After Yes, Save is off and Датчик 2 has
                // its stored 150 again. The path is selected anew instead of reusing the old node.
                cfg.Click("ReloadButton");
                Assert.False(cfg.CanSave);
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                Assert.Equal("150", cfg.Selected.GetParamByID("Distance").Value);
            }
        }

        [Fact]
        public void ExpandsAndCollapsesTheSelectedBranch()
        {
            using (var cfg = new Cfg())
            {
                TreeNode segments = cfg.Select("Сегменты охраны");
                // CollapseButton collapses the selected node. ExpandButton is expected to open the
                // whole branch, which shows in Сегмент 1's first child being expanded too.
                cfg.Click("CollapseButton");
                Assert.False(segments.IsExpanded);
                cfg.Click("ExpandButton");
                Assert.True(segments.Nodes[0].Nodes[0].IsExpanded);
            }
        }
    
        [Fact]
        public void ExportsToAFileAndImportsItsChangesBack()
        {
            // The rig's tree gets a second perimeter: SDN 33 at address 2 under SDN 30. Its group
            // 10 holds SDN 15 (Датчик 2), so the export contains two perimeters that both have
            // groups.
            var rig = new Rig(t => t.Descendants("Device").Single(d => (string)d.Attribute("SDN") == "30").Add(System.Xml.Linq.XElement.Parse(
                @"<Device SDN=""33"" DevType=""13"" Address=""2"" Name=""Периметр 2""><Group ID=""10""><Member SDN=""15"" /></Group></Device>")), AStart: false);
            using (var cfg = new Cfg(rig))
            {
                string file = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid() + ".xml");
                cfg.Select();
                // AnswerFileDialog polls from a background thread every 100 ms, up to 200 times
                // (about 20 seconds), for the common file dialog. It types the path into that
                // dialog and presses Open or Save. The OK answer is queued for the message box
                // that the export opens afterwards.
                Modals.AnswerFileDialog(file);
                cfg.Answer(DialogResult.OK);
                cfg.Call("ExportButton_Click", null, System.EventArgs.Empty);
                var xml = System.Xml.Linq.XDocument.Load(file);
                var sensors = xml.Descendants("Node").Where(n => (string)n.Attribute("DevType") == "6").ToList();
                Assert.Equal(2, sensors.Count);
                // In the host both perimeters' groups have ID 10 (a later test reads SDN 31's
                // group 10), yet the export writes the IDs 1 and 2.
                Assert.Equal(new[] { "1", "2" }, xml.Descendants("Node").Where(n => (string)n.Attribute("DevType") == "13").Select(n => (string)n.Element("Groups").Element("Group").Attribute("ID")));

                // The file is edited as a user would edit it: a sensor named Новый at address 5 is
                // added beside the first sensor, the second sensor is removed, and the first
                // sensor's Distance, keyed by an ID attribute in the export, is set to 120.
                sensors[0].Parent.Add(new System.Xml.Linq.XElement("Node", new System.Xml.Linq.XAttribute("DevType", 6), new System.Xml.Linq.XAttribute("Address", 5), new System.Xml.Linq.XAttribute("Name", "Новый")));
                sensors[1].Remove();
                sensors[0].Descendants("Param").Single(p => (string)p.Attribute("ID") == "Distance").Value = "120";
                xml.Save(file);
                Modals.AnswerFileDialog(file);
                // This handler answers the import's change list with Yes, so the changes are
                // applied to the form but not yet saved.
                cfg.Answer(f => f.DialogResult = DialogResult.Yes);
                cfg.Call("ImportButton_Click", null, System.EventArgs.Empty);
                File.Delete(file);
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики");
                // The import replaced the branch's contents: Датчик 2 is gone, Новый is added at
                // address 5, and Датчик 1 has the edited distance. CanSave shows that none of this
                // is saved yet.
                Assert.Equal(new[] { "Датчик 1", "Новый" }, Children(cfg));
                Assert.Equal(5, cfg.Selected[1].BSubDevice.Address);
                Assert.Equal("120", cfg.Selected[0].GetParamByID("Distance").Value);
                Assert.True(cfg.CanSave);
            }
        }

        [Fact]
        public void ConfigCommandImportsTheHardwareConfigurationAndSavesIt()
        {
            // The rig and Modals are used without Cfg, because here the configurator is opened by
            // the driver's config command. The stored ConfigGUID is set to old, and the assertions
            // below expect the hardware's GUID to replace it.
            using (var rig = new Rig(t => Rig.SetParam(t, 2, "ConfigGUID", "old")))
            using (var modals = new Modals())
            {
                rig.WaitEvent(208, 2);
                int reloads = 0;
                rig.WorkstationCore.ReloadRequested += id => reloads++;
                modals.Answer(DialogResult.Yes);                     // update the driver configuration?
                modals.Answer(f => f.DialogResult = DialogResult.Yes); // the import's change list
                Form form = null;
                // The third dialog is the configurator itself. The handler writes an empty
                // FormWidth, then saves and closes, so the width checked later can only have been
                // stored during this run of the form.
                modals.Answer(f =>
                {
                    form = f;
                    Cfg.Call(f, "SaveConfigParam", "FormWidth", "");
                    Cfg.Get<ToolStripButton>(f, "SaveAllButton").PerformClick();
                    f.Close();
                });
                // The config command is sent to the workstation's first instance. The dialog count
                // is checked right after, so the command must run all three dialogs before it
                // returns.
                Assert.True(rig.WorkstationClass.NetInstanceList[0].ControlDevice(0, 0, PunktirADrv.TParameters.cmdConfig, "op", Fors.Bastion.Com.TControlSource.User, ""));
                Assert.Equal(3, modals.Dialogs.Count);
                // The hardware's GUID, Serial 1001 on SDN 14 and one reload on the workstation
                // core show that the import was saved to the host.
                Assert.Equal("7d1c2f0e-5b7a-4c1e-9a53-2f1d0c9b8e71", rig.Tree.GetBySdn(2).Params.ReadStr("ConfigGUID", ""));
                Assert.Equal(1, reloads);
                Assert.Equal("1001", rig.Tree.GetBySdn(14).Params.ReadStr("Serial", ""));
                Assert.Equal(form.Width.ToString(), Cfg.Call(form, "LoadConfigParam", "FormWidth"));

                // The first form left this thread a WinForms synchronization context; a second
                // config on it asks the host instance again and opens the configurator again.
                modals.Answer(DialogResult.No);
                // No declines the update, and the configurator that opens next is closed at once.
                // Dialogs[3] is the declined prompt, and Dialogs[4] is the configurator, whose
                // caption matches the first form's.
                modals.Answer(f => f.Close());
                Assert.True(rig.WorkstationClass.NetInstanceList[0].ControlDevice(0, 0, PunktirADrv.TParameters.cmdConfig, "op", Fors.Bastion.Com.TControlSource.User, ""));
                Assert.Equal(form.Text, modals.Dialogs[4]);
            }
        }

        [Fact]
        public void GroupsTakeAndReleaseSensorsInOrder()
        {
            using (var cfg = new Cfg())
            {
                // Периметр 1's selected list holds its group members in group order.
                cfg.Select("Периметры", "Периметр 1");
                var selected = cfg.Get<ListBox>("GroupSelectedListBox");
                Assert.Equal(new[] { "Датчик 1", "Датчик 2" }, selected.Items.Cast<TDeviceNodeData>().Select(d => d.Name));
                selected.SelectedIndex = 0;
                // The Out and In handlers act on the selected list item. A sensor that is put back
                // goes to the end, so the order becomes Датчик 2, Датчик 1.
                cfg.Call("GroupOutButton_Click", null, System.EventArgs.Empty);
                var available = cfg.Get<ListBox>("GroupAvailableListBox");
                Assert.Equal(new[] { "Датчик 2" }, Perimeter(cfg).GroupedList.Select(d => d.Name));
                available.SelectedItem = available.Items.Cast<TDeviceNodeData>().First(d => d.Name == "Датчик 1");
                cfg.Call("GroupInButton_Click", null, System.EventArgs.Empty);
                Assert.Equal(new[] { "Датчик 2", "Датчик 1" }, Perimeter(cfg).GroupedList.Select(d => d.Name));
                cfg.Click("SaveAllButton");
                // After the save, SDN 31's group 10 lists SDN 15 and then 14. SDN 14's
                // IndexInGroup is 1, which is its zero-based place in the group.
                var members = (TelnoLio.Bastion.IKDv2.IBUnknownList)cfg.Rig.Tree.GetBySdn(31).GetGroupChilds(10);
                Assert.Equal(new[] { 15, 14 }, Enumerable.Range(0, members.Count).Select(i => ((Fors.Bastion.Com.IBSubDevice)members[i]).SDN));
                Assert.Equal("1", cfg.Rig.Tree.GetBySdn(14).Params.ReadStr("IndexInGroup", ""));
            }
        }

        [Fact]
        public void ViewStyleAndToolbarTextAreRememberedAndTheLayoutOnClose()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select("Сегменты охраны");
                cfg.Get<TabControl>("TabControl").SelectedTab = cfg.Get<TabPage>("ChildTabPage");
                Application.DoEvents();
                // List view and toolbar text are set on the first form and remembered when it
                // closes. The second Cfg has a new rig and a new form, yet it shows both settings
                // and the last selected node.
                cfg.Get<ToolStripMenuItem>("ToolStripViewList").PerformClick();
                Assert.Equal(View.List, cfg.Get<ListView>("ChildListView").View);
                cfg.Get<ToolStripMenuItem>("ToolStripShowText").PerformClick();
                Assert.Equal(ToolStripItemDisplayStyle.ImageAndText, cfg.Get<ToolStripButton>("SaveAllButton").DisplayStyle);
                cfg.Form.Close();
            }
            using (var cfg = new Cfg())
            {
                Assert.Equal(View.List, cfg.Get<ListView>("ChildListView").View);
                Assert.True(cfg.Get<ToolStripMenuItem>("ToolStripShowText").Checked);
                Assert.Equal("Сегменты охраны", cfg.Tree.SelectedNode.Text);
                cfg.Get<TabControl>("TabControl").SelectedTab = cfg.Get<TabPage>("ChildTabPage");
                Application.DoEvents();
                // The view is set back to big icons and toolbar text is switched off, so that
                // later tests do not open with the settings remembered here.
                cfg.Get<ToolStripMenuItem>("ToolStripViewBigIcons").PerformClick();
                cfg.Get<ToolStripMenuItem>("ToolStripShowText").PerformClick();
            }
        }

        [Fact]
        public void CtrlSSavesAndClosingAsksAboutUnsavedChanges()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                cfg.Edit("Distance", "250");
                var msg = new Message();
                // ProcessCmdKey is called by reflection with an empty message. Ctrl+S saves, which
                // clears CanSave and writes 250 to SDN 15.
                cfg.Call("ProcessCmdKey", msg, Keys.S | Keys.Control);
                Assert.False(cfg.CanSave);
                Assert.Equal("250", cfg.Rig.Tree.GetBySdn(15).Params.ReadStr("Distance", ""));

                cfg.Edit("Distance", "260");
                // Cancel on the unsaved-changes prompt keeps the form open. No closes it without
                // saving, so the host keeps 250 and not 260.
                cfg.Answer(DialogResult.Cancel);
                cfg.Form.Close();
                Assert.False(cfg.Form.IsDisposed);
                cfg.Answer(DialogResult.No);
                cfg.Form.Close();
                Assert.True(cfg.Form.IsDisposed);
                Assert.Equal("250", cfg.Rig.Tree.GetBySdn(15).Params.ReadStr("Distance", ""));
            }
        }
    
        [Fact]
        public void CopiesParametersToDevicesOfTheSameType()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 1");
                // The copy dialog's handler checks every parameter, ticks Датчик 2 wherever it
                // sits in CopyTreeView, and confirms.
                cfg.Answer(f =>
                {
                    var list = Cfg.Get<CheckedListBox>(f, "ParamListBox");
                    for (int i = 0; i < list.Items.Count; i++)
                        list.SetItemChecked(i, true);
                    Cfg.Get<TreeView>(f, "CopyTreeView").Nodes.Cast<TreeNode>().SelectMany(Flatten).First(n => n.Text == "Датчик 2").Checked = true;
                    Cfg.Get<Button>(f, "CopyParamsOKButton").PerformClick();
                });
                cfg.Call("CopyParamsButton_Click", null, System.EventArgs.Empty);
                // Only the copy dialog opens; no confirmation follows it.
                Assert.Single(cfg.Modals.Dialogs);
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                // Датчик 2 takes Датчик 1's values, Distance 100 and Type ДИ-А, in place of its
                // stored 150 and ДД-А, and the copy counts as an unsaved change.
                Assert.Equal("100", cfg.Selected.GetParamByID("Distance").Value);
                Assert.Equal("ДИ-А", cfg.Selected.GetParamByID("Type").Value);
                Assert.True(cfg.CanSave);
            }
        }

        /// <summary>
        /// Preorder walk over a node and all of its descendants.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<TreeNode> Flatten(TreeNode node) => new[] { node }.Concat(node.Nodes.Cast<TreeNode>().SelectMany(Flatten));
    
        [Fact]
        public void StoredDevicesWithoutATemplateAreDroppedAndMissingDefaultNodesAdded()
        {
            // The stored tree gains a DevType 99 device named Чужой under SDN 13 (Датчики) and
            // loses SDN 32.
            var rig = new Rig(t =>
            {
                var devices = t.Descendants("Device").ToList();
                devices.Single(d => (string)d.Attribute("SDN") == "13").Add(new System.Xml.Linq.XElement("Device", new System.Xml.Linq.XAttribute("SDN", 40), new System.Xml.Linq.XAttribute("DevType", 99), new System.Xml.Linq.XAttribute("Address", 3), new System.Xml.Linq.XAttribute("Name", "Чужой")));
                devices.Single(d => (string)d.Attribute("SDN") == "32").Remove();
            }, AStart: false);
            using (var cfg = new Cfg(rig))
            {
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики");
                // Чужой is not shown. РМ 1 still has both of its default branches, even though SDN
                // 32 was removed from the stored tree.
                Assert.Equal(new[] { "Датчик 1", "Датчик 2" }, Children(cfg));
                cfg.Select("Сегменты охраны", "Сегмент 1", "Релейные модули", "РМ 1");
                Assert.Equal(new[] { "Выходы", "Входы" }, Children(cfg));
                Assert.Equal(new[] { 1 }, cfg.Form.IsNeedReSaveForChangedTemplateList);
            }
        }

        [Fact]
        public void ParameterChecksLockOutOfRangeDuplicateAndWarnOfMissingRequired()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select("Сервер интеграции");
                // 70000 is above 65535, the largest TCP port. The edit locks grid focus on the
                // property (FFocusLockedProperty is set), and the node keeps the host's value.
                // SetOldValueParam restores the old value and releases the lock.
                cfg.Edit("HTTPPort", "70000");
                Assert.NotNull(cfg.Get<GridItem>("FFocusLockedProperty"));
                Assert.Equal(cfg.Rig.Tree.GetBySdn(2).Params.ReadStr("HTTPPort", ""), cfg.Selected.GetParamByID("HTTPPort").Value);
                cfg.Call("SetOldValueParam");
                Assert.Null(cfg.Get<GridItem>("FFocusLockedProperty"));

                cfg.Select("Сегменты охраны", "Сегмент 1", "Контроллеры");
                // The count dialog is answered with its default count, which adds Контроллер 2.
                // Its IP edit is refused and the field is locked, leaving 192.168.1.1.
                cfg.Answer(f => Cfg.Get<Button>(f, "AddButton").PerformClick());
                cfg.Click("AddNodesButton");
                cfg.Select("Сегменты охраны", "Сегмент 1", "Контроллеры", "Контроллер 2");
                cfg.Edit("IPAddress", "127.0.0.2");
                Assert.NotNull(cfg.Get<GridItem>("FFocusLockedProperty"));
                Assert.Equal("192.168.1.1", cfg.Selected.GetParamByID("IPAddress").Value);
                cfg.Call("SetOldValueParam");

                cfg.Select("Сервер интеграции");
                // An empty SDKCode locks the property in the same way.
                cfg.Edit("SDKCode", "");
                Assert.NotNull(cfg.Get<GridItem>("FFocusLockedProperty"));
                cfg.Call("SetOldValueParam");
            }
            // Here the empty SDKCode comes from the stored tree rather than from an edit. Saving
            // opens one warning, and answering No leaves the change unsaved: CanSave stays on and
            // the host keeps 150.
            using (var cfg = new Cfg(new Rig(t => Rig.SetParam(t, 2, "SDKCode", ""), AStart: false)))
            {
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                cfg.Edit("Distance", "250");
                cfg.Answer(DialogResult.No);
                cfg.Click("SaveAllButton");
                Assert.Single(cfg.Modals.Dialogs);
                Assert.True(cfg.CanSave);
                Assert.Equal("150", cfg.Rig.Tree.GetBySdn(15).Params.ReadStr("Distance", ""));
            }
        }

        private static System.Collections.Generic.List<string> Addresses(Cfg cfg)
        {
            // The pick list differs from node to node, so the grid item is passed to the converter
            // as its context.
            GridItem item = cfg.Item("Address");
            return item.PropertyDescriptor.Converter.GetStandardValues((System.ComponentModel.ITypeDescriptorContext)item).Cast<object>().Select(v => v.ToString()).ToList();
        }

        [Fact]
        public void AddressPickListOffersTheFreeAddresses()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 1");
                var values = Addresses(cfg);
                Assert.Equal(98, values.Count);
                // Датчик 1 is offered its own address 1 and the free addresses, but not 2, which
                // Датчик 2 holds.
                Assert.Equal(new[] { "1", "3", "4" }, values.Take(3));
                cfg.Edit("Address", "3");
                Assert.Equal(3, cfg.Selected.BSubDevice.Address);
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                // After Датчик 1 moves to 3, Датчик 2's list has 1, now free, and its own 2, but
                // not 3.
                Assert.Equal(new[] { "1", "2", "4" }, Addresses(cfg).Take(3));
            }
        }
    
        /// <summary>Writes a driver template beside the tests and a rig whose tree also holds that driver's device.</summary>
        private static Rig TemplateRig(string ATemplateFile, string ATemplate, string ADriverDevice)
        {
            // The template is written before the Rig and the form are created; callers delete the
            // file after the Cfg is disposed.
            File.WriteAllText(ATemplateFile, ATemplate);
            return new Rig(t => t.Root.Add(System.Xml.Linq.XElement.Parse(ADriverDevice)), AStart: false);
        }

        /// <summary>A driver whose template has a parameter that points to another node.</summary>
        private const string DeviceListTemplate = @"<ConfigTemplate DrvClassName=""Тест"" TemplateVersion=""1""><Node DevType=""0"" Name=""Тест"" IsAddDel=""false"">
  <Params><Param ID=""Версия шаблона"" Name=""Версия шаблона"" ReadOnly=""true"" /></Params>
  <Node DevType=""6"" Name=""Датчик %A"" MaxAddr=""9"" AddressChange=""list"" NodeTypeID=""1""><Params /></Node>
  <Node DevType=""10"" Name=""Выход %A"" MaxAddr=""9"" AddressChange=""list"">
    <Params><Param ID=""Source"" Name=""Источник"" Type=""devicelist""><DeviceListItem NodeTypeID=""1"" SearchLevels=""AllDriver"" /></Param></Params>
  </Node></Node></ConfigTemplate>";

        [Fact]
        public void DeviceListParameterPointsToANodeSavedInTheSameRun()
        {
            // The template file is named after driver ID 9379, which is passed to Cfg and carried
            // by the added root device.
            string template = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "9379.xml");
            var rig = TemplateRig(template, DeviceListTemplate, @"<Device SDN=""50"" DevType=""0"" Address=""1"" Name=""Тест"" DriverID=""9379"" Port=""5"">
  <Device SDN=""51"" DevType=""6"" Address=""1"" Name=""Датчик 1"" /><Device SDN=""52"" DevType=""10"" Address=""1"" Name=""Выход 1""><Param Name=""Source"" Value=""51"" /></Device></Device>");
            using (var cfg = new Cfg(rig, null, 9379))
            {
                cfg.Select();
                cfg.Answer(f => { Cfg.Get<NumericUpDown>(f, "CountUpDown").Value = 1; Cfg.Get<Button>(f, "AddButton").PerformClick(); });
                // The first entry of the add menu is the template's first node type, the sensor.
                // With a count of 1 this adds an unsaved Датчик 2.
                cfg.Get<ToolStripMenuItem>("AddMenuItem").DropDownItems[0].PerformClick();
                cfg.Select("Выход 1");
                // A devicelist value holds the SDN of the node it points to, here 51.
                Assert.Equal("51", cfg.Selected.GetParamByID("Source").Value);
                TDeviceNodeData added = cfg.Form.GetTree()[0].Single(d => d.Name == "Датчик 2");
                cfg.Edit("Source", added);
                // The new node has no host SDN yet, so pointing at it stores -1 in memory. The
                // save must then write the SDN the host gave that node, never -1.
                Assert.Equal("-1", cfg.Selected.GetParamByID("Source").Value);
                cfg.Click("SaveAllButton");
                Assert.Equal(added.BSubDevice.SDN.ToString(), cfg.Rig.Tree.GetBySdn(52).Params.ReadStr("Source", ""));
                Assert.NotEqual("-1", cfg.Rig.Tree.GetBySdn(52).Params.ReadStr("Source", ""));
            }
            File.Delete(template);
        }

        [Fact]
        public void CalculatedNamesAndStoredFloatsAreRead()
        {
            var grandparent = new TDeviceNodeData { Addr = 7 };
            var parent = new TDeviceNodeData { Addr = 3, Parent = grandparent };
            var node = new TDeviceNodeData { Addr = 5, Parent = parent };
            // With %A = 5, %B is the parent's address 3 and %C is the grandparent's address 7,
            // which gives 3.7.
            Assert.Equal("Адрес [3.7]", TConst.GetBranchStringForCalc("Адрес [%B.%C]", node));
            // Each bracket is evaluated with %A = 5: 5+1 = 6 and 5*2 = 10 run together as 610, and
            // 5+3 = 8.
            Assert.Equal("610 Зона 8", TConst.GetCalculatedStringForCalc("[%A+1][%A*2] Зона [%A+3]", 5));

            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                // Both "2.5" and "2,5" must parse as 2.5 under every listed culture. The thread's
                // culture is restored in finally, so later tests are not affected.
                foreach (string name in new[] { "ru-RU", "de-DE", "en-US" })
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(name);
                    Assert.Equal(2.5f, TConst.GetFloatFromDBString("2.5"));
                    Assert.Equal(2.5f, TConst.GetFloatFromDBString("2,5"));
                }
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FullImportWithAnUnreadableDriverConfigurationLoadsNothingAndSaysSo()
        {
            // The form is given driver configurations directly, and one of them is not well-formed
            // XML. The answers go through AAnswers because these dialogs open while the form
            // loads, before the Cfg constructor returns.
            var rig = new Rig(Rig.AddSecondDriver, AStart: false);
            var configs = new System.Collections.Generic.Dictionary<int, string> { { 1, "<Config" }, { 101, "<Config />" } };
            using (var cfg = new Cfg(rig, new ConfigForm(configs), AAnswers: m =>
            {
                m.Answer(f => f.DialogResult = DialogResult.Yes);   // the import's change list
                m.Answer(DialogResult.OK);                          // the error
            }))
            {
                // Exactly two dialogs are expected, the change list and the error, and two roots,
                // since the rig is built with Rig.AddSecondDriver.
                Assert.Equal(2, cfg.Modals.Dialogs.Count);
                Assert.Equal(2, cfg.Tree.Nodes.Count);
            }
        }

        /// <summary>A driver whose template has a list with a comment, an unnamed node type and default nodes by count.</summary>
        private const string RulesTemplate = @"<ConfigTemplate DrvClassName=""Тест"" TemplateVersion=""1""><Node DevType=""0"" Name=""Тест"" IsAddDel=""false"">
  <Params><Param ID=""Версия шаблона"" Name=""Версия шаблона"" ReadOnly=""true"" /></Params>
  <Node DevType=""10"" Name=""Выход %A"" MaxAddr=""9"" AddressChange=""list"">
    <Params><Param ID=""Source"" Name=""Источник"" Type=""devicelist""><DeviceListItem NodeTypeID=""1"" SearchLevels=""AllDriver"" /></Param></Params>
  </Node>
  <Node DevType=""5"" Name="""" MaxAddr=""9"" AddressChange=""list"" Count=""2"">
    <Params><Param ID=""Mode"" Name=""Режим"" Type=""list""><!-- режимы --><ListItem Value=""А"" /><ListItem Value=""Б"" /></Param></Params>
    <DefaultNode DevType=""12"" Name=""Вход %A"" IsAddDel=""false""><Params /></DefaultNode>
    <Node DevType=""6"" Name=""Датчик %A"" MaxAddr=""9"" AddressChange=""list"" NodeTypeID=""1""><Params /></Node>
  </Node></Node></ConfigTemplate>";

        [Fact]
        public void TemplateRulesForListsNamesDefaultNodesAndDeletedReferences()
        {
            string template = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "9380.xml");
            // Controller SDN 61 stores Mode Б, default inputs 62 and 63, and sensors 64 and 65.
            // Выход 1's Source points at 65.
            var rig = TemplateRig(template, RulesTemplate, @"<Device SDN=""60"" DevType=""0"" Address=""1"" Name=""Тест"" DriverID=""9380"" Port=""6"">
  <Device SDN=""61"" DevType=""5"" Address=""1"" Name=""Контроллер 1""><Param Name=""Mode"" Value=""Б"" />
    <Device SDN=""62"" DevType=""12"" Address=""1"" Name=""Вход 1"" /><Device SDN=""63"" DevType=""12"" Address=""2"" Name=""Вход 2"" />
    <Device SDN=""64"" DevType=""6"" Address=""1"" Name=""Датчик 1"" /><Device SDN=""65"" DevType=""6"" Address=""2"" Name=""Датчик 2"" /></Device>
  <Device SDN=""66"" DevType=""10"" Address=""1"" Name=""Выход 1""><Param Name=""Source"" Value=""65"" /></Device></Device>");
            using (var cfg = new Cfg(rig, null, 9380))
            {
                cfg.Select("Контроллер 1");
                GridItem mode = cfg.Item("Mode");
                // The list param's converter turns the stored value back into Б, even though the
                // template has an XML comment before the list items.
                Assert.Equal("Б", mode.PropertyDescriptor.Converter.ConvertTo((System.ComponentModel.ITypeDescriptorContext)mode, null, mode.Value, typeof(string)));

                cfg.Select();
                cfg.Answer(f => { Cfg.Get<NumericUpDown>(f, "CountUpDown").Value = 1; Cfg.Get<Button>(f, "AddButton").PerformClick(); });
                // The second add-menu entry is the controller type, whose template Name is empty.
                // The added controller still gets the name Контроллер 2 at address 2, along with
                // two default Вход nodes.
                cfg.Get<ToolStripMenuItem>("AddMenuItem").DropDownItems[1].PerformClick();
                TDeviceNodeData added = cfg.Form.GetTree()[0].Single(d => d.DevType == 5 && d.Addr == 2);
                Assert.Equal("Контроллер 2", added.Name);
                Assert.Equal(new[] { "Вход 1", "Вход 2" }, added.Select(d => d.Name));

                TDeviceNodeData controller = cfg.Form.GetTree()[0].Single(d => d.Name == "Контроллер 1");
                // Deleting all children of Контроллер 1 removes Датчик 2 (SDN 65), which Выход 1
                // pointed at. Its Source then reads 0 in memory, unlike the -1 given when pointing
                // at a node that is not yet saved.
                cfg.Call("RecurseDeleteAllChilds", controller);
                Assert.Empty(controller);
                Assert.Equal("0", cfg.Form.GetTree()[0].Single(d => d.Name == "Выход 1").GetParamByID("Source").Value);
            }
            File.Delete(template);
        }
    }
}
