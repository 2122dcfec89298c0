/*
 * Reads one template XML element into settings for a device node, with defaults where attributes
 * are absent: DevType 5, MaxAddr 1, visible, addable, GroupID and GroupFilterID -1. The Name
 * attribute can be overridden by the default item of a list-type Name parameter in nested Params.
 * An element directly under ConfigTemplate is treated as the driver, with a fixed description and
 * icon.
 */
using System;
using System.Collections.Generic;
using Microsoft.CSharp.RuntimeBinder;
using System.Windows.Forms;
using System.Xml;
using System.Runtime.CompilerServices;

namespace DriverConfig
{
	public class TParsedElement
	{
		public readonly bool IsDefaultNode;
		public int DevType = 5;
		public readonly string Name = "Устройство";
		public readonly string Description;
		public readonly int Address;
		public readonly int MaxChildCount;
		public readonly int MaxAddr = 1;
		public readonly bool IsVisible = true;
		public readonly List<int> ListOfGroups = new List<int>();
		public readonly int GroupFilterID = -1;
		public readonly int GroupID = -1;
		public readonly bool IsAddDel = true;
		public int IconIndex;
		public readonly XmlNode XMLNode;
		public readonly int SubDevGroupID;
		public readonly bool GroupReadOnly;
		public readonly bool GroupIsShowSort;
		public readonly bool IsMonopolyInGroup;
		public readonly int NodeTypeID;
		public readonly string NodeParamID;

		/// <summary>
		/// A null node leaves every field at its initializer, with Description and NodeParamID
		/// null. Int32.Parse and Boolean.Parse throw on malformed values; only IsVisible tolerates
		/// them.
		/// </summary>
		public TParsedElement(XmlNode AXMLNode)
		{
			XMLNode = AXMLNode;
			if(XMLNode == null)
			{
				return;
			}
			// Nodes elements count as default nodes too.
			IsDefaultNode = (AXMLNode.Name == "DefaultNode") || (AXMLNode.Name == "Nodes");

			if(AXMLNode.Attributes["DevType"] != null)
			{
				DevType = Int32.Parse(AXMLNode.Attributes["DevType"].Value);
			}
			if(AXMLNode.Attributes["Name"] != null)
			{
				Name = AXMLNode.Attributes["Name"].Value;
			}

			RecursiveSearchNameFromList(AXMLNode.ChildNodes, ref Name);

			if(AXMLNode.ParentNode.Name == "ConfigTemplate")
			{
				Description = "Драйвер";
			}
			else
			if(AXMLNode.Attributes["Description"] != null)
			{
				Description = AXMLNode.Attributes["Description"].Value;
			}
			else
			{
				// Falls back to the name resolved after the parameter search.
				Description = Name;
			}

			if(AXMLNode.Attributes["Address"] != null)
			{
				Address = Int32.Parse(AXMLNode.Attributes["Address"].Value);
			}
			if(AXMLNode.Attributes["MaxAddr"] != null)
			{
				MaxAddr = Int32.Parse(AXMLNode.Attributes["MaxAddr"].Value);
			}
			if(AXMLNode.Attributes["MaxChildCount"] != null)
			{
				MaxChildCount = Int32.Parse(AXMLNode.Attributes["MaxChildCount"].Value);
			}
			// TryParse sets IsVisible to false when it fails, so a bad value is reset to true.
			if( (AXMLNode.Attributes["IsVisible"] != null) && (!Boolean.TryParse(AXMLNode.Attributes["IsVisible"].Value.ToLower(), out IsVisible)) )
			{
				IsVisible = true;
			}
			if(AXMLNode.ParentNode.Name == "ConfigTemplate")
			{
				IconIndex = 26;
			}
			else
			if(AXMLNode.Attributes["IconIndex"] != null)
			{
				IconIndex = Int32.Parse(AXMLNode.Attributes["IconIndex"].Value);
			}
			else
			{
				// Without IconIndex the device type number doubles as the icon index.
				IconIndex = DevType;
			}
			if(AXMLNode.Attributes["GroupFilterID"] != null)
			{
				GroupFilterID = Int32.Parse(AXMLNode.Attributes["GroupFilterID"].Value);
			}
			if(AXMLNode.Attributes["SubDevGroupID"] != null)
			{
				SubDevGroupID = Int32.Parse(AXMLNode.Attributes["SubDevGroupID"].Value);
			}
			if(AXMLNode.Attributes["NodeTypeID"] != null)
			{
				NodeTypeID = Int32.Parse(AXMLNode.Attributes["NodeTypeID"].Value);
			}
			if(AXMLNode.Attributes["IsAddDel"] != null)
			{
				IsAddDel = Boolean.Parse(AXMLNode.Attributes["IsAddDel"].Value.ToLower());
			}
			if(AXMLNode.Attributes["Groups"] != null)
			{
				// Comma-separated integers; LoadGroups accepts a member only if its parent's list
				// holds the group ID. Spaces around numbers parse, empty entries throw.
				string[] SplitGroups = AXMLNode.Attributes["Groups"].Value.Split(new Char[] { ',' });
				for(int i = 0; i < SplitGroups.Length; i++)
				{
					ListOfGroups.Add(Int32.Parse(SplitGroups[i]));
				}
			}
			if((AXMLNode.ChildNodes.Count > 0))
			{
				for(int i = 0; i < AXMLNode.ChildNodes.Count; i++)
				{
					// Only the first child named group, in any letter case, is read; the break
					// skips later ones.
					if(AXMLNode.ChildNodes[i].Name.ToLower() == "group")
					{
						if(AXMLNode.ChildNodes[i].Attributes["GroupID"] != null)
						{
							GroupID = Int32.Parse(AXMLNode.ChildNodes[i].Attributes["GroupID"].Value);
						}
						if(AXMLNode.ChildNodes[i].Attributes["ReadOnly"] != null)
						{
							GroupReadOnly = Boolean.Parse(AXMLNode.ChildNodes[i].Attributes["ReadOnly"].Value.ToLower());
						}
						if(AXMLNode.ChildNodes[i].Attributes["IsShowSort"] != null)
						{
							GroupIsShowSort = Boolean.Parse(AXMLNode.ChildNodes[i].Attributes["IsShowSort"].Value.ToLower());
						}
						if(AXMLNode.ChildNodes[i].Attributes["IsMonopolyChild"] != null)
						{
							IsMonopolyInGroup = Boolean.Parse(AXMLNode.ChildNodes[i].Attributes["IsMonopolyChild"].Value.ToLower());
						}
						break;
					}
				}
			}
			if(AXMLNode.Attributes["NodeParamID"] != null)
			{
				NodeParamID = AXMLNode.Attributes["NodeParamID"].Value;
			}
		}

		/// <summary>
		/// Walks params and paramgroup elements to any depth for a Param with ID Name and Type
		/// list. The first item with IsDefault true sets the name and ends this level's scan;
		/// otherwise the first item's Value is used if present.
		/// </summary>
		private void RecursiveSearchNameFromList(XmlNodeList AChildList, ref string AName)
		{
			foreach(XmlNode xmlNode in AChildList)
			{
				if(xmlNode.Name.ToLower() == "params")
				{
					RecursiveSearchNameFromList(xmlNode.ChildNodes, ref AName);
				}
				else
				if(xmlNode.Name.ToLower() == "paramgroup")
				{
					RecursiveSearchNameFromList(xmlNode.ChildNodes, ref AName);
				}
				else
				if(xmlNode.Name.ToLower() == "param")
				{
					if(xmlNode.Attributes?["ID"]?.Value == "Name")
					{
						if(xmlNode.Attributes?["Type"]?.Value == "list")
						{
							foreach(XmlNode listItem in xmlNode.ChildNodes)
							{
								if(listItem.Attributes?["IsDefault"]?.Value.ToLower() == "true")
								{
									AName = listItem.Attributes["Value"]?.Value;
									return;
								}
							}
							// XmlNodeList returns null for an out-of-range index, so an empty item
							// list is passed over.
							if(xmlNode.ChildNodes[0]?.Attributes?["Value"] != null)
							{
								AName = xmlNode.ChildNodes[0].Attributes["Value"].Value;
							}
						}
					}
				}
			}
		}
	}
}
