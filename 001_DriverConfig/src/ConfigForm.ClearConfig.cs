/*
 * Clears the configuration of the device selected in the tree, after the user confirms. It removes
 * the device's descendants from both the data model and the tree, except default nodes, and
 * deletes all hardware groups but the first. It then resets the device's parameters to their
 * defaults and rebuilds the property grid, the child frame and the grouping lists before raising a
 * change notification. RecursiveClearAll works depth-first; SetParamToDefaultValue takes a value
 * from the parameter's XML Default attribute or, failing that, from its Type. While a property
 * holds the focus lock, selecting another tree node is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using System.Globalization;
using System.Diagnostics.CodeAnalysis;

using TelnoLio.Bastion.IKDv2.OPSGroup.Config;




namespace DriverConfig
{
    public sealed partial class ConfigForm : Form, IExtConfigAsyncCallback
    {
        #region Designer variables
	
        /// <summary>
        /// Designer components are released only when disposing is true, that is, on an explicit
        /// Dispose rather than from the finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
        
        #region Import & Export

        private void ImportClearLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (MessageBox.Show("Очистить текущую конфигурацию устройства \"" + this.TreeView.SelectedNode.Text + "\" и всех дочерних устройств?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                // The selected node's Tag must hold a TDeviceNodeData; this is the device whose
                // children and settings are cleared.
                TDeviceNodeData device = TreeView.SelectedNode.Tag as TDeviceNodeData;

                // Redrawing is suspended while many nodes are removed, and finally restores it
                // even if a removal throws.
                TreeView.BeginUpdate();
                try
                {
                    // The loop runs from last to first because a cleared child may be removed from
                    // the device. With three children, removing index 0 first would shift the
                    // child at index 1 down to 0, and that child would be skipped.
                    for (int i = device.Count - 1; i >= 0; i--)
                    {
                        RecursiveClearAll(device[i], device[i].TreeNode);
                    }
                }
                finally
                {
                    TreeView.EndUpdate();
                }

                UpdateChildsFromSelectedNode(); // ветка могла полностью удалиться

                // --
                IBHWOPSGroupInfo groupInfo = device.Driver.OPSGroupInfo;
                if (groupInfo != null)
                {
                    // Index 0 is kept because the loop stops at i > 0; with four groups, indices
                    // 3, 2 and 1 are deleted. IsChanged is set only if at least one group is
                    // actually deleted.
                    for (int i = groupInfo.HWOPSGroupList.Count - 1; i > 0; i--) // все - кроме первой группы
                    {
                        groupInfo.HWOPSGroupList.DeleteGroup(groupInfo.HWOPSGroupList[i]);
                        device.Driver.IsChanged = true;
                    }
                }

                for (int i = 0; i < device.Params.Count; i++)
                {
                    // Passing false resets Name as well as the other parameters.
                    SetParamToDefaultValue(device.Params[i], false);
                }
                device.IsChanged = true;

                // сбрасывает позицию скроллинга в гриде
                // на совести обработчика TPropertyGrid_SelectedGridItemChanged 
                // - он не может допустить, чтобы в правом окне отображались параметры, 
                // отличные от текущих параметров конфигурируемого устройства
                TDynamicObject gridObject = new TDynamicObject(this);
                // A new grid object replaces the old selection, which resets the grid's scroll
                // position, and the Site is taken from that new object.
                GetParamsData(gridObject, device);
                PropertyGrid.SelectedObject = gridObject;
                PropertyGrid.Site = gridObject.GetSite();

                ShowChildOnRightFrame();

                // список доступных устройств для группировки
                FillAvailableDevicesFromGroup(device, null);

                // сгруппированные устройства
                GroupSelectedListBox.BeginUpdate();
                try
                {
                    // The list is cleared and refilled from GroupedList, so entries for removed
                    // devices do not remain.
                    GroupSelectedListBox.Items.Clear();
                    for (int i = 0; i < device.GroupedList.Count; i++)
                    {
                        GroupSelectedListBox.Items.Add(device.GroupedList[i]);
                    }
                }
                finally
                {
                    GroupSelectedListBox.EndUpdate();
                }

                OnChangedData();
            }
        }

        private void RecursiveClearAll(TDeviceNodeData ADevice, TreeNode ATreeNode)
        {
            for (int i = ADevice.Count - 1; i >= 0; i--)
            {
                // Children that have no tree node are not descended into.
                if (ADevice[i].TreeNode != null)
                {
                    RecursiveClearAll(ADevice[i], ADevice[i].TreeNode);
                }
            }

            // IsDefaultNode - первая виртуальная группа, удалять ее не нужно
            if (!ADevice.ParsedElement.IsDefaultNode)
            {
                // The parent is flagged as changed before Remove detaches this device from it.
                ADevice.Parent.IsChanged = true;

                // Group and parameter references to the device are cleared before it leaves the
                // model and the tree.
                RecurseDeleteDeviceWithChildsFromGroups(ADevice);
                DeleteDeviceFromParams(ADevice);

                ADevice.Remove();
                ATreeNode.Remove();
            }
        }

        // для Address, DevType входные параметры тегов не трогаем
        private void SetParamToDefaultValue(TParam AParam, bool AIsNameKept = false)
        {
            if (AParam.ID == "Address" || AParam.ID == "DevType") 
                return;

            if (AIsNameKept && AParam.ID == "Name") 
                return;

            // A parameter with no Type attribute keeps its value, even if it has a Default.
            if (AParam.XMLNode.Attributes == null || AParam.XMLNode.Attributes["Type"] == null) 
                return;
            
            if (AParam.XMLNode.Attributes["Default"] != null)
            {
                AParam.Value = AParam.XMLNode.Attributes["Default"].Value;

                // A comma in a float default is replaced by the current culture's separator, so
                // "0,5" becomes "0.5" under en-US.
                if (AParam.XMLNode.Attributes["Type"].Value == "float")
                    AParam.Value = AParam.Value.Replace(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            }
            else
            {
                switch (AParam.XMLNode.Attributes["Type"].Value)
                {
                    case "string":
                    case "pass":
                    case "filepath":
                    case "dirpath":
                    case "calc":
                        AParam.Value = "";
                        break;
                    case "int":
                    case "float":
                    case "list":
                    case "devicelist":
                        AParam.Value = "0";
                        break;
                    case "bool":
                        AParam.Value = "false";
                        break;
                    // Types not listed here keep their current value.
                    default:
                        break;
                }
            }
        }

        #endregion

        private void TreeView_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            // While a property holds the focus lock, any selection change is cancelled and the
            // current node stays selected.
            if (FFocusLockedProperty != null)
            {
                e.Cancel = true;
            }
        }
    }
}
