/*
 * Holds one device parameter: its ID, current string value and the label shown to the user; the
 * constants pair each fixed parameter ID with its label, the same pairs LoadXMLParams uses as
 * fallbacks.
 */
using System.Windows.Forms;
using System.Xml;

namespace DriverConfig
{
	public class TParam
	{
		/// <summary>
		/// Only Value is writable; ID and VisibleName are fixed by the constructor.
		/// </summary>
		public string Value;
		public XmlNode XMLNode;

		public const string ConstName = "Name";
		public const string ConstNameValue = "Название";

		public const string ConstAddress = "Address";
		public const string ConstAddressValue = "Адрес";

		public const string ConstDevType = "DevType";
		public const string ConstDevTypeValue = "Тип устройства";

		public const string ConstID = "ID";
		public const string ConstIDValue = "Уникальный идентификатор";

		public const string ConstIndexInGroup = "IndexInGroup";
		public const string ConstIndexInGroupValue = "IndexInGroup";

		public string ID { get; }

		public string VisibleName { get; }

		public TParam(string AID, string AValue, string AVisibleName)
		{
			ID = AID;
			Value = AValue;
			VisibleName = AVisibleName;
		}
	}
}
