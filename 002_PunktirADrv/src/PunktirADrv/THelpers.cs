using System;
using System.Linq;
using System.Net;
using BastionCommonConst;
using TelnoLio.Bastion.IKDv2;
using Fors.Bastion.Com;

namespace PunktirADrv
{
    /// <summary>
    /// Класс-помощник
    /// </summary>
    public static class THelpers
    {
        /// <summary>
        /// Получить сегмент по ссылке на TSensor
        /// </summary>
        public static TSegment GetSegmentForSensor(TSensor ASensor, TSegmentList ASegmentList)
        {
            // Matches by SDN, not by reference, and returns the first segment that holds the
            // sensor. Null means no segment has it.
            foreach (TSegment item in ASegmentList) // СЕГМЕНТЫ
            {
                foreach (TSensor Sensor in item.SensorList)
                {
                    if (Sensor.SDN == ASensor.SDN)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Maps device-tree node names to platform device types. Group nodes all map to 43, and
        /// unknown names map to -1.
        /// </summary>
        public static Int32 GetDevTypeByNodeName(string ANodeName)
        {
            switch (ANodeName)
            {
                case "SecuritySegment":
                    return TBastionDevTypes.tpPartsGroup; //TSegment - Система охранная средствами аппаратуры АПК "Сигнал-20П"
                case "Controllers":
                    return TBastionDevTypes.tpGroup; //TKZButton?? - Conf без id
                case "Controller":
                    return TBastionDevTypes.tpCU; //TController - Контроллер "Сигнал-20П" в составе системы ОС
                case "Sensors":
                    return TBastionDevTypes.tpGroup; //TKZButton?? - Conf без id
                case "Sensor":
                    return TBastionDevTypes.tpAlarmInput; //TSensor - Датчик охранный в составе системы ОС
                case "IOModules":
                    return TBastionDevTypes.tpGroup; // TKZButton?? - Conf без id
                case "IOModule":
                    return TBastionDevTypes.tpMonitorModule; // TIOModule -- Модуль управления и сбора телемеханической информации (ИС, МУ)
                case "SCPModules":
                    return TBastionDevTypes.tpGroup; //TKZButton?? - Conf without id
                case "SCPModule":
                    return TBastionDevTypes.tpAdrSubZone; // TSCPModule - Модуль приёмно-контрольный и управления пожаротушением (ПКУ)
                case "RelayModules":
                    return TBastionDevTypes.tpGroup; //TKZButton?? - Conf without id
                case "RelayModule":
                    return TBastionDevTypes.tpCU; //TRelayModule Контроллер "Сигнал-20П" в составе системы ОС
                case "Input":
                    return TBastionDevTypes.tpZone; //TIn
                case "Output":
                    return TBastionDevTypes.tpOut; //TOut
                default:
                    return -1;
            }
        }
        
        /// <summary>
        /// Получить строку IP адреса из LongIP формата
        /// </summary>
        /// <param name="AIP"></param>
        /// <returns></returns>
        public static string GetStringIPFromLong(long AIP)
        {
            try
            {
                // The top octet is not masked, so values wider than 32 bits give a first octet
                // above 255. Example: 3232235777 gives 192.168.1.1.
                return $"{AIP >> 24}.{((AIP >> 16) & 0xFF)}.{((AIP >> 8) & 0xFF)}.{(AIP >> 0) & 0xFF}";
            }
            catch
            {
                return "";
            }
        }
        
        /// <summary>
        /// Получить числовой IP адрес из строкового
        /// </summary>
        /// <param name="AIP"></param>
        /// <returns></returns>
        public static long GetLongIPFromString(string AIP)
        {
            try
            {
                return BitConverter.ToUInt32(IPAddress.Parse(AIP).GetAddressBytes().Reverse().ToArray(), 0);
            }
            catch
            {
                return 0;
            }
        }

        public static bool IsImportantMessage(int AMesID)
        {
            // Only these message codes count as important; the list order does not matter.
            int[] IDsToProcess = new[] { 
                4, // 	Пропадание ПИТАНИЯ БП или Аккумулятора	FireEvent 4
                6, // 	 Выход контактов реле тревоги (ДСТ)	AlarmEvent 2
                7, // 	 Выход контактов реле о неисправности (ДСИ)	FaultEvent 3
                8, // 	 Выход контактов реле об отключении (ДСО)	ConfirmAlarmEvent 5
                9, // 	Тревога ШС сброс (оповещателей), кроме пожарных ШС	AlarmEvent 2
                10, // 	Пожар ШС: сброс оповещателей, ДПК, ПЦН	FireEvent 4
                19, // КДЗ. Значение 2 (режим “В работе”)?	OSArmedEvent 11
                20, // Составная зона. Значение 2 (режим “Взят”)?	OSArmedEvent 11
                21, // 	ШС пож. дет. без ШС тревог. Значение 2 (режим “Взят”)?	OSArmedEvent 11
                22, // 	Подпольная или выносная сирена. Значение 2 (режим “Неисправен”)?	OSFaultEvent 7
                23, //Табло. Значение 2 (режим “Неисправен”)?	OSFaultEvent 7
                24, // КДЗ. Значение 3 (режим “Не взят, разомкнут, кроме пожара” )?	OSDisarmEvent 12
                35, // Принят запрос на взятие под охрану?	OSArmEvent 9
                36, // КДЗ. Значение 1 (режим “Взят”)?	OSArmEvent 9
                37, // 	КДЗ. Значение 2 (режим “В работе”)?	OSArmEvent 9
                106, // 	ШС отключен	OSChannelIsolateSetEvent 19
                107, // 	ШС включен	OSChannelIsolateUnsetEvent 20
                39, // 	Принят запрос на снятие с охраны?	OSDisarmEvent 12
                40, // Принят запрос на снятие с охраны по принуждению?	OSDisarmByForceEvent 13
                42, // 	ДСН. Значение 1 ("Взят").	OSArmedEvent 11
            };
            return (IDsToProcess.Contains(AMesID));
        }

        public static void ToLog(string AData, string AIP)
        {
            // The log file name includes the IP, so each device has its own log.
            TLogCommonFunc.WriteLog2(AData, $"{TParameters.LogName}_{AIP}");
          // The debug output is optional and its failures are ignored.
          try { TelnoLio.Addons.NDebug.Common.NDebugCommon.OutputDebugEvent(TelnoLio.Addons.NDebug.Common.NDebugColor.Default, $"{AIP}: {AData}", ""); }
          catch { }
        }

        /// <summary>
        /// Построить и отправить бастиону id контроллера и код сообщения из JSON
        /// </summary>
        public static void SendControllerMesFromJSON(TPunktirAInt ADrv, TSegment ASegment, Int32 AJSON_item_type, long AJSON_item_addr, Int32 AMessageCode)
        {
            // Only item_type 7 means a controller; all other types are ignored. The master is
            // checked first, and the slave may be null.
            if (AJSON_item_type != TSDKDevTypes.LK || ASegment == null)
                return;
            string IP = GetStringIPFromLong(AJSON_item_addr);
            if (ASegment.MasterController.IP == IP)
            {
                ADrv.OnEvent(ASegment.MasterController.SDN, AMessageCode, -1.0, -1.0, -1);
                return;
            }

            if (ASegment.SlaveController != null && ASegment.SlaveController.IP == IP)
                ADrv.OnEvent(ASegment.SlaveController.SDN, AMessageCode, -1.0, -1.0, -1);
        }
        
        /// <summary>
        /// Получить дерево устройств бастиона (DevTypes5) из сегмента (list_addr в качестве адреса)
        /// </summary>
        public static IBUnknownList GetDevTypes5ByListAddr(IBSubDevice ASegment, int AListAddr)
        {
            // Returns the children of the first child whose Address equals AListAddr, or null when
            // none matches.
            IBUnknownList Devices = ASegment.Childs as IBUnknownList;
            for (int Dev = 0; Dev < Devices.Count; Dev++)
            {
                var Controller = Devices[Dev] as IBSubDevice;
                if (Controller.Address == AListAddr)
                {
                    return Controller.Childs as IBUnknownList;
                }
            }

            return null;
        }
    }
}
