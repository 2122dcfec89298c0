/*
 * Holds, as one object, an XElement tree and three caller-supplied lists: integers paired with
 * device data, XML elements paired with device data, and integer, integer and flag triples.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;

namespace DriverConfig
{
  public class TExportHelper
  {
    public XElement XMLTree { get; }

    public List<Tuple<int, TDeviceNodeData>> GroupList { get; }

    public readonly List<Tuple<XElement, TDeviceNodeData>> DevicesXMLNodeList;
    public readonly List<Tuple<int, int, bool>> GUOGroupList;

    /// <summary>
    /// Stores the given references as they are; the lists are not copied, so later changes by the
    /// caller show through.
    /// </summary>
    public TExportHelper(XElement AXMLTree, List<Tuple<int, TDeviceNodeData>> AGroupList, List<Tuple<XElement, TDeviceNodeData>> ADevicesXMLNodeList, List<Tuple<int, int, bool>> AGUOGroupList)
    {
      this.XMLTree = AXMLTree;
      this.GroupList = AGroupList;
      this.DevicesXMLNodeList = ADevicesXMLNodeList;
      this.GUOGroupList = AGUOGroupList;
    }
  }
}
