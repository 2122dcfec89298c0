/*
 * Loads one driver's devices from the core into device trees for the configurator. The driver's
 * logic devices are cloned, and each clone becomes a TDeviceNodeData root built from the template,
 * gets its OPS group info and a template version parameter. All loading runs in the constructor. A
 * failure is logged, and the roots added before it stay in the list. Also holds small data classes
 * for menu additions and for parameters that point to other nodes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Fors.Bastion.Com;
using TelnoLio.Bastion.IKDv2;
using BastionCommonConst;

namespace DriverConfig {
	#region Общий класс по параметрам
	
	public class TAddingElementFromMenu {
		public int MaxCount;
		public XmlNode Node;
	}

	#endregion

	#region Параметры как ноды
	/// <summary>
	/// Pairs a parameter with the device node that owns it; ValueNode, the node the parameter
	/// points to, is the only field that can change after construction.
	/// </summary>
	public class TParamAsNode {
        public readonly TDeviceNodeData Node;
        public TDeviceNodeData ValueNode;
        public readonly TParam Param;

		public TParamAsNode( TDeviceNodeData ANode, TParam AParam, TDeviceNodeData AValueNode ) {
			Node = ANode;
			Param = AParam;
			ValueNode = AValueNode;
		}
	}
	#endregion

	#region Структура данных для выдачи драйверов и дочерних устройств
    public class TDrvsNodeData : List<TDeviceNodeData> {
        private readonly IBCore FCore;
        public readonly int DrvID;
        private readonly ConfigForm FMainForm;
        private readonly XmlDocument FFullTemplate;

		public TDrvsNodeData( ConfigForm AMainForm, IBCore ACore, int ADrvID, XmlDocument AFullTemplate, CancellationToken ACancel ) {
			FCore = ACore;
			DrvID = ADrvID;
			FMainForm = AMainForm;
			FFullTemplate = AFullTemplate;
			GetData(ACancel);
		}

        private void GetData( CancellationToken ACancel ) {
			if(FCore != null) {
                try {
                    IBUnknownList LSubDevice = FCore.DeviceManager.LogicDeviceListByDriverID( DrvID ) as IBUnknownList;
		            // The tree is built on the cloned devices, not on the list the core returned;
		            // TWaitForm.SaveTree later saves these clones through SaveSubDevice.
		            LSubDevice = (FCore.DeviceManager as IBDeviceManager2).CloneLogicDevices(LSubDevice, TelnoLio.Bastion.IKDv2.Devices.CloneFlags.DoNotClonePortsAnDrivers | TelnoLio.Bastion.IKDv2.Devices.CloneFlags.DoNotClonePlaceholders) as IBUnknownList;

			        for(int i = 0; i < LSubDevice.Count; i++) {
                        IBSubDevice LSDv = LSubDevice[i] as IBSubDevice;
				        // Every root is built from the first child of the template's root element.
				        TDeviceNodeData LDeviceTree = new TDeviceNodeData(FMainForm, null, LSDv, FFullTemplate.DocumentElement.ChildNodes[0], ACancel, false, -1);
                        // The cast needs a core that is an IBCore2; if it is not, this line throws
                        // and the load ends in the catch.
                        LDeviceTree.OPSGroupInfo = (FCore as IBCore2).OPSGroupConfig.GetDriverInstHWGroupInfo(LDeviceTree.BSubDevice.DeviceNo);
				        Add(LDeviceTree);
				        // A template root without a TemplateVersion attribute throws here and ends
				        // the load.
				        FMainForm.AddParam(LDeviceTree.Params, "Версия шаблона", FFullTemplate.DocumentElement.Attributes["TemplateVersion"].Value, "");
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged. The caller gets no exception, and roots added before
                    // the failure stay in the list.
                    TLogCommonFunc.ErrorMes("Ошибка загрузки устройств драйвера с ID=" + DrvID + ": " + ex.Message);
                }
			}
		}
    } // TDrvsNodeData
	#endregion
} // namespace DriverConfig
