using System.Xml;

namespace DriverConfig
{
  //Информация о добавляемых/изменяемых узлах
  public class TAddOrChangeItem
  {
    //Узел устройства
    public TDeviceNodeData DeviceNodeData;

    //Родительский только что добавленный узел
    public readonly TAddOrChangeItem ParentJustNowAddedNode;

    //XML узел с тегом Node
    public readonly XmlNode XMLNode; 

    //Устройство от куда будет браться ID записи для корректного отображения ParentID
    public TDeviceNodeData ParentDeviceNodeForIDs;

    public TAddOrChangeItem(TDeviceNodeData ADeviceNodeData, TAddOrChangeItem AParentJustNowAddedNode, XmlNode AXMLNode)
    {
      this.DeviceNodeData = ADeviceNodeData;
      this.ParentJustNowAddedNode = AParentJustNowAddedNode; //Не генерим new TAddOrChangeItem, а передаем указатель что бы чего не напутать с ParentIndexFromList
      this.XMLNode = AXMLNode;
    }

    /// <summary>
    /// Reads only the first Param element, taken from Params directly or, failing that, from
    /// Node/Params. Returns its text only when its ID attribute value is literally "ID"; otherwise
    /// an empty string.
    /// </summary>
    public string GetID()
    {
      XmlElement XMLParam;
      if (this.XMLNode["Params"] != null)
      {
        XMLParam = this.XMLNode["Params"]?["Param"];
      }
      else
      {
        XMLParam = this.XMLNode["Node"]?["Params"]?["Param"];
      }
      if (XMLParam?.Attributes?["ID"]?.Value == "ID")
      {
        return XMLParam.InnerText;
      }
      return "";
    }

    /// <summary>
    /// Null when the node or its Address attribute is missing.
    /// </summary>
    public string GetAddr()
    {
      return this.XMLNode?.Attributes["Address"]?.Value;
    }

    public string GetDevType()
    {
      return this.XMLNode?.Attributes["DevType"]?.Value;
    }

    /// <summary>
    /// Only the ID source changes; ParentJustNowAddedNode stays as given to the constructor.
    /// </summary>
    public void ChangeParent(TDeviceNodeData AParentDeviceNodeForIDs)
    {
      this.ParentDeviceNodeForIDs = AParentDeviceNodeForIDs;
    }
  }
}
