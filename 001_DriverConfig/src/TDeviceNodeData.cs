/*
 * Builds a tree of device nodes, each pairing a device object (BSubDevice) with the XML template
 * element that describes it; each node is also the list of its own child nodes. Construction is
 * recursive: a node wraps or creates its device, attaches itself to its parent, then GetData
 * builds child nodes for existing child devices whose template matches, deletes unmatched ones,
 * adds missing default children, records addable templates, reads stored parameters and resolves
 * group membership. Only after that does the main form fill the node's parameters. SaveXMLParams
 * and SaveGroups push Params and GroupedList back to the device.
 */
using TelnoLio.Bastion.IKDv2.OPSGroup.Config;
using Fors.Bastion.Com;
using Microsoft.CSharp.RuntimeBinder;
using System.Xml;
using System.Xml.Linq;
using TelnoLio.Bastion.IKDv2;
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;

namespace DriverConfig
{
    /// <summary>
    /// The inherited list holds the child nodes in the order they were constructed; Parent points
    /// back up, and the root, which has no Parent, is the driver.
    /// </summary>
    public class TDeviceNodeData : List<TDeviceNodeData>
	{
		/// <summary>
		/// Device object this node wraps; when the constructor gets null, a new one is created
		/// under the parent's device.
		/// </summary>
		public IBSubDevice BSubDevice;
		public readonly List<TParam> Params = new List<TParam>();
		private readonly ConfigForm FMainForm;
		public TDeviceNodeData Parent;
		/// <summary>
		/// Set for nodes created from a default template rather than loaded, since
		/// AddDefaultNodeIfNotExists passes true.
		/// </summary>
		public bool IsChanged;
		public TreeNode TreeNode;
		/// <summary>
		/// Copy of BSubDevice.Address taken at construction; GetChildByAddr and the address sorter
		/// read this copy, not the device.
		/// </summary>
		public int Addr;
		public readonly string Description;
		public int DevType;
		public readonly TParsedElement ParsedElement;
		/// <summary>
		/// Templates of child kinds the user may add, one for each Node element not marked IsAddDel
		/// false.
		/// </summary>
		public readonly List<TParsedElement> AddingList = new List<TParsedElement>();
		public IBHWOPSGroupInfo OPSGroupInfo;
		/// <summary>
		/// Members of this node's group, ordered by IndexInGroup when the template shows sorting;
		/// SaveGroups writes them back in this order.
		/// </summary>
		public readonly List<TDeviceNodeData> GroupedList = new List<TDeviceNodeData>();
		/// <summary>
		/// Position within a group; stays -1 until the group owner's LoadGroups reads an
		/// IndexInGroup parameter for this node.
		/// </summary>
		public int IndexInGroup = -1;
		public string Name { get; set; }

		/// <summary>
		/// A cancelled token returns at once, leaving every field at its default and the node
		/// unattached. AAddr, when not -1, overrides the template address; AIsLoadConfigOnStart
		/// keeps % tokens in the name unexpanded.
		/// </summary>
		public TDeviceNodeData(ConfigForm AMainForm, TDeviceNodeData AParent, IBSubDevice ABSubDevice, XmlNode AXMLNode, CancellationToken ACancel, bool AIsChanged = false, int AAddr = -1, string AName = "", bool AIsLoadConfigOnStart = false)
		{
			if(ACancel.IsCancellationRequested)
			{
				return;
			}
			FMainForm = AMainForm;
			Parent = AParent;
			IsChanged = AIsChanged;
			BSubDevice = ABSubDevice;
			TreeNode = new TreeNode();
			ParsedElement = new TParsedElement(AXMLNode);
			if(BSubDevice == null)
			{
				// Создаём дочерний BSubDevice
				if(Parent != null)
				{
					// AddChild is called on the parent's device, so creating a device here needs a
					// parent.
					BSubDevice = Parent.BSubDevice.AddChild(ParsedElement.DevType, true);
				}
				// An explicit AAddr wins; a template address of 0 means take the first free one;
				// otherwise the template address is used unless a sibling already has it. Example:
				// template address 2 with siblings at 1 and 2 gives 3.
				if(AAddr != -1)
				{
					BSubDevice.Address = AAddr;
				}
				else
				if(ParsedElement.Address == 0)
				{
					BSubDevice.Address = GetFirstFreeAddr();
				}
				else
				{
					BSubDevice.Address = ParsedElement.Address;
                    if(Parent != null)
                    {
					    if(Parent.GetChildByAddr(BSubDevice.Address) != null)
					    {
						    BSubDevice.Address = GetFirstFreeAddr();
					    }
                    }
				}
				// Addr is set before GetDefaultName so that the fallback name shows the chosen
				// address.
				Addr = BSubDevice.Address;
				BSubDevice.DevType = ParsedElement.DevType;
				BSubDevice.Name = GetDefaultName(AName, AIsLoadConfigOnStart);
				BSubDevice.Visible = ParsedElement.IsVisible;
			}
			// For a supplied device these values come straight from it, not from the template.
			Name = BSubDevice.Name;
			Addr = BSubDevice.Address;
			DevType = BSubDevice.DevType;

			// Добавляем себя в Дерево родителя
			if(Parent != null)
			{
				// Attaching before GetData lets the root search in LoadGroups reach this node and
				// its children, and lets later siblings see its address in GetFirstFreeAddr.
				Parent.Add(this);
			}
			TreeNode.Tag = this;
			TreeNode.Text = BSubDevice.Name;
			Description = ParsedElement.Description;
			TreeNode.ImageIndex = ParsedElement.IconIndex;
			TreeNode.SelectedImageIndex = TreeNode.ImageIndex;

			// Получаем информацию из дочерних Шаблонов и Файлов
			GetData(AXMLNode, ACancel);

			// Runs after children, parameters and groups are loaded, so the form sees the complete
			// node.
			FMainForm.FillAllParams(this);
		}

		/// <summary>
		/// Placeholder carrying only a display name; ParsedElement, BSubDevice and TreeNode stay
		/// null.
		/// </summary>
		public TDeviceNodeData()
		{
			Name = "[не выбрано]";
		}

		/// <summary>
		/// Linear search by exact, case-sensitive ID; returns the first match or null.
		/// </summary>
		public TParam GetParamByID(string AParamID)
		{
			for(int i = 0; i < Params.Count; i++)
			{
				if(Params[i].ID == AParamID)
				{
					return Params[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Uses AName if given, else the template name. Unless loading at start, each %X token is
		/// replaced by a parent address padded to the length of the run of X. Example: "Loop %BB"
		/// with 7 returned by GetSomeParentAddr for B (index 1) gives "Loop 07".
		/// </summary>
		public string GetDefaultName(string AName = "", bool AIsLoadConfigOnStart = false)
		{
			string Result;
			string TemplateName = ParsedElement.Name;
			if(AName != "")
			{
				TemplateName = AName;
			}
			if(TemplateName != "")
			{
				Result = TemplateName;
				if(!AIsLoadConfigOnStart)
				{
					string Replaced = TemplateName;
					int PercentPos = -1;
					// Positions come from the unchanged Result while replacements go into
					// Replaced, so each search resumes after the previous %.
					while(Result.IndexOf("%", PercentPos + 1, StringComparison.Ordinal) >= 0)
					{
						PercentPos = Result.IndexOf("%", PercentPos + 1, StringComparison.Ordinal);
						int IndexOfSpace;
						if(PercentPos + 1 > Result.Length)
						{
							IndexOfSpace = Result.Length;
						}
						else
						{
							IndexOfSpace = Result.IndexOf(" ", PercentPos + 1, StringComparison.Ordinal);
						}
						if(IndexOfSpace == -1)
						{
							IndexOfSpace = Result.Length;
						}
						// The token runs from % up to the next space or the end of the name.
						string ParamId = Result.Substring(PercentPos, IndexOfSpace - PercentPos).ToUpper();
						// Lookup uses the upper-cased letter after %; the token is replaced as
						// written in the name.
						int AddrInt = TConst.GetSomeParentAddr("ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(ParamId[1].ToString(), StringComparison.Ordinal), this);
						int CntSymb = 1;
						// Counts how often the first letter repeats; only that run is replaced, so
						// "%AB" replaces just "%A" with width 1 and keeps the B.
						while((ParamId.Length > CntSymb + 1) && (ParamId[CntSymb + 1] == ParamId[1]))
						{
							CntSymb++;
						}
						ParamId = ParamId.Substring(0, CntSymb + 1);
						string AddrString = AddrInt.ToString().PadLeft(CntSymb, '0');
						// String.Replace changes every occurrence of the token in the name, not
						// only this one.
						Replaced = Replaced.Replace(Result.Substring(PercentPos, ParamId.Length), AddrString);
					}
					Result = Replaced;
				}
			}
			else
			{
				// With an empty name, the fallback is type name plus address, for example "<type>
				// 3". The template's type is read, as DevType is set only after the name.
				Result = TConst.GetDevTypeByID(ParsedElement.DevType) + " " + Addr;
			}
			return Result;
		}

		public TDeviceNodeData Driver
		{
			get
			{
				return GetDriver();
			}
		}

		/// <summary>
		/// Follows Parent links up to the root, the driver node; a root returns itself.
		/// </summary>
		public TDeviceNodeData GetDriver()
		{
			TDeviceNodeData Driver = this;
			while(Driver.Parent != null)
			{
				Driver = Driver.Parent;
			}
			return Driver;
		}

		/// <summary>
		/// Smallest address from 1 upward that no sibling uses; without a parent it returns 0.
		/// Example: siblings at 1, 2 and 4 give 3.
		/// </summary>
		private int GetFirstFreeAddr()
		{
			int Result = 0;
			if(Parent != null)
			{
                bool hasChild;
                do
				{
					Result++;
                    hasChild = Parent.GetChildByAddr(Result) != null;
                }
				while(hasChild);
			}
			return Result;
		}

		/// <summary>
		/// Checks direct children only, by their cached Addr field; the first match wins.
		/// </summary>
		private TDeviceNodeData GetChildByAddr(int AAddr)
		{
			for(int i = 0; i < this.Count; i++)
			{
				if(this[i].Addr == AAddr)
				{
					return this[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Detaches the device from its parent device and this node from Parent's child list; both
		/// parents must exist, and TreeNode is left as it is.
		/// </summary>
		public void Remove()
		{
			BSubDevice.ParentDevice.RemoveChild(BSubDevice);
			Parent.Remove(this);
		}

		/// <summary>
		/// Any exception while loading children, frames, params or groups is logged, leaving the
		/// node partly filled.
		/// </summary>
		private void GetData(XmlNode AXMLNode, CancellationToken ACancel)
		{
			try
			{
				if(BSubDevice != null)
				{
					// Childs is read through dynamic, so a missing member fails at run time and is
					// logged by the catch below.
					IBUnknownList childsList = (BSubDevice as dynamic).Childs;
					for(int i = 0; i < childsList.Count; i++)
					{
						IBSubDevice Child = (childsList[i]) as IBSubDevice;
						// An existing child device is kept only if a template element under this
						// node's template matches it.
						XmlNode ChildXMLNode = GetTemplateFromDBNode(Child, AXMLNode);
						if(ChildXMLNode != null)
						{
							new TDeviceNodeData(FMainForm, this, Child, ChildXMLNode, ACancel);
						}
						else
						{
							// A child with no template is deleted from the device, except serial
							// ports and children without a parent device, and the driver is queued
							// for re-saving.
							if((Child.DevType != BastionCommonConst.TBastionDevTypes.tpSerialPort) && (Child.ParentDevice != null))
							{
								Child.ParentDevice.RemoveChild(Child);
								FMainForm.AddToListIsNeedReSaveForChangedTemplate(this.Driver);
							}
						}
					}
				}
				// Загружаем фреймы из шаблона
				GetFramesFromTemplate(AXMLNode);
				// Загружаем XML параметры
				LoadXMLParams(AXMLNode);
                // Загружаем группы
                LoadGroups();
			}
			catch(Exception ex)
			{
				BastionCommonConst.TLogCommonFunc.ErrorMes("Ошибка загрузки узла \"" + Name + "\": " + ex.Message);
			}
		}

		/// <summary>
		/// Picks the first Node or DefaultNode element whose DevType equals the device's. With
		/// NodeParamID, the device's stored value of that parameter must equal the parameter's
		/// Default in the element's first Params child; without it, the element matches if the
		/// outer template has Count, the element has MaxAddr, or its Address equals the device
		/// address. Returns null when nothing matches.
		/// </summary>
		private XmlNode GetTemplateFromDBNode(IBSubDevice ABSubDevice, XmlNode AXMLNode)
		{
			for(int i = 0; i < AXMLNode.ChildNodes.Count; i++)
			{
				XmlNode xmlNode = AXMLNode.ChildNodes[i];
				if((xmlNode.Name == "Node") || (xmlNode.Name == "DefaultNode"))
				{
					if((xmlNode.Attributes["DevType"] != null) && (Int32.Parse(xmlNode.Attributes["DevType"].Value) == ABSubDevice.DevType)
						&& (AXMLNode.Attributes != null))
					{
						if((xmlNode.Attributes["NodeParamID"] != null)&&(xmlNode.Attributes["NodeParamID"].Value != ""))
						{
							string AttrName = xmlNode.Attributes["NodeParamID"].Value;
							string Value = "";
							foreach(XmlNode innerNode in xmlNode.ChildNodes)
							{
								// Only the first Params element is searched; the break below
								// leaves after it whether or not a default was found.
								if((innerNode.Name == "Params") && (Value == ""))
								{
									foreach(XmlNode param in innerNode.ChildNodes)
									{
										if(Value == "")
										{
											switch(param.Name)
											{
												case "Param":
												{
													if((param.Attributes != null) && (param.Attributes["Name"] != null) && (param.Attributes["Default"] != null) && (param.Attributes["Name"].Value == AttrName))
													{
														Value = param.Attributes["Default"].Value;
													}
													break;
												}
												case "ParamGroup":
												{
													// Within a ParamGroup every child is checked, so the
													// last matching child's Default wins.
													for(int j = 0; j < param.ChildNodes.Count; j++)
													{
														if((param.ChildNodes[j].Attributes != null) && (param.ChildNodes[j].Attributes["Name"] != null) && (param.ChildNodes[j].Attributes["Default"] != null) && (param.ChildNodes[j].Attributes["Name"].Value == AttrName))
														{
															Value = param.ChildNodes[j].Attributes["Default"].Value;
														}
													}
													break;
												}
											}
										}
									}
									break;
								}
							}
							// An empty template default never matches, even when the device's
							// stored value is empty too.
							if((Value != "") && ((ABSubDevice.SpecificParams as IBSpecificParams).ReadStr(AttrName, "") == Value))
							{
								return xmlNode;
							}
						}
						else
						{
							if(AXMLNode.Attributes["Count"] != null)
							{
								return xmlNode;
							}
							else
							if(xmlNode.Attributes["MaxAddr"] != null)
							{
								return xmlNode;
							}
							else
							if((xmlNode.Attributes["Address"] != null) && (Int32.Parse(xmlNode.Attributes["Address"].Value) == ABSubDevice.Address))
							{
								return xmlNode;
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Scans the template's direct children: DefaultNode elements ensure their default children
		/// exist, and Node elements open to adding and deleting go to AddingList.
		/// </summary>
		private void GetFramesFromTemplate(XmlNode AXMLNode)
		{
			foreach(XmlNode xmlNode in AXMLNode.ChildNodes)
			{
				if(xmlNode.Name == "DefaultNode")
				{
					// With Count, the default node is checked Count times; the i-th check looks
					// past the first i children of its type, so Count copies are made.
					if(AXMLNode.Attributes["Count"] == null)
					{
						AddDefaultNodeIfNotExists(xmlNode);
					}
					else
					{
						// Example: Count 3 and one existing child of that type; check 0 finds it,
						// checks 1 and 2 each create one, leaving three.
						for(int i = 0; i < Int32.Parse(AXMLNode.Attributes["Count"].Value); i++)
						{
							AddDefaultNodeIfNotExists(xmlNode, i);
						}
					}
				}
				else
				if(xmlNode.Name == "Node")
				{
					// IsAddDel defaults to true; Boolean.Parse throws on any value other than true
					// or false in any case.
					bool IsAddDel = true;
					if((xmlNode.Attributes != null) && (xmlNode.Attributes["IsAddDel"] != null))
					{
						IsAddDel = Boolean.Parse(xmlNode.Attributes["IsAddDel"].Value);
					}
					if(IsAddDel)
					{
						AddingList.Add(new TParsedElement(xmlNode));
					}
				}
			}
		}

		/// <summary>
		/// IsMissing is true when no child with this DevType (and Address, if the template gives one)
		/// exists yet, or, without Address, no more than ACopiesBefore such children; only then is a
		/// default child created and marked changed.
		/// </summary>
		private void AddDefaultNodeIfNotExists(XmlNode AXMLNode, int ACopiesBefore = 0)
		{
			// Without a DevType attribute no search is made, so a new node is created every time.
			bool IsMissing = true;
			int LFound = 0;
			if(AXMLNode.Attributes["DevType"] != null)
			{
				int devTypeFromXmlNode = Int32.Parse(AXMLNode.Attributes["DevType"].Value);
				for(int i = 0; i < this.Count; i++)
				{
					if(this[i].DevType == devTypeFromXmlNode)
					{
						// With an Address attribute only a child at that address counts, and
						// ACopiesBefore plays no part.
						if(AXMLNode.Attributes["Address"] != null)
						{
							if(Int32.Parse(AXMLNode.Attributes["Address"].Value) == this[i].Addr)
							{
								IsMissing = false;
								break;
							}
						}
						else
						if(++LFound > ACopiesBefore)
						{
							IsMissing = false;
							break;
						}
					}
				}
			}
			if(IsMissing)
			{
				// Passing null for the device makes the constructor create one; the new node is
				// flagged changed and gets a token that is never cancelled.
				new TDeviceNodeData(FMainForm, this, null, AXMLNode, new CancellationTokenSource().Token, true);
			}
		}

		/// <summary>
		/// Flattens Param elements from nested ParamGroups into (ID, Name) pairs in document order;
		/// a missing attribute gives null.
		/// </summary>
		private List<Tuple<string, string>> GetParamsFromTemplate(XmlNode AXMLNode)
		{
			List<Tuple<string, string>> Result = new List<Tuple<string, string>>();
			foreach(XmlNode childNode in AXMLNode.ChildNodes)
			{
				if(childNode.Name == "Param")
				{
					Result.Add(new Tuple<string, string>(childNode.Attributes["ID"]?.Value, childNode.Attributes["Name"]?.Value));
				}
				else
				if(childNode.Name == "ParamGroup")
				{
					Result.AddRange(GetParamsFromTemplate(childNode));
				}
			}
			return Result;
		}

		// Загружаем XML параметры
		private void LoadXMLParams(XmlNode AXMLNode)
		{
			// Template parameters with a non-empty stored value come first, then any of the five
			// fixed IDs the template lacks; parameters with empty stored values are left out.
			if(BSubDevice != null)
			{
				bool IsExistName = false;
				bool IsExistDevType = false;
				bool IsExistAddress = false;
				bool IsExistIndexInGroup = false;
				bool IsExistID = false;
				foreach(XmlNode xmlNode in AXMLNode.ChildNodes)
				{
					if(xmlNode.Name == "Params")
					{
						List<Tuple<string, string>> TemplateParams = GetParamsFromTemplate(xmlNode);
						(BSubDevice.SpecificParams as IBSpecificParams).BeginUpdate();
						// finally makes EndUpdate run even if a read throws.
						try
						{
							for(int i = 0; i < TemplateParams.Count; i++)
							{
								string ParamID = TemplateParams[i].Item1;
								string TempValue = (BSubDevice.SpecificParams as dynamic).ReadStr(ParamID, "");
								if(TempValue != "")
								{
									this.Params.Add(new TParam(TemplateParams[i].Item1, TempValue, TemplateParams[i].Item2));
									if(TemplateParams[i].Item1 == "Name")
									{
										IsExistName = true;
									}
									if(TemplateParams[i].Item1 == "DevType")
									{
										IsExistDevType = true;
									}
									if(TemplateParams[i].Item1 == "Address")
									{
										IsExistAddress = true;
									}
									if(TemplateParams[i].Item1 == "IndexInGroup")
									{
										IsExistIndexInGroup = true;
									}
									if(TemplateParams[i].Item1 == "ID")
									{
										IsExistID = true;
									}
								}
							}
						}
						finally
						{
							(BSubDevice.SpecificParams as IBSpecificParams).EndUpdate();
						}
					}
				}
				// These fallback labels match the constant pairs in TParam.
				if(!IsExistName)
				{
					string TempValue = (BSubDevice.SpecificParams as IBSpecificParams).ReadStr("Name", "");
					if(TempValue != "")
					{
						Params.Add(new TParam("Name", TempValue, "Название"));
					}
				}
				if(!IsExistDevType)
				{
					string TempValue = (BSubDevice.SpecificParams as IBSpecificParams).ReadStr("DevType", "");
					if(TempValue != "")
					{
						Params.Add(new TParam("DevType", TempValue, "Тип устройства"));
					}
				}
				if(!IsExistAddress)
				{
					string TempValue = (BSubDevice.SpecificParams as IBSpecificParams).ReadStr("Address", "");
					if(TempValue != "")
					{
						Params.Add(new TParam("Address", TempValue, "Адрес"));
					}
				}
				if(!IsExistIndexInGroup)
				{
					string TempValue = (BSubDevice.SpecificParams as IBSpecificParams).ReadStr("IndexInGroup", "");
					if(TempValue != "")
					{
						Params.Add(new TParam("IndexInGroup", TempValue, "IndexInGroup"));
					}
				}
				if(!IsExistID)
				{
					string TempValue = (BSubDevice.SpecificParams as IBSpecificParams).ReadStr("ID", "");
					if(TempValue != "")
					{
						Params.Add(new TParam("ID", TempValue, "Уникальный идентификатор"));
					}
				}
			}
		}

		/// <summary>
		/// Writes every parameter with a non-empty ID to the device inside one
		/// BeginUpdate/EndUpdate bracket.
		/// </summary>
		public void SaveXMLParams()
		{
			if(BSubDevice != null)
			{
				(BSubDevice.SpecificParams as IBSpecificParams).BeginUpdate();
				try
				{
					for(int i = 0; i < Params.Count; i++)
					{
						if(Params[i].ID != "")
						{
							(BSubDevice.SpecificParams as IBSpecificParams).WriteStr(Params[i].ID, Params[i].Value);
						}
					}
				}
				finally
				{
					(BSubDevice.SpecificParams as IBSpecificParams).EndUpdate();
				}
			}
		}

		/// <summary>
		/// Runs only when the template has a group with GroupID of 0 or more. Each group child of
		/// the device is looked up from the root; it is kept if found and its parent's template
		/// lists this GroupID in Groups, otherwise it is removed from the device's group and the
		/// driver is queued for re-saving.
		/// </summary>
		private void LoadGroups()
		{
			if(ParsedElement.GroupID >= 0)
			{
				bool IsGroupSort = false;
				GroupedList.Clear();
				IBUnknownList GroupChilds = BSubDevice.GetGroupChilds(ParsedElement.SubDevGroupID) as IBUnknownList;
                for (int i = 0; i < GroupChilds.Count; i++)
				{
					// Same walk as GetDriver.
					TDeviceNodeData Root = this;
					while(Root.Parent != null)
					{
						Root = Root.Parent;
					}
					TDeviceNodeData Node = RecurseFindDeviceFromBSubDevice(Root, (IBSubDevice)GroupChilds[i]);
					// RecurseFindDeviceFromBSubDevice never returns the root itself, so
					// Node.Parent is not null here.
					if((Node != null) && (Node.Parent.ParsedElement.ListOfGroups.Contains(ParsedElement.GroupID)))
					{
						if(ParsedElement.GroupIsShowSort)
						{
							string Temp = FMainForm.GetParamValue(Node.Params, "IndexInGroup");
							if(Temp != "")
							{
								// Int32.Parse throws on a non-numeric stored index, which
								// GetData's catch then logs.
								Node.IndexInGroup = Int32.Parse(Temp);
								IsGroupSort = true;
							}
						}
						GroupedList.Add(Node);
					}
					else
					{
						BSubDevice.RemoveGroupChild(ParsedElement.SubDevGroupID, (IBSubDevice)GroupChilds[i]);
						FMainForm.AddToListIsNeedReSaveForChangedTemplate((Node ?? this).Driver);
					}
				}
				// Sorting is skipped when no index was read; members without an index keep -1 and
				// sort first, and List.Sort is not stable, so equal indexes may swap.
				if(IsGroupSort)
				{
					GroupedList.Sort(new TInGroupSorter());
				}
			}
		}

		/// <summary>
		/// Calls RemoveGroupChild for each listed group child, then adds the members in list order;
		/// with sorting shown each member gets its position as IndexInGroup, so members [X, Y] get
		/// 0 and 1.
		/// </summary>
		public void SaveGroups()
		{
			if(ParsedElement.GroupID >= 0)
			{
				IBUnknownList GroupChilds = BSubDevice.GetGroupChilds(ParsedElement.SubDevGroupID) as IBUnknownList;
                for (int i = 0; i < GroupChilds.Count; i++)
				{
					BSubDevice.RemoveGroupChild(ParsedElement.SubDevGroupID, (IBSubDevice)GroupChilds[i]);
				}
				for(int i = 0; i < GroupedList.Count; i++)
				{
					(BSubDevice as dynamic).AddGroupChild(ParsedElement.SubDevGroupID, GroupedList[i].BSubDevice);
					if(ParsedElement.GroupIsShowSort)
					{
						FMainForm.AddParam(GroupedList[i].Params, "IndexInGroup", i.ToString(), "");
					}
				}
			}
		}

		/// <summary>
		/// Depth-first search below ADeviceNodeData comparing device references; the starting node
		/// itself is not compared. Returns the first match in tree order, or null.
		/// </summary>
		private TDeviceNodeData RecurseFindDeviceFromBSubDevice(TDeviceNodeData ADeviceNodeData, IBSubDevice ABSubDevice)
		{
			TDeviceNodeData Result = null;
			for(int i = 0; i < ADeviceNodeData.Count; i++)
			{
				if((ADeviceNodeData[i].BSubDevice != null) && (ADeviceNodeData[i].BSubDevice == ABSubDevice))
				{
					Result = ADeviceNodeData[i];
					break;
				}
				Result = RecurseFindDeviceFromBSubDevice(ADeviceNodeData[i], ABSubDevice);
				if(Result != null)
				{
					break;
				}
			}
			return Result;
		}
	}
}
