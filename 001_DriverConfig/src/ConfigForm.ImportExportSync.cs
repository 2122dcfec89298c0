/*
 * Imports device configuration into the device tree and exports that tree to XML, and shows the
 * file dialogs used to pick the file. The nested dialog helper runs an open or save dialog on its
 * own STA thread and hands the chosen path to a callback. RecurseCreateOrChangeNodes takes lists
 * of nodes to change, add and delete, built from import XML. It applies them in a fixed order:
 * rescue children of deleted nodes, create or match new nodes, update existing nodes, link
 * grouping IDs, sync the driver's hardware OPS groups, then delete. SaveTreeToFile does the
 * reverse: it builds a Config element from the tree plus the hardware groups, reporting progress
 * through the same callback interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using TelnoLio.Bastion.IKDv2.OPSGroup.Config;
using BastionCommonConst;
using System.Xml.Serialization;

namespace DriverConfig {
public sealed partial class ConfigForm : Form, IExtConfigAsyncCallback
{

    #region Диалоговые окна для импорта/экспорта
        /// <summary>
        /// All work happens inside the constructor, which blocks the calling thread until the
        /// dialog is closed. Creating the object is therefore a synchronous "ask for a file" call.
        /// </summary>
        private class TDialogThread {
            /// <summary>
            /// Chooses between OpenFileDialog and SaveFileDialog. It is set before the thread
            /// starts, so ShowDialogFunc always sees the final value.
            /// </summary>
            private readonly bool FIsImport;

            /// <summary>
            /// ASetValueFunc runs on the dialog thread, not on the caller's thread. It is called
            /// only when the user presses OK; on cancel it is never called, so the caller must
            /// handle "no value set".
            /// </summary>
            public TDialogThread(Action<string> ASetValueFunc,  bool AIsImport ) {
                FIsImport = AIsImport;
                // A separate thread is used so the dialog can get an STA apartment whatever
                // apartment the calling thread has. WinForms common dialogs need STA.
                Thread LDialogThread = new Thread(ShowDialogFunc);
                // SetApartmentState must be called before Start; calling it on a running thread
                // throws.
                LDialogThread.SetApartmentState(ApartmentState.STA);
                // ParameterizedThreadStart takes a single object, so the callback is wrapped in an
                // object array and unwrapped at index 0 in ShowDialogFunc.
                LDialogThread.Start(new object[] { ASetValueFunc });
                // Join makes the constructor wait for the dialog thread to finish, including the
                // callback.
                LDialogThread.Join();
            }

            /// <summary>
            /// AValue is the one-element object array built in the constructor. The cast assumes
            /// that shape.
            /// </summary>
            private void ShowDialogFunc( object AValue) {
                FileDialog LDialog;
                if(FIsImport) {
                    // The open dialog starts with an empty file name, so the user must choose one.
                    LDialog = new OpenFileDialog() {
                        FileName = ""
                    };
                }
                else {
                    // The save dialog proposes ConfigExport.xml as the default name.
                    LDialog = new SaveFileDialog() {
                        FileName = "ConfigExport.xml"
                    };
                }
                // Only the OK result forwards LDialog.FileName; any other result ends the thread
                // without calling back.
                if(LDialog.ShowDialog() == DialogResult.OK) {
                    ((Action<string>)(AValue as object[])[0])(LDialog.FileName);
                }
            }
        }
        #endregion

        #region Общий создатель дерева устройств
            /// <summary>
            /// Applies an import to the tree rooted at ADevice, using these lists. AChangingList
            /// holds items matched to existing nodes, AAddingList holds items to create, and
            /// ADeletingList holds nodes to remove. AIDs maps ID strings to nodes, and AGUOList
            /// holds hardware group addresses with a flag passed to group creation. Item1 of the
            /// result is true only if every step ran without an exception. Item2 is true if
            /// anything in the tree or its groups changed. Any exception is logged and stops the
            /// remaining steps, but changes already made are kept.
            /// </summary>
            public Tuple<bool, bool> RecurseCreateOrChangeNodes(bool AIsLoadConfigOnStart, bool AIsNeedToRename, List<TAddOrChangeItem> AChangingList, List<TAddOrChangeItem> AAddingList, List<TDeviceNodeData> ADeletingList, Dictionary<string, TDeviceNodeData> AIDs, TDeviceNodeData ADevice, IExtConfigAsyncCallback ACallback, List<Tuple<int, bool>> AGUOList) {
                bool LIsCreateComplete = false, LIsChangedParams = false;
                try {
                    // Progress total counts every list entry. Example: 2 changes, 3 additions (one
                    // matching a default node) and 1 deletion give 6. The add loop counts 2, the
                    // change loop counts 3 because the matched item is moved into it, and the
                    // delete loop counts 1, giving 6.
                    int LAllCount = AChangingList.Count + AAddingList.Count + ADeletingList.Count, LPerformedCount = 0;
                    if(ACallback != null) ACallback.SetProgress(LPerformedCount, LAllCount);
                    // LGroupStructure pairs a group ID from a <group> element with the node that
                    // lists it. LGUOStructure pairs a GUOAddr with a node and its can-disarm flag.
                    // LGroupingXmlNodes pairs a GroupingID with its node. They are resolved only
                    // after all nodes exist.
                    List<Tuple<int, TDeviceNodeData>> LGroupStructure = new List<Tuple<int, TDeviceNodeData>> { };
                    List<Tuple<int, TDeviceNodeData, bool>> LGUOStructure = new List<Tuple<int, TDeviceNodeData, bool>> { };
                    List<Tuple<int, TDeviceNodeData>> LGroupingXmlNodes = new List<Tuple<int, TDeviceNodeData>> { };
                    // Must run before any deletion. A changing node whose current parent is about
                    // to be deleted, and which has a ParentDeviceNodeForIDs, is first moved under
                    // that node. This keeps it from being removed by RecurseDeleteAllChilds at the
                    // end.
                    if(ADeletingList.Count > 0) {
                        foreach(TDeviceNodeData LDelete in ADeletingList) {
                            foreach(TAddOrChangeItem LChange in AChangingList) {
                                // The null-conditional skips items that have no DeviceNodeData
                                // yet.
                                if(LChange.DeviceNodeData?.Parent == LDelete && LChange.ParentDeviceNodeForIDs != null) {
                                    // The move is done on both trees: BSubDevice.ParentDevice for
                                    // the driver model, and Remove/Add for the node tree.
                                    LChange.DeviceNodeData.BSubDevice.ParentDevice = LChange.ParentDeviceNodeForIDs.BSubDevice;
                                    LChange.DeviceNodeData.Parent.Remove(LChange.DeviceNodeData);
                                    LChange.ParentDeviceNodeForIDs.Add(LChange.DeviceNodeData);
                                    LChange.ParentDeviceNodeForIDs.IsChanged = true;
                                    // The new parent's parent is also flagged, so the change
                                    // propagates one level up.
                                    if(LChange.ParentDeviceNodeForIDs.Parent != null) {
                                        LChange.ParentDeviceNodeForIDs.Parent.IsChanged = true;
                                    }
                                    // Clearing the target prevents the ID branch of the change
                                    // loop from moving this node a second time.
                                    LChange.ParentDeviceNodeForIDs = null;
                                }
                            }
                        }
                    }
                    // Items without both DevType and Address attributes are skipped entirely and
                    // do not advance progress.
                    for(int i = 0; i < AAddingList.Count; i++) {
                        if( AAddingList[i].XMLNode.Attributes != null && AAddingList[i].XMLNode.Attributes["DevType"] != null && AAddingList[i].XMLNode.Attributes["Address"] != null) {
                            bool LAdd = true;
                            // A null DeviceNodeData means the item's parent was itself added in
                            // this call. The parent's DeviceNodeData is read here, so the parent
                            // item must appear earlier in AAddingList. Until a match is found,
                            // that parent node is used as the search scope.
                            if(AAddingList[i].DeviceNodeData == null) {
                                AAddingList[i].DeviceNodeData = AAddingList[i].ParentJustNowAddedNode.DeviceNodeData;
                                // Looks among the parent's children for a node flagged
                                // IsDefaultNode with the same DevType and Address. Example:
                                // DevType="5" Address="1" matches a default child with DevType 5
                                // and Addr 1. Int32.Parse throws on non-numeric attributes, which
                                // ends the whole import through the outer catch.
                                for(int j = 0; j < AAddingList[i].DeviceNodeData.Count; j++) {
                                    if(AAddingList[i].DeviceNodeData[j].ParsedElement.IsDefaultNode
                                        && AAddingList[i].DeviceNodeData[j].DevType == Int32.Parse(AAddingList[i].XMLNode.Attributes["DevType"].Value)
                                        && AAddingList[i].DeviceNodeData[j].Addr == Int32.Parse(AAddingList[i].XMLNode.Attributes["Address"].Value)) {
                                        // On a match, the existing default node is reused instead
                                        // of creating a duplicate. Its params are updated and its
                                        // group memberships are recorded.
                                        AAddingList[i].DeviceNodeData = AAddingList[i].DeviceNodeData[j];
                                        for(int k = 0; k < AAddingList[i].XMLNode.ChildNodes.Count; k++) {
                                            switch(AAddingList[i].XMLNode.ChildNodes[k].Name.ToLower()) {
                                            case "params": {
                                                    for(int l = 0; l < AAddingList[i].XMLNode.ChildNodes[k].ChildNodes.Count; l++) {
                                                        XmlNode LParam = AAddingList[i].XMLNode.ChildNodes[k].ChildNodes[l];
                                                        if(LParam.Attributes != null && LParam.Attributes["ID"] != null) {
                                                            TParam LTempParam = AAddingList[i].DeviceNodeData.GetParamByID(LParam.Attributes["ID"].Value);
                                                            if(LTempParam != null) {
                                                                // The node is flagged changed only when the text
                                                                // really differs.
                                                                if(LTempParam.Value != LParam.InnerText) {
                                                                    LTempParam.Value = LParam.InnerText;
                                                                    AAddingList[i].DeviceNodeData.IsChanged = true;
                                                                }
                                                            }
                                                            else if(LParam.Attributes["ID"].Value == "ID") {
                                                                AAddingList[i].DeviceNodeData.Params.Add(new TParam("ID", LParam.InnerText, "Уникальный идентификатор"));
                                                            }
                                                        }
                                                    }
                                                    break;
                                                }
                                            case "groups": {
                                                    for(int l = 0; l < AAddingList[i].XMLNode.ChildNodes[k].ChildNodes.Count; l++) {
                                                        XmlNode LGroup = AAddingList[i].XMLNode.ChildNodes[k].ChildNodes[l];
                                                        if(LGroup.Name.ToLower() == "group" && LGroup.Attributes != null && LGroup.Attributes["ID"] != null) {
                                                            LGroupStructure.Add(new Tuple<int, TDeviceNodeData>(Int32.Parse(LGroup.Attributes["ID"].Value), AAddingList[i].DeviceNodeData));
                                                        }
                                                    }
                                                    break;
                                                }
                                            }
                                        }
                                        // The matched item is moved into the change list at index
                                        // 0. The change loop runs backward, so these items are
                                        // processed after all the original changes, and rename,
                                        // address, ID and grouping handling is applied to them
                                        // too.
                                        AChangingList.Insert(0, AAddingList[i]);
                                        LAdd = false;
                                        // Only the first matching default child is used.
                                        break;
                                    }
                                }
                            }
                            // No matching default node was found, so a new node is created from a
                            // template.
                            if(LAdd) {
                                // The template is looked up by DevType, Address and the parent's
                                // XML node. If it returns null, nothing is created, but the item
                                // is still counted for progress.
                                XmlNode LNode = GetTemplateFromImportNode(Int32.Parse(AAddingList[i].XMLNode.Attributes["DevType"].Value), Int32.Parse(AAddingList[i].XMLNode.Attributes["Address"].Value), AAddingList[i].DeviceNodeData.ParsedElement.XMLNode);
                                if(LNode != null) {
                                    // Item2 of the result becomes true as soon as a template is
                                    // found, before any params are applied.
                                    LIsChangedParams = true;
                                    // The token source is local and is not cancelled anywhere in
                                    // this method.
                                    CancellationTokenSource LCTSource = new CancellationTokenSource();
                                    // A missing Name attribute gives the new node an empty name.
                                    string LName = "";
                                    if(AAddingList[i].XMLNode.Attributes["Name"] != null) {
                                        LName = AAddingList[i].XMLNode.Attributes["Name"].Value;
                                    }
                                    TDeviceNodeData LDeviceNodeData = new TDeviceNodeData(this, AAddingList[i].DeviceNodeData, null, LNode, LCTSource.Token, true, Int32.Parse(AAddingList[i].XMLNode.Attributes["Address"].Value), LName, AIsLoadConfigOnStart);
                                    // From here the item refers to the new node, so later items
                                    // whose parent is this item attach to it.
                                    AAddingList[i].DeviceNodeData = LDeviceNodeData;
                                    // GroupingID marks this node as a member to be added to every
                                    // node whose <groups> lists the same ID.
                                    if(AAddingList[i].XMLNode.Attributes["GroupingID"] != null) {
                                        LGroupingXmlNodes.Add(new Tuple<int, TDeviceNodeData>(Int32.Parse(AAddingList[i].XMLNode.Attributes["GroupingID"].Value), LDeviceNodeData));
                                    }
                                    // CanDisarmInGUO defaults to false. Boolean.Parse accepts
                                    // "true" or "false" in any letter case and throws on anything
                                    // else.
                                    bool LTempCanDisarmInGUO = false;
                                    if(AAddingList[i].XMLNode.Attributes["CanDisarmInGUO"] != null) {
                                        LTempCanDisarmInGUO = Boolean.Parse(AAddingList[i].XMLNode.Attributes["CanDisarmInGUO"].Value);
                                    }
                                    // GUOAddr queues this node for membership in the hardware
                                    // group with that address during the sync below.
                                    if(AAddingList[i].XMLNode.Attributes["GUOAddr"] != null) {
                                        LGUOStructure.Add(new Tuple<int, TDeviceNodeData, bool>(Int32.Parse(AAddingList[i].XMLNode.Attributes["GUOAddr"].Value), LDeviceNodeData, LTempCanDisarmInGUO));
                                    }
                                    // Same params and groups handling as for a reused default
                                    // node, applied to the new node.
                                    for(int k = 0; k < AAddingList[i].XMLNode.ChildNodes.Count; k++) {
                                        switch(AAddingList[i].XMLNode.ChildNodes[k].Name.ToLower()) {
                                        case "params": {
                                                for(int l = 0; l < AAddingList[i].XMLNode.ChildNodes[k].ChildNodes.Count; l++) {
                                                    XmlNode LParam = AAddingList[i].XMLNode.ChildNodes[k].ChildNodes[l];
                                                    if(LParam.Attributes != null && LParam.Attributes["ID"] != null) {
                                                        TParam LTempParam = LDeviceNodeData.GetParamByID(LParam.Attributes["ID"].Value);
                                                        if(LTempParam != null) {
                                                            if(LTempParam.Value != LParam.InnerText) {
                                                                LTempParam.Value = LParam.InnerText;
                                                                // AAddingList[i].DeviceNodeData is LDeviceNodeData
                                                                // here, because it was set just above.
                                                                AAddingList[i].DeviceNodeData.IsChanged = true;
                                                            }
                                                        }
                                                        else if(LParam.Attributes["ID"].Value == "ID") {
                                                            LDeviceNodeData.Params.Add(new TParam("ID", LParam.InnerText, "Уникальный идентификатор"));
                                                        }
                                                    }
                                                }
                                                break;
                                            }
                                        case "groups": {
                                                for(int l = 0; l < AAddingList[i].XMLNode.ChildNodes[k].ChildNodes.Count; l++) {
                                                    XmlNode LGroup = AAddingList[i].XMLNode.ChildNodes[k].ChildNodes[l];
                                                    if(LGroup.Name.ToLower() == "group" && LGroup.Attributes != null && LGroup.Attributes["ID"] != null) {
                                                        LGroupStructure.Add(new Tuple<int, TDeviceNodeData>(Int32.Parse(LGroup.Attributes["ID"].Value), LDeviceNodeData));
                                                    }
                                                }
                                                break;
                                            }
                                        }
                                    }
                                }
                                // Counted only for items that went down the create path; reused
                                // default nodes are counted in the change loop.
                                LPerformedCount++;
                                if(ACallback != null) ACallback.SetProgress(LPerformedCount, LAllCount);
                            }
                        }
                    }
                    // Runs from the last item to the first, so items inserted at index 0 by the
                    // add loop come last.
                    for(int i = AChangingList.Count - 1; i >= 0; i--) {
                        // GroupingID and GUOAddr are collected the same way as for added nodes, so
                        // existing nodes can also become group members.
                        if(AChangingList[i].XMLNode.Attributes != null && AChangingList[i].XMLNode.Attributes["GroupingID"] != null) {
                            LGroupingXmlNodes.Add(new Tuple<int, TDeviceNodeData>(Int32.Parse(AChangingList[i].XMLNode.Attributes["GroupingID"].Value), AChangingList[i].DeviceNodeData));
                        }
                        bool LTempCanDisarmInGUO = false;
                        if(AChangingList[i].XMLNode.Attributes["CanDisarmInGUO"] != null) {
                            LTempCanDisarmInGUO = Boolean.Parse(AChangingList[i].XMLNode.Attributes["CanDisarmInGUO"].Value);
                        }
                        if(AChangingList[i].XMLNode.Attributes != null && AChangingList[i].XMLNode.Attributes["GUOAddr"] != null) {
                            LGUOStructure.Add(new Tuple<int, TDeviceNodeData, bool>(Int32.Parse(AChangingList[i].XMLNode.Attributes["GUOAddr"].Value), AChangingList[i].DeviceNodeData, LTempCanDisarmInGUO));
                        }
                        // A changing node that belongs under a node created in this call is moved
                        // there with ChangeParent.
                        if(AChangingList[i].ParentJustNowAddedNode != null) {
                            AChangingList[i].ChangeParent(AChangingList[i].ParentJustNowAddedNode.DeviceNodeData);
                        }
                        // Renaming from the Name attribute happens only when the caller allows it.
                        // The new name is mirrored to BSubDevice.
                        if(AIsNeedToRename) {
                            if( AChangingList[i].XMLNode.Attributes?["Name"] != null && (AChangingList[i].DeviceNodeData.Name != AChangingList[i].XMLNode.Attributes["Name"].Value)) {
                                AChangingList[i].DeviceNodeData.Name = AChangingList[i].XMLNode.Attributes["Name"].Value;
                                AChangingList[i].DeviceNodeData.BSubDevice.Name = AChangingList[i].DeviceNodeData.Name;
                                AChangingList[i].DeviceNodeData.IsChanged = true;
                                LIsChangedParams = true;
                            }
                        }
                        for(int j = 0; j < AChangingList[i].XMLNode.ChildNodes.Count; j++) {
                            switch(AChangingList[i].XMLNode.ChildNodes[j].Name.ToLower()) {
                            case "params": {
                                    // GroupedList is cleared whenever the item has a params
                                    // element. It is then rebuilt only from the group links
                                    // resolved after this loop.
                                    AChangingList[i].DeviceNodeData.GroupedList.Clear();
                                    for(int k = 0; k < AChangingList[i].XMLNode.ChildNodes[j].ChildNodes.Count; k++) {
                                        XmlNode LParam = AChangingList[i].XMLNode.ChildNodes[j].ChildNodes[k];
                                        if(LParam.Attributes != null && LParam.Attributes["ID"] != null) {
                                            // A non-empty Name param is a second source for
                                            // renaming. It is applied after the Name attribute, so
                                            // it wins when the two differ.
                                            if(LParam.Attributes["ID"].Value == "Name" && AIsNeedToRename && LParam.InnerText != "" && LParam.InnerText != AChangingList[i].DeviceNodeData.Name) {
                                                AChangingList[i].DeviceNodeData.Name = LParam.InnerText;
                                                AChangingList[i].DeviceNodeData.BSubDevice.Name = LParam.InnerText;
                                                AChangingList[i].DeviceNodeData.IsChanged = true;
                                                LIsChangedParams = true;
                                            }
                                            // The comparison is by string, while assignment is by
                                            // parsed value. Example: text "0012" against Addr 12
                                            // differs as text, parses to 12, and flags the node as
                                            // changed with the same address. Non-numeric text is
                                            // ignored.
                                            if(LParam.Attributes["ID"].Value == "Address" && LParam.InnerText != AChangingList[i].DeviceNodeData.Addr.ToString()) {
                                                int LAddr = 0;
                                                if(int.TryParse(LParam.InnerText, out LAddr)) {
                                                    AChangingList[i].DeviceNodeData.Addr = LAddr;
                                                    AChangingList[i].DeviceNodeData.BSubDevice.Address = LAddr;
                                                    AChangingList[i].DeviceNodeData.IsChanged = true;
                                                    LIsChangedParams = true;
                                                }
                                            }
                                            // Copies any param the node already has, except the ID
                                            // param, which is handled only by the branch below.
                                            TParam LDevParam = AChangingList[i].DeviceNodeData.GetParamByID(LParam.Attributes["ID"].Value);
                                            if( LDevParam != null && (LDevParam.ID != "ID") && (LDevParam.Value != LParam.InnerText)) {
                                                LDevParam.Value = LParam.InnerText;
                                                AChangingList[i].DeviceNodeData.IsChanged = true;
                                                LIsChangedParams = true;
                                            }
                                            // An ID param triggers identity handling. The param is
                                            // added if missing, the node is moved to
                                            // ParentDeviceNodeForIDs, address and DevType are
                                            // taken from the item, and the ID is adopted if free.
                                            if(LParam.Attributes["ID"].Value == "ID") {
                                                if(AChangingList[i].DeviceNodeData.GetParamByID("ID") == null) {
                                                    AChangingList[i].DeviceNodeData.Params.Add(new TParam("ID", LParam.InnerText, "Уникальный идентификатор"));
                                                    AChangingList[i].DeviceNodeData.IsChanged = true;
                                                    LIsChangedParams = true;
                                                }
                                                if(AChangingList[i].ParentDeviceNodeForIDs != null) {
                                                    AChangingList[i].DeviceNodeData.BSubDevice.ParentDevice = AChangingList[i].ParentDeviceNodeForIDs.BSubDevice;
                                                    // The node is detached from its current parent
                                                    // before being added to the new one, so it never
                                                    // sits under two parents.
                                                    AChangingList[i].DeviceNodeData.Parent.Remove(AChangingList[i].DeviceNodeData);
                                                    AChangingList[i].ParentDeviceNodeForIDs.Add(AChangingList[i].DeviceNodeData);
                                                }
                                                // -1 works as a "no value" marker. A failed parse or
                                                // a value equal to the current one leaves the node
                                                // unchanged. Example: GetAddr "7" with Addr 3 sets
                                                // both Addr and BSubDevice.Address to 7.
                                                int LParsedValue = -1;
                                                if(Int32.TryParse(AChangingList[i].GetAddr(), out LParsedValue) && LParsedValue != -1 && LParsedValue != AChangingList[i].DeviceNodeData.Addr) {
                                                    AChangingList[i].DeviceNodeData.Addr = LParsedValue;
                                                    AChangingList[i].DeviceNodeData.BSubDevice.Address = LParsedValue;
                                                }
                                                LParsedValue = -1;
                                                if(Int32.TryParse(AChangingList[i].GetDevType(), out LParsedValue) && LParsedValue != -1 && LParsedValue != AChangingList[i].DeviceNodeData.DevType) {
                                                    AChangingList[i].DeviceNodeData.DevType = LParsedValue;
                                                    AChangingList[i].DeviceNodeData.BSubDevice.DevType = LParsedValue;
                                                    // The icon index follows the new DevType value.
                                                    AChangingList[i].DeviceNodeData.ParsedElement.IconIndex = LParsedValue;
                                                }
                                                string LStrID = AChangingList[i].GetID();
                                                // An empty ID, or one already in AIDs, is not taken,
                                                // so an ID already mapped to another node is left
                                                // alone. After success the ID maps to this node, so
                                                // a later item with the same ID is rejected.
                                                if(LStrID != "" && !AIDs.ContainsKey(LStrID)) {
                                                    // LParam's ID here is "ID", so this fetches the
                                                    // node's ID param, which may have been added just
                                                    // above.
                                                    TParam LTempParam = AChangingList[i].DeviceNodeData.GetParamByID(LParam.Attributes["ID"].Value);
                                                    if(LTempParam != null && (LStrID != LTempParam.Value)) {
                                                        LTempParam.Value = LStrID;
                                                        AIDs[LStrID] = AChangingList[i].DeviceNodeData;
                                                        AChangingList[i].DeviceNodeData.IsChanged = true;
                                                        LIsChangedParams = true;
                                                    }
                                                }
                                                // Whenever an ID param is present, the node and its
                                                // parent are flagged changed, even if no value
                                                // differed.
                                                AChangingList[i].DeviceNodeData.IsChanged = true;
                                                AChangingList[i].DeviceNodeData.Parent.IsChanged = true;
                                                if(AChangingList[i].ParentDeviceNodeForIDs != null) {
                                                    AChangingList[i].ParentDeviceNodeForIDs.IsChanged = true;
                                                    if(AChangingList[i].ParentDeviceNodeForIDs.Parent != null) {
                                                        AChangingList[i].ParentDeviceNodeForIDs.Parent.IsChanged = true;
                                                    }
                                                }
                                                LIsChangedParams = true;
                                            }
                                        }
                                    }
                                    break;
                                }
                            // Each <group ID> pairs that group number with this node as the owner.
                            // Links are resolved after all items are processed.
                            case "groups": {
                                    for(int k = 0; k < AChangingList[i].XMLNode.ChildNodes[j].ChildNodes.Count; k++) {
                                        XmlNode LGroup = AChangingList[i].XMLNode.ChildNodes[j].ChildNodes[k];
                                        if(LGroup.Name.ToLower() == "group" && LGroup.Attributes != null && LGroup.Attributes["ID"] != null) {
                                            LGroupStructure.Add(new Tuple<int, TDeviceNodeData>(Int32.Parse(LGroup.Attributes["ID"].Value), AChangingList[i].DeviceNodeData));
                                            LIsChangedParams = true;
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                        LPerformedCount++;
                        if(ACallback != null) ACallback.SetProgress(LPerformedCount, LAllCount);
                    }
                    // Links every owner to every node with an equal grouping number. Example:
                    // owner A lists <group ID="3"/> and node B has GroupingID="3", so B is added
                    // to A.GroupedList. Pairs are compared in nested loops, so every match is
                    // added.
                    for(int i = 0; i < LGroupStructure.Count; i++) {
                        for(int j = 0; j < LGroupingXmlNodes.Count; j++) {
                            if(LGroupStructure[i].Item1 == LGroupingXmlNodes[j].Item1) {
                                LGroupStructure[i].Item2.GroupedList.Add(LGroupingXmlNodes[j].Item2);
                                LIsChangedParams = true;
                            }
                        }
                    }
                    // LIsChanged tracks only changes to the driver's hardware groups and decides
                    // whether the driver is flagged below.
                    bool LIsChanged = false;
                    List<IBHWOPSGroup> LExistHardGroups = new List<IBHWOPSGroup>();
                    // The whole hardware group sync is skipped when the driver has no
                    // OPSGroupInfo.
                    IBHWOPSGroupInfo LDevHardGroups = ADevice.Driver.OPSGroupInfo;
                    if (LDevHardGroups != null)
                    {

                        // For each requested address, the existing group with that address is
                        // reused. If none exists, a new group is created and named after the
                        // address. LExistHardGroups collects every group that should survive.
                        for (int i = 0; i < AGUOList.Count; i++)
                        {
                            IBHWOPSGroup LHardGroup = null;
                            for (int j = 0; j < LDevHardGroups.HWOPSGroupList.Count; j++)
                            {
                                if (LDevHardGroups.HWOPSGroupList[j].Address == AGUOList[i].Item1)
                                {
                                    LHardGroup = LDevHardGroups.HWOPSGroupList[j];
                                    LExistHardGroups.Add(LHardGroup);
                                    break;
                                }
                            }
                            if (LHardGroup == null)
                            {
                                LHardGroup = LDevHardGroups.HWOPSGroupList.Add(AGUOList[i].Item1, AGUOList[i].Item2);
                                LHardGroup.Name = "Аппаратная группа " + AGUOList[i].Item1;
                                LExistHardGroups.Add(LHardGroup);
                                LIsChangedParams = true;
                                LIsChanged = true;
                            }
                            // Membership is rebuilt from scratch. Only entries from LGUOStructure
                            // with the same address are added back, each with its can-disarm flag.
                            // Clearing alone does not set LIsChanged.
                            LHardGroup.DeviceInfoList.Clear();
                            for (int j = 0; j < LGUOStructure.Count; j++)
                            {
                                if (LGUOStructure[j].Item1 == LHardGroup.Address)
                                {
                                    LHardGroup.DeviceInfoList.Add(LGUOStructure[j].Item2.BSubDevice, LGUOStructure[j].Item3);
                                    LIsChangedParams = true;
                                    LIsChanged = true;
                                }
                            }
                        }
                        // Unrequested groups are removed only when something changed above. The
                        // loop stops before index 0, so the first group in the list is never
                        // considered for deletion.
                        if (LIsChanged)
                        {
                            for (int i = LDevHardGroups.HWOPSGroupList.Count - 1; i > 0; i--)
                            {
                                bool LDelete = true;
                                for (int j = 0; j < LExistHardGroups.Count; j++)
                                {
                                    if (LExistHardGroups[j].Address == LDevHardGroups.HWOPSGroupList[i].Address)
                                    {
                                        LDelete = false;
                                        break;
                                    }
                                }
                                if (LDelete)
                                {
                                    LDevHardGroups.HWOPSGroupList.DeleteGroup(LDevHardGroups.HWOPSGroupList[i]);
                                    LIsChangedParams = true;
                                    LIsChanged = true;
                                }
                            }
                        }
                    }
                    // Flags the driver only when groups were added, filled or deleted.
                    if (LIsChanged)
                        ADevice.Driver.IsChanged = true;
							// Deletions come last, after nodes were moved away from deleted
							// parents. The call is on the left of ||, so RecurseDeleteAllChilds
							// runs even when LIsChangedParams is already true.
							for(int i = ADeletingList.Count - 1; i >= 0; i--) {
								LIsChangedParams = RecurseDeleteAllChilds(ADeletingList[i]) || LIsChangedParams;
                                LPerformedCount++;
                                if(ACallback != null) ACallback.SetProgress(LPerformedCount, LAllCount);
                            }
                            // Reached only when every earlier step ran without throwing.
                            LIsCreateComplete = true;
                }
                catch(Exception ex) {
                    // The error is logged and swallowed, and the method returns false as Item1.
                    TLogCommonFunc.ErrorMes("Ошибка в общем создателе дерева устройств: " + ex.Message);
                }
                return new Tuple<bool, bool>(LIsCreateComplete, LIsChangedParams);
            }
        
		#endregion

        #region Сохранитель дерева устройств
        /// <summary>
        /// Builds the export tree and returns it with grouping and hardware-group data, or returns
        /// null on any error. ACallback is used without a null check; a null callback throws and
        /// ends in the null return.
        /// </summary>
        public TExportHelper SaveTreeToFile(TDeviceNodeData ADevice, IExtConfigAsyncCallback ACallback) {
            try {
                ACallback.SetProgress(0, 100);
                // The progress total is the node count plus 20, so 30 nodes give a total of 50.
                // Only RecurseSaveTreeToFile advances the counter.
                int LAllNodesCount = RecurseGetCountOfNodes(ADevice) + 20, LPerformedNodesCount = 0;
                // Both lists are filled by RecurseSaveTreeToFile through ref parameters and passed
                // unchanged into the result.
                List<Tuple<int, TDeviceNodeData>> LGroupStructure = new List<Tuple<int, TDeviceNodeData>> { };
                List<Tuple<XElement, TDeviceNodeData>> LGroupNodeStructure = new List<Tuple<XElement, TDeviceNodeData>> { };
                XElement LXNode = new XElement("Config");
                // The set numbers count up from LPerformedNodesCount, 0 here.
                RecurseSaveTreeToFile(ADevice, 0, LAllNodesCount, LXNode, ref LPerformedNodesCount, ref LGroupStructure, ref LGroupNodeStructure);

                // One entry per group member: the device's SDN, the group address and the member's
                // CanDisarm flag. Membership is returned in this list rather than written into the
                // XML.
                List<Tuple<int, int, bool>> LGUOStructure = new List<Tuple<int, int, bool>>();
                IBHWOPSGroupInfo LHWOPSGroupInfo = ADevice.Driver.OPSGroupInfo;
                if (LHWOPSGroupInfo != null)
                {
                    // The GUOGroups element is added only when at least one hardware group exists.
                    if (LHWOPSGroupInfo.HWOPSGroupList.Count > 0)
                    {
                        XElement HWGroupsNode = new XElement("GUOGroups");
                        for (int i = 0; i < LHWOPSGroupInfo.HWOPSGroupList.Count; i++)
                        {
                            // Each group is written with its Name, Addr and CanModify attributes.
                            HWGroupsNode.Add
                                (
                                    new XElement
                                    (
                                        "GUOGroup",
                                        new XAttribute("Name", LHWOPSGroupInfo.HWOPSGroupList[i].Name),
                                        new XAttribute("Addr", LHWOPSGroupInfo.HWOPSGroupList[i].Address),
                                        new XAttribute("CanModify", LHWOPSGroupInfo.HWOPSGroupList[i].CanModify)
                                     )
                        );
                            // Members are identified by the SDN of their driver device, not by
                            // node.
                            for (int j = 0; j < LHWOPSGroupInfo.HWOPSGroupList[i].DeviceInfoList.Count; j++)
                            {
                                LGUOStructure.Add(new Tuple<int, int, bool>(LHWOPSGroupInfo.HWOPSGroupList[i].DeviceInfoList[j].Device.SDN, LHWOPSGroupInfo.HWOPSGroupList[i].Address, LHWOPSGroupInfo.HWOPSGroupList[i].DeviceInfoList[j].CanDisarm));
                            }
                        }
                        // GUOGroups is appended after the device tree, so it follows the content
                        // added by RecurseSaveTreeToFile.
                        LXNode.Add(HWGroupsNode);
                    }
                }
                // Progress is forced to 100% whatever the counter reached.
                ACallback.SetProgress(LAllNodesCount, LAllNodesCount);
                // No file is written here; the caller receives the XML and the lists in a
                // TExportHelper.
                return new TExportHelper(LXNode, LGroupStructure, LGroupNodeStructure, LGUOStructure);
            }
            catch(Exception ex) {
                // The error is logged and null is returned, so callers must check the result
                // before using it.
                TLogCommonFunc.ErrorMes("Ошибка в SaveTreeToFile: " + ex.Message);
                return null;
            }

        }
        #endregion

	} // ConfigForm
} // namespace DriverConfig
