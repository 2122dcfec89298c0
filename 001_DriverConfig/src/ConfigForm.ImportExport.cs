/*
 * Imports a device tree from parsed XML into the live TDeviceNodeData tree and exports that tree
 * back to XML. Each step runs as a Task through Task.Factory.StartNew, reports progress through an
 * IExtConfigAsyncCallback, and logs any exception instead of rethrowing it. Import takes
 * caller-supplied lists of items to add, change and delete, and works in a fixed order: it moves
 * nodes out of parents about to be deleted, creates or matches new nodes, updates existing ones,
 * rebuilds set links and hardware OPS groups, and only then deletes. Export is two steps that must
 * run in order. SaveTreeToFile builds the Config element and collects which devices belong to
 * which set and hardware group. GetGroupsForSaveToFile then stamps GroupingID, GUOAddr and
 * CanDisarmInGUO onto the Node elements it created, which are the same attributes the import reads
 * back to rebuild the links.
 */
using BastionCommonConst;
using TelnoLio.Bastion.IKDv2.OPSGroup.Config;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;
using Microsoft.Win32;


namespace DriverConfig
{
    public sealed partial class ConfigForm : IExtConfigAsyncCallback
    {
        #region Методы для загрузки и выгрузки из файла

        /// <summary>
        /// Returns (done, changed). Done is true only when every step finished without an
        /// exception. Changed is true when the tree or the hardware groups were altered, and keeps
        /// the value it had when an exception stopped the work. The lists are changed in place:
        /// items matched to default nodes move from AAddingList into AChangingList,
        /// ParentDeviceNodeForIDs may be set to null, and AIDs gains the IDs that were assigned.
        /// The cancel token is only passed to StartNew, so it can keep the task from starting, but
        /// the body never checks it.
        /// </summary>
        public Task<Tuple<bool, bool>> LoadTreeFromFile(TDeviceNodeData ADevice, IExtConfigAsyncCallback ACallback, CancellationToken ACancel, List<TAddOrChangeItem> AChangingList, List<TAddOrChangeItem> AAddingList, List<TDeviceNodeData> ADeletingList, List<Tuple<int, bool>> AGUOList, Dictionary<string, TDeviceNodeData> AIDs, bool AIsNeedToRename, bool AIsLoadConfigOnStart)
        {           
           return Task<Tuple<bool, bool>>.Factory.StartNew(() =>
           {
                   bool LDone = false;
                   bool LIsChanged = false;
                   
                   try
                   {
                       // Progress counts one step per item in the three lists as they were on
                       // entry. Items later inserted into AChangingList are taken from
                       // AAddingList, so the sum still holds: 2 changing, 3 adding and 1 deleting
                       // give 6 steps whichever way the adding items go. An adding item that lacks
                       // DevType or Address is never counted, so the bar then stops short of the
                       // total.
                       int LTotalWorkCountItem = AChangingList.Count + AAddingList.Count + ADeletingList.Count;
                       int LCurrentPosition = 0;
                       if (ACallback != null)
                           ACallback.SetProgress(LCurrentPosition, LTotalWorkCountItem); 


                       // Pairs (GroupingID, device) for every device whose XML carries GroupingID,
                       // that is, a member of some set. They are joined with LGroupResList only
                       // after all nodes exist.
                       List<Tuple<int,TDeviceNodeData>> LGroupList = new List<Tuple<int,TDeviceNodeData>>();

                       //DeviceList - список устройств, которые будут входить в оперативную группу
                       List<Tuple<int,TDeviceNodeData,bool>> LDeviceList = new List<Tuple<int,TDeviceNodeData,bool>>();

                       // Pairs (Group ID, owner device) read from each Groups/Group element. An
                       // owner's GroupedList later receives every device from LGroupList that has
                       // the same number.
                       List<Tuple<int, TDeviceNodeData>> LGroupResList = new List<Tuple<int, TDeviceNodeData>>();

                       //перенос вложенных объектов перед их удалением
                       if (ADeletingList.Count > 0) 
                       {
                           // A changing item whose current parent is about to be deleted is moved
                           // to its new parent now, before the deleting step removes that parent
                           // together with its children.
                           foreach (TDeviceNodeData LSubItem in ADeletingList)
                           {
                               foreach (TAddOrChangeItem LItem in AChangingList)
                               {
                                   if ((LItem.DeviceNodeData != null) && LItem.DeviceNodeData.Parent == LSubItem && LItem.ParentDeviceNodeForIDs != null)
                                   {
                                       LItem.DeviceNodeData.BSubDevice.ParentDevice = LItem.ParentDeviceNodeForIDs.BSubDevice;
                                       LItem.DeviceNodeData.Parent.Remove(LItem.DeviceNodeData);
                                       LItem.ParentDeviceNodeForIDs.Add(LItem.DeviceNodeData);
                                       LItem.ParentDeviceNodeForIDs.IsChanged = true;
                                       if (LItem.ParentDeviceNodeForIDs.Parent != null)
                                           LItem.ParentDeviceNodeForIDs.Parent.IsChanged = true;
                                       // Cleared so the ID step in the changing loop does not try
                                       // to move the same node a second time.
                                       LItem.ParentDeviceNodeForIDs = null;
                                   }
                               }
                           }
                       }
                        //Добавление
                        for (int i = 0; i < AAddingList.Count; i++)
                       {
                                    // Проверка атрибута тэга Param в тэге Node на null
                            if (AAddingList[i].XMLNode.Attributes != null && AAddingList[i].XMLNode.Attributes["DevType"] != null && AAddingList[i].XMLNode.Attributes["Address"] != null)
                            {
                                // Stays true unless the item matches a default node that already
                                // exists under the parent; such an item is handled as a change
                                // instead.
                                bool LIsAdded = true;
                                // A null DeviceNodeData means the parent is itself a node created
                                // earlier in this loop, so that parent item must have been
                                // processed earlier in AAddingList. From here until the new node
                                // is built, DeviceNodeData holds the parent, not the device
                                // itself.
                                if (AAddingList[i].DeviceNodeData == null)
                                {
                                    AAddingList[i].DeviceNodeData = AAddingList[i].ParentJustNowAddedNode.DeviceNodeData;
                                    
                                    for (int j = 0; j < AAddingList[i].DeviceNodeData.Count; j++)
                                    {
                                        // A child flagged IsDefaultNode with the same DevType and
                                        // Address as the XML is reused instead of adding a second
                                        // node. For example, XML DevType 4, Address 1 under a
                                        // parent holding a default child 4/1 selects that child.
                                        if (AAddingList[i].DeviceNodeData[j].ParsedElement.IsDefaultNode &&
                                            AAddingList[i].DeviceNodeData[j].DevType == int.Parse(AAddingList[i].XMLNode.Attributes["DevType"].Value) &&
                                            AAddingList[i].DeviceNodeData[j].Addr == int.Parse(AAddingList[i].XMLNode.Attributes["Address"].Value))
                                        {

                                            AAddingList[i].DeviceNodeData = AAddingList[i].DeviceNodeData[j];

                                            // Params and Groups of the matched node are applied
                                            // here, in the same way as for a newly built node
                                            // below; child elements with any other name are
                                            // ignored.
                                            for (int k = 0; k < AAddingList[i].XMLNode.ChildNodes.Count; k++)
                                            {
                                                switch (AAddingList[i].XMLNode.ChildNodes[k].Name.ToLower())
                                                {
                                                    case "params":
                                                        for (int t = 0; t < AAddingList[i].XMLNode.ChildNodes[k].ChildNodes.Count; t++)
                                                        {
                                                            XmlNode LXMLSubItem = AAddingList[i].XMLNode.ChildNodes[k].ChildNodes[t];
                                                            if (LXMLSubItem.Attributes != null && LXMLSubItem.Attributes["ID"] != null)
                                                            {
                                                                var LDevParam = AAddingList[i].DeviceNodeData.GetParamByID(LXMLSubItem.Attributes["ID"].Value);
                                                                if (LDevParam != null)
                                                                {
                                                                    // Only differing values are written, so IsChanged
                                                                    // marks real changes. An unknown ID is dropped
                                                                    // unless it is the ID parameter itself, which is
                                                                    // then added.
                                                                    if (LDevParam.Value != LXMLSubItem.InnerText)
                                                                    {
                                                                        LDevParam.Value = LXMLSubItem.InnerText;
                                                                        AAddingList[i].DeviceNodeData.IsChanged = true;
                                                                    }
                                                                }
                                                                else if (LXMLSubItem.Attributes["ID"].Value == "ID")
                                                                {
                                                                    AAddingList[i].DeviceNodeData.Params.Add(new TParam("ID", LXMLSubItem.InnerText, "Уникальный идентификатор"));
                                                                }
                                                            }
                                                        }
                                                        break;
                                                    case "groups":
                                                        for (int t = 0; t < AAddingList[i].XMLNode.ChildNodes[k].ChildNodes.Count; t++)
                                                        {
                                                            XmlNode LXmlGroupItem = AAddingList[i].XMLNode.ChildNodes[k].ChildNodes[t];
                                                            if (LXmlGroupItem.Name.ToLower() == "group" && LXmlGroupItem.Attributes != null && LXmlGroupItem.Attributes["ID"] != null)
                                                            {
                                                                // The group number is stored with its owner; the
                                                                // link is made after all items are processed, when
                                                                // the members carrying that GroupingID are known.
                                                                LGroupResList.Add(new Tuple<int, TDeviceNodeData>(int.Parse(LXmlGroupItem.Attributes["ID"].Value), AAddingList[i].DeviceNodeData));
                                                            }
                                                        }
                                                        break;
                                                }
                                            }
                                            // Inserted at the front so that the changing loop,
                                            // which runs from the end, handles these items after
                                            // the caller's own. That loop also applies GroupingID,
                                            // GUOAddr, renaming and the ID handling to the matched
                                            // node.
                                            AChangingList.Insert(0, AAddingList[i]); // отправляем их в LChangingList
                                            LIsAdded = false;
                                            // Stops scanning the children once one default node
                                            // has matched.
                                            break;
                                        }
                                    }
                                }

                                if (LIsAdded) // Проверка, находился ли элемент в уже загруженных устройствах, и там же происходит добавление
                                {
                                    // DeviceNodeData is still the parent here. The template is
                                    // therefore looked up among the Node and DefaultNode children
                                    // of the parent's parsed XML, using the DevType and Address
                                    // from the import.
                                    XmlNode LLinkXmlItem = GetTemplateFromImportNode(int.Parse(AAddingList[i].XMLNode.Attributes["DevType"].Value), int.Parse(AAddingList[i].XMLNode.Attributes["Address"].Value), AAddingList[i].DeviceNodeData.ParsedElement.XMLNode);
                                    // When no template matches, nothing is created and the item is
                                    // skipped, though it still counts one progress step.
                                    if (LLinkXmlItem != null)
                                    {
                                        LIsChanged = true;
                                        // The new node gets a token from a fresh source that
                                        // nothing cancels, so its construction is not tied to
                                        // ACancel.
                                        CancellationTokenSource LFakeSource = new CancellationTokenSource();
                                        string LName = "";
                                        if(AAddingList[i].XMLNode.Attributes["Name"] != null)
                                        {
                                            LName = AAddingList[i].XMLNode.Attributes["Name"].Value;
                                        }
                                        // Builds the node from the parent, the template, the
                                        // imported address and the name; the name is empty when
                                        // the XML has none.
                                        TDeviceNodeData LAddedDevice = new TDeviceNodeData(this, AAddingList[i].DeviceNodeData, null, LLinkXmlItem, LFakeSource.Token, true,
                                            int.Parse(AAddingList[i].XMLNode.Attributes["Address"].Value),LName, AIsLoadConfigOnStart);
                                        // Replaces the parent reference with the new node, so
                                        // later items that use this item as ParentJustNowAddedNode
                                        // get the new node as their parent.
                                        AAddingList[i].DeviceNodeData = LAddedDevice;

                                        if (AAddingList[i].XMLNode.Attributes["GroupingID"] != null)
                                        {
                                            LGroupList.Add(new Tuple<int, TDeviceNodeData>(int.Parse(AAddingList[i].XMLNode.Attributes["GroupingID"].Value), LAddedDevice));
                                        }

                                        // Defaults to false when the attribute is missing.
                                        // bool.Parse accepts only "true" or "false" in any letter
                                        // case and throws otherwise, which ends the whole import.
                                        bool LCanDisarmInGUO = false;

                                        if (AAddingList[i].XMLNode.Attributes["CanDisarmInGUO"] != null)
                                        {
                                            LCanDisarmInGUO = bool.Parse(AAddingList[i].XMLNode.Attributes["CanDisarmInGUO"].Value);
                                        }

                                        // Devices with GUOAddr are collected for the
                                        // hardware-group step, which matches them by that address.
                                        if (AAddingList[i].XMLNode.Attributes["GUOAddr"] != null)
                                        {
                                            LDeviceList.Add(new Tuple<int, TDeviceNodeData, bool>(int.Parse(AAddingList[i].XMLNode.Attributes["GUOAddr"].Value), LAddedDevice , LCanDisarmInGUO));
                                        }

                                        // Добавление Params и Groups элемента
                                        for (int k = 0; k < AAddingList[i].XMLNode.ChildNodes.Count; k++)
                                        {
                                            switch (AAddingList[i].XMLNode.ChildNodes[k].Name.ToLower())
                                            {
                                                case "params":
                                                    for (int t = 0; t < AAddingList[i].XMLNode.ChildNodes[k].ChildNodes.Count; t++)
                                                    {
                                                        XmlNode LXMLSubItem = AAddingList[i].XMLNode.ChildNodes[k].ChildNodes[t];
                                                        if (LXMLSubItem.Attributes != null && LXMLSubItem.Attributes["ID"] != null)
                                                        {
                                                            // Parameters are looked up on the new node, and only
                                                            // values that differ are written.
                                                            var LDevParam = LAddedDevice.GetParamByID(LXMLSubItem.Attributes["ID"].Value);
                                                            if (LDevParam != null)
                                                            {
                                                                if (LDevParam.Value != LXMLSubItem.InnerText)
                                                                {
                                                                    LDevParam.Value = LXMLSubItem.InnerText;
                                                                    // AAddingList[i].DeviceNodeData was set to the new
                                                                    // node above, so this flags the same node as
                                                                    // LAddedDevice.
                                                                    AAddingList[i].DeviceNodeData.IsChanged = true;
                                                                }
                                                            }
                                                            else if (LXMLSubItem.Attributes["ID"].Value == "ID")
                                                            {
                                                                LAddedDevice.Params.Add(new TParam("ID", LXMLSubItem.InnerText, "Уникальный идентификатор"));
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case "groups":
                                                    for (int t = 0; t < AAddingList[i].XMLNode.ChildNodes[k].ChildNodes.Count; t++)
                                                    {
                                                        XmlNode LXmlGroupItem = AAddingList[i].XMLNode.ChildNodes[k].ChildNodes[t];
                                                        if (LXmlGroupItem.Name.ToLower() == "group" && LXmlGroupItem.Attributes != null && LXmlGroupItem.Attributes["ID"] != null)
                                                        {
                                                            LGroupResList.Add(new Tuple<int, TDeviceNodeData>(int.Parse(LXmlGroupItem.Attributes["ID"].Value), LAddedDevice));
                                                        }
                                                    }
                                                    break;
                                            }
                                        }


                                    }


                                    // Counts one step for each item that had DevType and Address,
                                    // whether or not a template was found.
                                    LCurrentPosition++;
                                    if (ACallback != null)
                                        ACallback.SetProgress(LCurrentPosition, LTotalWorkCountItem); 

                                }

                            }

                        }
                        //Изменение
                        for (int i = AChangingList.Count - 1; i >=0 ; i--)
                        {
                            // Runs from the last item to the first. The caller's items are handled
                            // in reverse order, then the items inserted by the adding loop in the
                            // order they were inserted.
                            if (AChangingList[i].XMLNode.Attributes != null && AChangingList[i].XMLNode.Attributes["GroupingID"] != null)
                            {
                                // Every changed device with GroupingID joins LGroupList, since set
                                // links are rebuilt from the file.
                                LGroupList.Add(new Tuple<int, TDeviceNodeData>(int.Parse(AChangingList[i].XMLNode.Attributes["GroupingID"].Value), AChangingList[i].DeviceNodeData));
                            }

                            bool LCanDisarmInGUO = false;

                            // Defaults to false when the attribute is missing, as in the adding
                            // loop.
                            if (AChangingList[i].XMLNode.Attributes["CanDisarmInGUO"] != null)
                            {
                                LCanDisarmInGUO = bool.Parse(AChangingList[i].XMLNode.Attributes["CanDisarmInGUO"].Value);
                            }

                            if (AChangingList[i].XMLNode.Attributes != null &&  AChangingList[i].XMLNode.Attributes["GUOAddr"] != null)
                            {
                                LDeviceList.Add(new Tuple<int, TDeviceNodeData, bool>(int.Parse(AChangingList[i].XMLNode.Attributes["GUOAddr"].Value), AChangingList[i].DeviceNodeData, LCanDisarmInGUO));
                            }

                            // Set when the item's new parent was created in the adding loop; the
                            // node is moved under it.
                            if (AChangingList[i].ParentJustNowAddedNode != null)
                            {
                                AChangingList[i].ChangeParent(AChangingList[i].ParentJustNowAddedNode.DeviceNodeData);
                            }

                            // Renaming from the Name attribute happens only when the caller asks
                            // for it. The name is also copied to BSubDevice so that both stay
                            // equal.
                            if (AIsNeedToRename)
                            {
                                if (AChangingList[i].XMLNode.Attributes?["Name"] != null && AChangingList[i].DeviceNodeData.Name != AChangingList[i].XMLNode.Attributes["Name"].Value)
                                {
                                    AChangingList[i].DeviceNodeData.Name = AChangingList[i].XMLNode.Attributes["Name"].Value;
                                    AChangingList[i].DeviceNodeData.BSubDevice.Name = AChangingList[i].DeviceNodeData.Name;
                                    AChangingList[i].DeviceNodeData.IsChanged = true;
                                    LIsChanged = true;
                                }
                            }


                            for (int k = 0; k < AChangingList[i].XMLNode.ChildNodes.Count; k++)
                            {
                                switch (AChangingList[i].XMLNode.ChildNodes[k].Name.ToLower())
                                {
                                    case "params":
                                        // The set owned by this device is emptied whenever the XML
                                        // has Params and is refilled only from a Groups element. A
                                        // device whose XML has Params but no Groups therefore ends
                                        // with no members.
                                        AChangingList[i].DeviceNodeData.GroupedList.Clear();
                                        for (int j = 0; j < AChangingList[i].XMLNode.ChildNodes[k].ChildNodes.Count; j++)
                                        {
                                            XmlNode LXMLSubItem = AChangingList[i].XMLNode.ChildNodes[k].ChildNodes[j];
                                            if (LXMLSubItem.Attributes != null && LXMLSubItem.Attributes["ID"] != null)
                                            {
                                                // A Name parameter renames the node under the same
                                                // flag as the Name attribute; empty text never
                                                // renames.
                                                if (LXMLSubItem.Attributes["ID"].Value == "Name" && AIsNeedToRename &&  LXMLSubItem.InnerText != "" && LXMLSubItem.InnerText != AChangingList[i].DeviceNodeData.Name)
                                                {
                                                    AChangingList[i].DeviceNodeData.Name = LXMLSubItem.InnerText;
                                                    AChangingList[i].DeviceNodeData.BSubDevice.Name = LXMLSubItem.InnerText;
                                                    AChangingList[i].DeviceNodeData.IsChanged = true;
                                                    LIsChanged = true;
                                                }

                                                int LParseAddr;
                                                // Address changes only when the text differs from
                                                // the current address and parses as an integer. For
                                                // example, text "07" differs from "7" as text and
                                                // parses to 7, so 7 is written again and the node is
                                                // flagged as changed.
                                                if (LXMLSubItem.Attributes["ID"].Value == "Address" && LXMLSubItem.InnerText != AChangingList[i].DeviceNodeData.Addr.ToString() && int.TryParse(LXMLSubItem.InnerText, out LParseAddr))
                                                {
                                                    AChangingList[i].DeviceNodeData.Addr = LParseAddr;
                                                    AChangingList[i].DeviceNodeData.BSubDevice.Address = LParseAddr;
                                                    AChangingList[i].DeviceNodeData.IsChanged = true;
                                                    LIsChanged = true;
                                                }

                                                // Any other known parameter takes the imported
                                                // value. The ID parameter is excluded here and
                                                // changes only through the ID branch below.
                                                var LDevParam = AChangingList[i].DeviceNodeData.GetParamByID(LXMLSubItem.Attributes["ID"].Value);
                                                if (LDevParam != null && LDevParam.ID != "ID" && LDevParam.Value != LXMLSubItem.InnerText)
                                                {
                                                    LDevParam.Value = LXMLSubItem.InnerText;
                                                    AChangingList[i].DeviceNodeData.IsChanged = true;
                                                    LIsChanged = true;
                                                }
                                                // The ID parameter is where placement and identity
                                                // are applied. A missing ID parameter is added, the
                                                // node moves to ParentDeviceNodeForIDs if that is
                                                // still set, and address, type and ID come from the
                                                // item's own getters.
                                                if (LXMLSubItem.Attributes["ID"].Value == "ID")
                                                {
                                                    if (AChangingList[i].DeviceNodeData.GetParamByID("ID") == null)
                                                    {
                                                        AChangingList[i].DeviceNodeData.Params.Add(new TParam("ID", LXMLSubItem.InnerText, "Уникальный идентификатор"));
                                                        AChangingList[i].DeviceNodeData.IsChanged = true;
                                                        LIsChanged = true;
                                                    }
                                                    if (AChangingList[i].ParentDeviceNodeForIDs != null)
                                                    {
                                                        AChangingList[i].DeviceNodeData.BSubDevice.ParentDevice = AChangingList[i].ParentDeviceNodeForIDs.BSubDevice;
                                                        AChangingList[i].DeviceNodeData.Parent.Remove(AChangingList[i].DeviceNodeData);
                                                        AChangingList[i].ParentDeviceNodeForIDs.Add(AChangingList[i].DeviceNodeData);
                                                    }

                                                    int LAddr = -1;
                                                    // GetAddr must give an integer other than -1 and
                                                    // other than the current address. The same test
                                                    // holds for the device type below.
                                                    if (int.TryParse(AChangingList[i].GetAddr(), out LAddr) && LAddr != -1 && LAddr != AChangingList[i].DeviceNodeData.Addr)
                                                    {
                                                        AChangingList[i].DeviceNodeData.Addr = LAddr;
                                                        AChangingList[i].DeviceNodeData.BSubDevice.Address = LAddr;
                                                    }

                                                    int LDevType = -1;
                                                    if (int.TryParse(AChangingList[i].GetDevType(), out LDevType) && LDevType != -1 && LDevType != AChangingList[i].DeviceNodeData.DevType)
                                                    {
                                                        AChangingList[i].DeviceNodeData.DevType = LDevType;
                                                        AChangingList[i].DeviceNodeData.BSubDevice.DevType = LDevType;
                                                        // The icon index is set to the device type number
                                                        // itself.
                                                        AChangingList[i].DeviceNodeData.ParsedElement.IconIndex = LDevType ;
                                                    }

                                                    // A new ID is written only when it is not empty, not
                                                    // yet in AIDs and different from the current value.
                                                    // It is then registered in AIDs, so a later item
                                                    // cannot take it. An ID already in AIDs leaves the
                                                    // parameter unchanged.
                                                    string LID = AChangingList[i].GetID();
                                                    if (LID != "" && !AIDs.ContainsKey(LID))
                                                    {
                                                        var LIDParam = AChangingList[i].DeviceNodeData.GetParamByID(LXMLSubItem.Attributes["ID"].Value);
                                                        if (LIDParam != null && LID != LIDParam.Value)
                                                        {
                                                            LIDParam.Value = LID;
                                                            AIDs[LID] = AChangingList[i].DeviceNodeData;
                                                            AChangingList[i].DeviceNodeData.IsChanged = true;
                                                            LIsChanged = true;
                                                        }
                                                    }

                                                    // The node and its parent are flagged, and
                                                    // LIsChanged is set, whenever an ID parameter is
                                                    // present, even if no value changed.
                                                    AChangingList[i].DeviceNodeData.IsChanged = true;
                                                    AChangingList[i].DeviceNodeData.Parent.IsChanged = true;

                                                    if (AChangingList[i].ParentDeviceNodeForIDs != null)
                                                    {
                                                        AChangingList[i].ParentDeviceNodeForIDs.IsChanged = true;
                                                        if (AChangingList[i].ParentDeviceNodeForIDs.Parent != null)
                                                            AChangingList[i].ParentDeviceNodeForIDs.Parent.IsChanged = true;
                                                    }


                                                    LIsChanged = true;
                                                }
                                            }
                                        }
                                        break;
                                    case "groups":
                                        for (int t = 0; t < AChangingList[i].XMLNode.ChildNodes[k].ChildNodes.Count; t++)
                                        {
                                            XmlNode LXMLSubItem = AChangingList[i].XMLNode.ChildNodes[k].ChildNodes[t];

                                            if (LXMLSubItem.Name.ToLower() == "group" && LXMLSubItem.Attributes != null && LXMLSubItem.Attributes["ID"] != null)
                                            {
                                                // Group references are stored for the binding step.
                                                // LIsChanged is set for each one, although the links
                                                // are only made later.
                                                LGroupResList.Add(new Tuple<int, TDeviceNodeData>(int.Parse(LXMLSubItem.Attributes["ID"].Value), AChangingList[i].DeviceNodeData));
                                                LIsChanged = true;
                                            }
                                        }
                                        break;
                                }
                            }
                            LCurrentPosition++;
                            if (ACallback != null)
                                ACallback.SetProgress(LCurrentPosition, LTotalWorkCountItem); 


                        }

                       // Привязывание групп к элементам
                       for (int i = 0; i < LGroupResList.Count; i++)
                       {
                                // Joins owners and members by group number. For example, owner X
                                // with Group ID 2 and devices A and C with GroupingID 2 give
                                // X.GroupedList A and C. A number that no member carries adds
                                // nothing.
                                for(int j = 0; j < LGroupList.Count; j++)
                                {
                                    if(LGroupResList[i].Item1 == LGroupList[j].Item1)
                                    {
                                    LGroupResList[i].Item2.GroupedList.Add(LGroupList[j].Item2);
                                    LIsChanged = true;
                                    }
                                }
                       }

                        // Set when a hardware group is created or receives devices. It allows
                        // removal of groups not named in AGUOList and marks the driver as changed.
                        bool IsDowning = false;

                        List<IBHWOPSGroup> LHWOPSGroupListBefore = new List<IBHWOPSGroup>();
                       // Hardware groups are handled only when the driver has OPS group info;
                       // otherwise AGUOList and the GUOAddr data are ignored.
                       if (ADevice.Driver.OPSGroupInfo != null)
                        {

                            // Each AGUOList entry is an address plus the flag passed to Add when
                            // the group has to be created. Found or created groups go into
                            // LHWOPSGroupListBefore, the set of groups to keep.
                            for (int i = 0; i < AGUOList.Count; i++)
                            {
                                IBHWOPSGroup LHWOPSGroup = null;
                                for (int j = 0; j < ADevice.Driver.OPSGroupInfo.HWOPSGroupList.Count; j++)
                                {
                                    if (ADevice.Driver.OPSGroupInfo.HWOPSGroupList[j].Address == AGUOList[i].Item1)
                                    {
                                        LHWOPSGroup = ADevice.Driver.OPSGroupInfo.HWOPSGroupList[j];
                                        LHWOPSGroupListBefore.Add(LHWOPSGroup);
                                        break;
                                    }
                                }
                                if (LHWOPSGroup == null)
                                {
                                    LHWOPSGroup = ADevice.Driver.OPSGroupInfo.HWOPSGroupList.Add(AGUOList[i].Item1, AGUOList[i].Item2);
                                    // New groups are named with the fixed text followed by their
                                    // address.
                                    LHWOPSGroup.Name = "Аппаратная группа " + AGUOList[i].Item1;

                                    LHWOPSGroupListBefore.Add(LHWOPSGroup);
                                    LIsChanged = true;
                                    IsDowning = true;
                                }

                                // Each listed group's device list is rebuilt from scratch, using
                                // the devices whose GUOAddr equals the group address. Groups not
                                // in AGUOList are not emptied.
                                LHWOPSGroup.DeviceInfoList.Clear();


                                for (int j = 0; j < LDeviceList.Count; j++)
                                {
                                    if (LDeviceList[j].Item1 == LHWOPSGroup.Address)
                                    {
                                            LHWOPSGroup.DeviceInfoList.Add(LDeviceList[j].Item2.BSubDevice, LDeviceList[j].Item3);
                                            // Устанавливаем атрибут IsDowning = true для групп, если были установлены устройства в оперативные группы, 
                                            // т.к. этот атрибут не передается в класс "BDeviceInfo" из xml файла конфигурации
                                            LIsChanged = true;
                                            IsDowning = true;
                                    }
                                }
                            }

                            if (IsDowning)
                            {
                                // Walks from the end so that deleting a group does not shift the
                                // groups still to be checked. The loop stops before index 0, so
                                // the first group is never removed here.
                                for (int k = ADevice.Driver.OPSGroupInfo.HWOPSGroupList.Count - 1; k > 0; k--)
                                {
                                    bool LIsUnlisted = true;
                                    for (int j = 0; j < LHWOPSGroupListBefore.Count; j++)
                                    {
                                        if (LHWOPSGroupListBefore[j].Address == ADevice.Driver.OPSGroupInfo.HWOPSGroupList[k].Address)
                                        {
                                            LIsUnlisted = false;
                                            break;
                                        }
                                    }
                                    if (LIsUnlisted)
                                    {
                                        // Deletes any group whose address is not in AGUOList.
                                        ADevice.Driver.OPSGroupInfo.HWOPSGroupList.DeleteGroup(ADevice.Driver.OPSGroupInfo.HWOPSGroupList[k]);
                                        LIsChanged = true;
                                        IsDowning = true;
                                    }
                                }
                            }
                        }

                        if (IsDowning)
                        {
                            // The driver is flagged only when hardware groups were created, filled
                            // or deleted.
                            ADevice.Driver.IsChanged = true;
                        }



                        // Deletion runs last, after all moves and links above are done. The
                        // non-short-circuit | makes RecurseDeleteAllChilds run for every item even
                        // once LIsChanged is true.
                        for (int i = ADeletingList.Count - 1; i >= 0; i--)
                        {
                            LIsChanged = RecurseDeleteAllChilds(ADeletingList[i]) | LIsChanged;


                            LCurrentPosition++;
                            if (ACallback != null)
                                ACallback.SetProgress(LCurrentPosition, LTotalWorkCountItem);

                        }
                        // Reached only when no step threw.
                        LDone = true;
                   }
                   catch(Exception E)
                   {
                       // Any exception, such as a failed int.Parse on a malformed attribute, is
                       // logged and ends the task with done false instead of faulting it.
                       TLogCommonFunc.ErrorMes("Ошибка в общем создателе дерева устройств: " + E.Message);
                   }
                   return new Tuple<bool, bool>(LDone, LIsChanged);
           }, ACancel);
            
        }
        /// <summary>
        /// Returns the first direct child named Node or DefaultNode whose DevType equals ADevType
        /// and whose Address is either missing or equal to AAddr, or null if there is none. For
        /// DevType 5 and address 12, Node DevType 5 Address 3 is skipped and a later Node with
        /// DevType 5 and no Address is returned, since a missing Address matches any address.
        /// Element names are compared with exact case.
        /// </summary>
        XmlNode GetTemplateFromImportNode(int ADevType, int AAddr, XmlNode AXMLNode)
        {
            for (int i = 0; i < AXMLNode.ChildNodes.Count; i++)
            {
                XmlNode LItem = AXMLNode.ChildNodes[i];
                if (LItem.Name == "Node" || LItem.Name == "DefaultNode")
                {
                    // Проверка атрибута тэга Param в тэге Node на null
                    if (LItem.Attributes["DevType"] != null && int.Parse(LItem.Attributes["DevType"].Value) == ADevType)
                    {
                        if (LItem.Attributes["Address"] != null)
                        {
                            if (int.Parse(LItem.Attributes["Address"].Value) == AAddr)
                            {
                                return LItem;
                            }
                        }
                        else
                            return LItem;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Removes a node and its whole subtree. Returns true when the node or any node below it is
        /// not a default node, that is, when group and parameter references had to be cleared.
        /// </summary>
        bool RecurseDeleteAllChilds(TDeviceNodeData ADeviceNode)
        {
            bool LResult = false;
            // Default nodes skip clearing group and parameter references but are still removed
            // from the tree.
            if (!ADeviceNode.ParsedElement.IsDefaultNode)
            {
                RecurseDeleteDeviceWithChildsFromGroups(ADeviceNode);
                DeleteDeviceFromParams(ADeviceNode);
                LResult = true;
            }
            // Each child removes itself from this list, so the walk runs from the end; the call
            // stands left of || so that every child is visited.
            for (int i = ADeviceNode.Count - 1; i >= 0; i--)
            {
                LResult = RecurseDeleteAllChilds(ADeviceNode[i]) || LResult;
            }
            // The parent is flagged before the node detaches from it.
            if (ADeviceNode.Parent != null) ADeviceNode.Parent.IsChanged = true;
            ADeviceNode.Remove();
            return LResult;
        }
        /// <summary>
        /// Builds the Config element from ADevice downward, together with the lists
        /// GetGroupsForSaveToFile needs. Returns null after logging an exception. Unlike the
        /// import, ACallback is used without a null check.
        /// </summary>
        public Task<TExportHelper> SaveTreeToFile(TDeviceNodeData ADevice, IExtConfigAsyncCallback ACallback, CancellationToken ACancel)
        {
            return Task<TExportHelper>.Factory.StartNew(() =>
            {
                try
                {
                    // The first report uses 100 as its maximum, before the real total is known.
                    ACallback.SetProgress(0, 100);
                    // The maximum is the number of nodes below ADevice plus 20. The tree walk
                    // reports through the form's own SetProgress rather than through ACallback.
                    int MaxCount = RecurseGetCountOfNodes(ADevice) + 20;
                    XElement LExportNode = new XElement("Config");
                    var LGroupList = new List<Tuple<int, TDeviceNodeData>>();
                    var LDevicesXMLNodeList = new List<Tuple<XElement, TDeviceNodeData>>();

                    // Set numbers start at 1 because the walk increments before use. They only
                    // have to match inside this file, where GroupingID refers back to them.
                    int LGroupID = 0;
                    RecurseSaveTreeToFile(ADevice, 0, MaxCount, LExportNode, ref LGroupID, ref LGroupList, ref LDevicesXMLNodeList);



                    // Holds (SDN, group address, CanDisarm) for each device in each hardware
                    // group; these are later matched to Node elements by SDN.
                    List<Tuple<int, int, bool>> LDeviceList = new List<Tuple<int, int, bool>>();

                    IBHWOPSGroupInfo LGroup = ADevice.Driver.OPSGroupInfo;

                    if (LGroup != null)
                    {
                        if (LGroup.HWOPSGroupList.Count > 0)
                        {
                            // Written only when the driver has at least one hardware group. The
                            // element comes after all Node elements of the root.
                            XElement LExportNodeGUO = new XElement("GUOGroups");

                            for (int i = 0; i < LGroup.HWOPSGroupList.Count; i++)
                            {
                                LExportNodeGUO.Add(
                                    new XElement("GUOGroup",
                                    new XAttribute("Name", LGroup.HWOPSGroupList[i].Name),
                                    new XAttribute("Addr", LGroup.HWOPSGroupList[i].Address),
                                    new XAttribute("CanModify", LGroup.HWOPSGroupList[i].CanModify)
                                    ));

                                for (int j = 0; j < LGroup.HWOPSGroupList[i].DeviceInfoList.Count; j++)
                                {
                                    LDeviceList.Add(new Tuple<int, int, bool>(LGroup.HWOPSGroupList[i].DeviceInfoList[j].Device.SDN, LGroup.HWOPSGroupList[i].Address, LGroup.HWOPSGroupList[i].DeviceInfoList[j].CanDisarm));
                                }
                            }

                            LExportNode.Add(LExportNodeGUO);
                        }
                    }

                    ACallback.SetProgress(MaxCount, MaxCount); // готово
                    return new TExportHelper(LExportNode, LGroupList, LDevicesXMLNodeList, LDeviceList);
                }
                catch(Exception E)
                {
                    TLogCommonFunc.ErrorMes("Ошибка в SaveTreeToFile: " + E.Message);
                }
                return null;

            }, ACancel);
        }

        /// <summary>
        /// Counts all nodes below ADevice, not ADevice itself. A root with two children, one of
        /// which has three children, gives 2 + 3 = 5.
        /// </summary>
        int RecurseGetCountOfNodes(TDeviceNodeData ADevice)
        {
            int Result = ADevice.Count;
            for (int i = 0; i < ADevice.Count; i++)
            {
                Result += RecurseGetCountOfNodes(ADevice[i]);
            }
            return Result;
        }
        /// <summary>
        /// Writes Params, then Groups, then the child Nodes under the given element. The counter
        /// is passed by value; the group number is shared by the whole walk, so each set gets its
        /// own.
        /// </summary>
        void RecurseSaveTreeToFile(TDeviceNodeData ADevice, int ACounter, int AMaxCount, XElement AXMLTree, ref int AGroupID, ref List<Tuple<int, TDeviceNodeData>> AGroupList, ref List<Tuple<XElement, TDeviceNodeData>> AXMLNodeDevicesList)
        {
            bool LHasParams = false;

            XElement LParamsNode = new XElement("Params");
            for (int i = 0; i < ADevice.Params.Count; i++)
            {
                // DevType and Address are left out because they go into the Node attributes. Every
                // other parameter, including ID, is written as Param text.
                if (ADevice.Params[i].ID != "DevType" && ADevice.Params[i].ID != "Address")
                {                                                         // <Param>
                    LParamsNode.Add(new XElement("Param", new XAttribute("ID", ADevice.Params[i].ID), ADevice.Params[i].Value));
                    LHasParams = true;
                }
            }


            // An empty Params element is not written, so the import sees no Params and does not
            // clear the device's set.
            if (LHasParams)
            {
                AXMLTree.Add(LParamsNode);
            }

            if (ADevice.GroupedList.Count > 0)
            {
                XElement LGroupNode = new XElement("Groups");
                // The device's set number is one more than the last one given. Its members are
                // recorded with that number so they can get GroupingID later.
                AGroupID++;
                LGroupNode.Add(new XElement("Group", new XAttribute("ID", AGroupID)));
                AXMLTree.Add(LGroupNode);

                // Only the owner's Groups element is written here. Members get GroupingID
                // afterwards, because their Node elements may be written before or after this
                // point.
                for (int i = 0; i < ADevice.GroupedList.Count; i++)
                {
                    AGroupList.Add(new Tuple<int, TDeviceNodeData>(AGroupID, ADevice.GroupedList[i]));
                }
            }


            for (int i = 0; i < ADevice.Count; i++)
            {
                // Each child becomes a Node with DevType, Address and Name attributes. The element
                // and the device are recorded so that GetGroupsForSaveToFile can find a device's
                // element by reference.
                XElement LNodeElement = new XElement("Node", new XAttribute("DevType", ADevice[i].DevType), new XAttribute("Address", ADevice[i].Addr), new XAttribute("Name", ADevice[i].Name));
                AXMLNodeDevicesList.Add(new Tuple<XElement, TDeviceNodeData>(LNodeElement, ADevice[i]));

                // Since the counter is local to each call, the reported value is the sum of
                // positions along the path, not the count done so far. The root's second child
                // reports 2 and its first child reports 3, then the root's third child reports 3
                // again.
                ACounter++;
                SetProgress(ACounter, AMaxCount);
                RecurseSaveTreeToFile(ADevice[i], ACounter, AMaxCount, LNodeElement, ref AGroupID, ref AGroupList, ref AXMLNodeDevicesList);                                     // <Node></Node>
                // The child element is attached after its subtree is filled, so within a parent
                // the order is Params, Groups, then children in list order.
                AXMLTree.Add(LNodeElement);
            }
        }

        /// <summary>
        /// Second export step: takes the result of SaveTreeToFile and writes GroupingID, GUOAddr
        /// and CanDisarmInGUO onto the recorded Node elements. Returns false after logging an
        /// exception. Both passes compare every entry with every Node, so the work is the product
        /// of the list sizes.
        /// </summary>
        public Task<bool> GetGroupsForSaveToFile(TExportHelper AExport, TCallbackObject ACallback, CancellationToken ACancel)
        {
            return Task<bool>.Factory.StartNew(() =>
            {
                try
                {
                    // Counts one step per pair tried. With 2 set entries, 1 hardware entry and 10
                    // Node elements the total is 2*10 + 1*10 = 30; with no Node elements it is 0.
                    int LCurMax = AExport.GroupList.Count * AExport.DevicesXMLNodeList.Count + AExport.GUOGroupList.Count * AExport.DevicesXMLNodeList.Count;

                    int LPos = 0;

                    ACallback.SetProgress(LPos, LCurMax);

                    for (int i = 0; i < AExport.GroupList.Count; i++)
                    {
                        for (int j = 0; j < AExport.DevicesXMLNodeList.Count; j++)
                        {
                            // Members are found by reference. A device in several sets keeps the
                            // GroupingID of the last one, since SetAttributeValue replaces the
                            // attribute.
                            if (AExport.GroupList[i].Item2 == AExport.DevicesXMLNodeList[j].Item2)
                            {
                                AExport.DevicesXMLNodeList[j].Item1.SetAttributeValue("GroupingID", AExport.GroupList[i].Item1);
                            }
                            // Position of pair (i, j) in the first pass; for example, i=1 and j=3
                            // with 10 Nodes give 14.
                            LPos = i * AExport.DevicesXMLNodeList.Count + j + 1;
                            ACallback.SetProgress(LPos, LCurMax);
                        }
                    }

                    // The second pass continues from where the first ended: GroupList count times
                    // Node count, or 0 when GroupList is empty.
                    int LStep = LPos;

                    for (int i = 0; i < AExport.GUOGroupList.Count; i++)
                    {
                        for (int j = 0; j < AExport.DevicesXMLNodeList.Count; j++)
                        {
                            // Hardware entries are matched by SDN rather than by reference. A
                            // device in several hardware groups keeps the address and flag of the
                            // last one.
                            if (AExport.GUOGroupList[i].Item1 == AExport.DevicesXMLNodeList[j].Item2.BSubDevice.SDN)
                            {
                                AExport.DevicesXMLNodeList[j].Item1.SetAttributeValue("GUOAddr", AExport.GUOGroupList[i].Item2);
                                AExport.DevicesXMLNodeList[j].Item1.SetAttributeValue("CanDisarmInGUO", AExport.GUOGroupList[i].Item3);
                            }
                            LPos = LStep + i * AExport.DevicesXMLNodeList.Count + j + 1;
                            ACallback.SetProgress(LPos, LCurMax);
                        }
                    }

                    ACallback.SetProgress(LCurMax, LCurMax);
                    return true;
                }
                catch(Exception E)
                {
                    TLogCommonFunc.ErrorMes("Ошибка в GetGroupsForSaveToFile: " + E.Message);
                }
                return false;
            }, ACancel);

        }
        #endregion
    }
}
