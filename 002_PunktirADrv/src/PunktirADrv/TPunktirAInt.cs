/*
 * Connects the Bastion core to an SDK device and the hardware behind it. Reload reads the driver's
 * device tree into segments (controllers, sensors, MV, KZ and relay modules) and perimeters, then
 * creates a TExchange from the SDK's parameters. ControlDevice resolves an SDN to the object that
 * owns it and queues a command on that exchange. Device data comes back through ParseAllStates
 * (full poll), ParseTCPStates (changes) and ParseTCPMessages (notifications); CalcNewState and
 * CalcNewErrors translate the codes, and SendNewState passes them to OnEvent or OnState on the
 * core devices. The IsKnownState flags set around a full poll decide whether an ordinary message
 * becomes an event or only a state change.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using TelnoLio.Bastion.IKDv2;
using TelnoLio.Drivers.BaseDrv;
using Fors.Bastion.Com;
using BastionCommonConst;
using Newtonsoft.Json;

namespace PunktirADrv
{
    /// <summary>
    /// Драйвер Пункт-А
    /// </summary>
    [Guid("EA9296A4-DC7E-4DDF-8AF2-A83F0E77E96D")]
    [ComVisible(true)]
    [ComDefaultInterface(typeof(IPunktirAInt))]
    public class TPunktirAInt : BaseDrvInst, IPunktirAInt, IEvents
    {
        /// <summary>
        /// Количество сегментов охраны
        /// </summary>
        private int FSegmentCount;
        /// <summary>
        /// SDN SDK
        /// </summary>
        public int SDKSDN;
        /// <summary>
        /// IP-адрес SDK
        /// </summary>
        private string FSDKIP;
        /// <summary>
        /// Признак того, что SDK online
        /// </summary>
        public bool IsSDKOnline;
        /// <summary>
        /// Обмен с устройствами
        /// </summary>
        private TExchange FExchange;
        /// <summary>
        /// Список сегментов
        /// </summary>
        private readonly TSegmentList FSegmentList = new TSegmentList();
        /// <summary>
        /// Список периметров
        /// </summary>
        private readonly TPerimeterList FPerimeterList = new TPerimeterList();
        /// <summary>
        /// Проинициализированная конфигурация в конфигуратор
        /// </summary>
        private string FNewConfigToConfigurator = "";
        /// <summary>
        /// Драйвер Пункт-А
        /// </summary>
        public TPunktirAInt()
        {
            // Both names are copied from TParameters when the instance is constructed; no other
            // member shown here sets them.
            DriverName = TParameters.DriverName;
            RibbonName = TParameters.RibbonName;
        }

        /// <summary>
        /// Teardown stops the exchange before dropping the reference, then unregisters the license
        /// list whose ID UpdateLicenseLimit stored. If Reload never got as far as creating an
        /// exchange, only the unregister call does anything.
        /// </summary>
        public override void DestroyDone()
        {
            FExchange?.Stop();
            FExchange = null;
            Core.LicenseManager.UnRegisterModule(LicenseEntitiesListID);
        }

        /// <summary>
        /// Перезапуск драйвера
        /// </summary>
        public override void Reload()
        {
            // The driver's own device, looked up by Port, is the root of the tree read below. If
            // it is missing, nothing is rebuilt and only a critical error is logged, so the old
            // lists and exchange stay in place.
            IBSubDevice LOwner = OwnerClass.Core.DeviceManager.GetDriverDevice(Port);
            if (LOwner != null)
            {
                try
                {
                    // The current exchange is stopped first, then both lists are emptied and
                    // refilled. Any exception thrown later in this block goes to the catch below.
                    // The lists then hold whatever had been added so far, and the stopped exchange
                    // stays in FExchange.
                    Wait();
                    FSegmentList.Clear();
                    FPerimeterList.Clear();
                    // Only the first child of the driver device is treated as the SDK. Its SDN
                    // becomes SDKSDN, which CreateCommands and the SDK-level events use. Its
                    // parameters supply the IP, the log flag, the password and, further down, the
                    // exchange settings. If that child is null, the method returns with both lists
                    // empty.
                    IBSubDevice LSDK = (IBSubDevice)(LOwner.Childs as IBUnknownList)[0];
                    if (LSDK == null)
                        return;
                    SDKSDN = LSDK.SDN;
                    IBSpecificParams SDKParams = LSDK.SpecificParams as IBSpecificParams;
                    FSDKIP = SDKParams.ReadStr("IP", "127.0.0.1");
                    // The WriteLog parameter is parsed as a bool, and a missing or unparsable
                    // value leaves it false. The result is passed to TExchange as its last
                    // constructor argument.
                    bool.TryParse(SDKParams.ReadStr("WriteLog", "false"), out bool LReceiveJSON);
                    // The stored password is decrypted through TEncryptorDecryptor before it is
                    // passed to TExchange.
                    string LPassword = BastionCommonConst.TEncryptorDecryptor.Decrypt(SDKParams.ReadStr("Password", ""), null);
                    // AllSensors collects the sensors of every segment. The perimeter pass after
                    // the segment loop uses it to find any sensor by SDN, whichever segment the
                    // sensor belongs to.
                    TSensorList AllSensors = new TSensorList();
                    // Segments are the parts-group children of the driver device;
                    // GetChildDeviceList is called with 2 as its last argument throughout this
                    // method. A null list aborts the rebuild through the catch.
                    IBUnknownList LSegmentList = GetChildDeviceList(LOwner, TBastionDevTypes.tpPartsGroup, 2);
                    if (LSegmentList == null) throw new Exception("сегменты охраны is null");
                    for (int SS = 0; SS < LSegmentList.Count; SS++)
                    {
                        TController LMasterController = null;
                        TController LSlaveController = null;
                        // These per-segment collections start empty for every segment. The two
                        // controller variables stay null when the segment has no controller
                        // children.
                        TSensorList LSensorList = new TSensorList();
                        TMVList LMVList = new TMVList();
                        TKZList LKZList = new TKZList();
                        TRMList LRMList = new TRMList();
                        IBSubDevice LSegment = LSegmentList[SS] as IBSubDevice;
                        // контроллеры
                        IBUnknownList LDeviceList = THelpers.GetDevTypes5ByListAddr(LSegment, 1);
                        if (LDeviceList == null) throw new Exception("контроллеры is null");
                        for (int CC = 0; CC < LDeviceList.Count; CC++)
                        {
                            // The input and output slots are reset for each controller, so a
                            // controller without zone or output children gets null In and Out
                            // slots.
                            TIn LIn1 = null;
                            TIn LIn2 = null;
                            TOut LOut1 = null;
                            TOut LOut2 = null;
                            IBSubDevice LController = LDeviceList[CC] as IBSubDevice;
                            IBSpecificParams LControllerParams = LController.SpecificParams as IBSpecificParams;
                            if (LController != null)
                            {
                                // входы
                                IBUnknownList LChildList = GetChildDeviceList(LController, TBastionDevTypes.tpZone, 2);
                                if (LChildList == null) throw new Exception($"входы контроллера с SDN={LController.SDN} is null");
                                // Inputs fill two fixed slots. Index 0 goes to In1 with number 1
                                // and any later index goes to In2 with number 2, so with three
                                // inputs the third overwrites the second.
                                for (int II = 0; II < LChildList.Count; II++)
                                {
                                    IBSubDevice LIn = LChildList[II] as IBSubDevice;
                                    if (II == 0)
                                        LIn1 = new TIn(1, LIn.SDN, LIn.Name);
                                    else
                                        LIn2 = new TIn(2, LIn.SDN, LIn.Name);
                                }
                                // выходы
                                LChildList = GetChildDeviceList(LController, TBastionDevTypes.tpOut, 2);
                                if (LChildList == null) throw new Exception($"выходы контроллера с SDN={LController.SDN} is null");
                                // Outputs follow the same two-slot rule and all get formula number
                                // 1. Only relay-module outputs, further down, read FormulaNo from
                                // their parameters.
                                for (int II = 0; II < LChildList.Count; II++)
                                {
                                    IBSubDevice LOut = LChildList[II] as IBSubDevice;
                                    if (II == 0)
                                        LOut1 = new TOut(1, LOut.SDN, LOut.Name, 1);
                                    else
                                        LOut2 = new TOut(2, LOut.SDN, LOut.Name, 1);
                                }                                
                            }
                            // IPAddress and COMAddr have different defaults for master and slave.
                            // A COMAddr that int.Parse rejects throws and ends the rebuild in the
                            // catch.
                            if (CC == 0)
                                LMasterController = new TController(LController.Address, LController.SDN, LController.Name, LControllerParams.ReadStr("IPAddress", "192.168.1.1"), int.Parse(LControllerParams.ReadStr("COMAddr", "1")), LIn1, LIn2, LOut1, LOut2);
                            else
                                LSlaveController = new TController(LController.Address, LController.SDN, LController.Name, LControllerParams.ReadStr("IPAddress", "192.168.1.2"), int.Parse(LControllerParams.ReadStr("COMAddr", "2")), LIn1, LIn2, LOut1, LOut2);
                        }
                        // ИО "Пункт"
                        LDeviceList = GetChildDeviceList(LSegment, TBastionDevTypes.tpAlarmInput, 2);
                        if (LDeviceList == null) throw new Exception("список ДД is null");
                        // Alarm-input children become sensors. A Serial that does not parse is
                        // stored as 0, because int.TryParse writes 0 on failure. Only a missing
                        // parameter keeps -1, through its default text.
                        for (int SI = 0; SI < LDeviceList.Count; SI++)
                        {
                            IBSubDevice LSensor = LDeviceList[SI] as IBSubDevice;
                            IBSpecificParams LSensorParams = LSensor.SpecificParams as IBSpecificParams;
                            int.TryParse(LSensorParams.ReadStr("Serial", "-1"), out int LSerial);
                            // The type stays DD_IK when Type is absent or equals ДИ-А; any other
                            // text gives DD. RecursiveTransformation writes the same two Type
                            // strings from the device's ItemType.
                            int LSensorType = TSDKDevTypes.DD_IK;
                            if (LSensorParams.ReadStr("Type", "ДИ-А") != "ДИ-А")
                                LSensorType = TSDKDevTypes.DD;
                            // Distance defaults to 3 and goes through float.Parse, so an
                            // unparsable value throws and ends the rebuild. The one sensor object
                            // goes into both the segment's list and AllSensors, so changes made
                            // through either list affect the same instance.
                            TSensor LSensorObj = new TSensor(LSensor.Address, LSensor.SDN, LSensor.Name, float.Parse(LSensorParams.ReadStr("Distance", "3")), LSerial, LSensorType);
                            LSensorList.Add(LSensorObj);
                            AllSensors.Add(LSensorObj);
                        }
                        // Monitor-module (MV) children are read next. A null list aborts the
                        // rebuild through the catch.
                        LDeviceList = GetChildDeviceList(LSegment, TBastionDevTypes.tpMonitorModule, 2);
                        if (LDeviceList == null) throw new Exception("список МВ is null");
                        // An MV carries up to two inputs, filled by the same two-slot rule as
                        // controllers, and at most one output.
                        for (int SI = 0; SI < LDeviceList.Count; SI++)
                        {
                            TIn LIn1 = null;
                            TIn LIn2 = null;
                            TOut LOut = null;
                            IBSubDevice LMV = LDeviceList[SI] as IBSubDevice;
                            IBUnknownList LChildList = GetChildDeviceList(LMV, TBastionDevTypes.tpZone, 2);
                            for (int II = 0; II < LChildList.Count; II++)
                            {
                                IBSubDevice LIn = LChildList[II] as IBSubDevice;
                                if (II == 0)
                                    LIn1 = new TIn(1, LIn.SDN, LIn.Name);
                                else
                                    LIn2 = new TIn(2, LIn.SDN, LIn.Name);
                            }
                            // Only the output child at index 0 is kept, with formula number 1; any
                            // further output children of an MV are not represented.
                            LChildList = GetChildDeviceList(LMV, TBastionDevTypes.tpOut, 2);
                            if (LChildList.Count > 0)
                                LOut = new TOut(1, (LChildList[0] as IBSubDevice).SDN, (LChildList[0] as IBSubDevice).Name, 1);
                            int LSerial = -1;
                            // As with sensors, an unparsable Serial becomes 0 and a missing one
                            // stays -1. TryParse overwrites the -1 assigned just above in both
                            // cases.
                            int.TryParse((LMV.SpecificParams as IBSpecificParams).ReadStr("Serial", "-1"), out LSerial);
                            LMVList.Add(new TMV(LMV.Address, LMV.SDN, LMV.Name, LIn1, LIn2, LOut, LSerial));
                        }
                        LDeviceList = GetChildDeviceList(LSegment, TBastionDevTypes.tpAdrSubZone, 2);
                        if (LDeviceList == null) throw new Exception("список КЗ is null");
                        // Address sub-zones become KZ objects that hold only address, SDN, name
                        // and serial.
                        for (int SI = 0; SI < LDeviceList.Count; SI++)
                        {
                            IBSubDevice LKZ = LDeviceList[SI] as IBSubDevice;
                            int LSerial = -1;
                            int.TryParse((LKZ.SpecificParams as IBSpecificParams).ReadStr("Serial", "-1"), out LSerial);
                            LKZList.Add(new TKZ(LKZ.Address, LKZ.SDN, LKZ.Name, LSerial));
                        }
                        // РМ
                        LDeviceList = THelpers.GetDevTypes5ByListAddr(LSegment, 5);
                        // Relay modules come from list address 5, and unlike the other kinds a
                        // null list simply means there are none. A module is added only when its
                        // IPAddress is not empty; ParseAllStates and GetDeviceFromJSON find relay
                        // modules only by that IP.
                        if (LDeviceList != null)
                            for (int RR = 0; RR < LDeviceList.Count; RR++)
                            {
                                IBSubDevice LRM = LDeviceList[RR] as IBSubDevice;
                                IBSpecificParams LRMParams = LRM.SpecificParams as IBSpecificParams;
                                string LDefaultIP = LRMParams.ReadStr("IPAddress", "");
                                if (LDefaultIP != "")
                                {
                                    TIn LIn1 = null;
                                    TIn LIn2 = null;
                                    TOutList LOutList = new TOutList();
                                    // входы
                                    IBUnknownList LChildList = GetChildDeviceList(LRM, TBastionDevTypes.tpZone, 2);
                                    if (LChildList == null) throw new Exception($"входы РМ с SDN={LRM.SDN} is null");
                                    for (int II = 0; II < LChildList.Count; II++)
                                    {
                                        IBSubDevice LIn = LChildList[II] as IBSubDevice;
                                        if (II == 0)
                                            LIn1 = new TIn(1, LIn.SDN, LIn.Name);
                                        else
                                            LIn2 = new TIn(2, LIn.SDN, LIn.Name);
                                    }
                                    // выходы
                                    LChildList = GetChildDeviceList(LRM, TBastionDevTypes.tpOut, 2);
                                    if (LChildList == null) throw new Exception($"выходы РМ с SDN={LRM.SDN} is null");
                                    // Each relay output keeps its device address and a FormulaNo
                                    // read with byte.Parse, which throws on anything outside 0 to
                                    // 255 and so ends the rebuild. OutList follows the child
                                    // order, which ParseAllStates relies on when it maps relayN to
                                    // OutList[N-1].
                                    for (int II = 0; II < LChildList.Count; II++)
                                    {
                                        IBSubDevice LOut = LChildList[II] as IBSubDevice;
                                        LOutList.Add(new TOut(LOut.Address, LOut.SDN, LOut.Name, byte.Parse((LOut.SpecificParams as IBSpecificParams).ReadStr("FormulaNo", "1"))));
                                    }
                                    // A relay module gets the same two input slots as a controller
                                    // plus its full ordered output list.
                                    LRMList.Add(new TRM(LRM.Address, LRM.SDN, LRM.Name, LDefaultIP, LIn1, LIn2, LOutList));
                                }
                                else
                                    new Exception($"IP-адрес модуля RM с SDN={LRM.SDN} не задан");
                            }
                        // A segment is added only after all its parts have been read. A failure
                        // inside one segment therefore leaves that segment out, while segments
                        // added earlier remain.
                        FSegmentList.Add(new TSegment(LSegment.Address, LSegment.SDN, LSegment.Name, LMasterController, LSlaveController, LSensorList, LMVList, LKZList, LRMList));
                    }
                    // Perimeters are built after all segments because their sensors are looked up
                    // in AllSensors by SDN.
                    IBUnknownList LPerimeterList = GetChildDeviceList(LOwner, TBastionDevTypes.tpPart, 2);
                    if (LPerimeterList == null) throw new Exception("периметры is null");
                    // Each perimeter's stored states are cleared on its core device before it is
                    // rebuilt, and its sensors are read from group-child list 10.
                    for (int PP = 0; PP < LPerimeterList.Count; PP++)
                    {
                        // сбрасываем состояния
                        (LPerimeterList[PP] as IBSubDeviceExtendedState).ClearState();
                        // сенсоры
                        IBUnknownList LSensorList = (LPerimeterList[PP] as IBSubDevice).GetGroupChilds(10) as IBUnknownList;
                        // Perimeter sensors are ordered by IndexInGroup, and sensors with the same
                        // index (or none) by their place in the group.
                        SortedList LSortedList = new SortedList();
                        // The key pairs IndexInGroup with the position, so equal indices never
                        // collide in the SortedList. For example, IndexInGroup values 2, 0, 0 at
                        // positions 0, 1, 2 give keys (2,0), (0,1), (0,2), which sort to positions
                        // 1, 2, 0. An IndexInGroup that int.Parse rejects throws.
                        for (int SS = 0; SS < LSensorList.Count; SS++)
                        {
                            LSortedList.Add(Tuple.Create(int.Parse(((LSensorList[SS] as IBSubDevice).SpecificParams as IBSpecificParams).ReadStr("IndexInGroup", "0")), SS), LSensorList[SS]);
                        }
                        TSensorList LPerimeterSensors = new TSensorList();
                        for (int SS = 0; SS < LSortedList.Count; SS++)
                        {
                            // The perimeter holds the same sensor objects created in the segment
                            // pass, not new copies.
                            LPerimeterSensors.Add(AllSensors.GetSensorBySDN((LSortedList.GetByIndex(SS) as IBSubDevice).SDN));
                        }
                        // Besides address, SDN, name and the ordered sensors, TPerimeter receives
                        // this driver instance.
                        FPerimeterList.Add(new TPerimeter(this, (LPerimeterList[PP] as IBSubDevice).Address, (LPerimeterList[PP] as IBSubDevice).SDN, (LPerimeterList[PP] as IBSubDevice).Name, LPerimeterSensors));
                    }
                    // The old reference is replaced without calling Stop here, because Wait
                    // already stopped it at the top. The new exchange uses HTTP port 8080 and TCP
                    // port 8081 when those parameters are absent. It is not started here; Restore
                    // calls Run on it.
                    FExchange = null;
                    FExchange = new TExchange(this, SDKParams.ReadStr("ConfigGUID", ""), FSDKIP, int.Parse(SDKParams.ReadStr("HTTPPort", "8080")), int.Parse(SDKParams.ReadStr("TCPPort", "8081")), SDKParams.ReadStr("SDKCode", ""), LPassword, LReceiveJSON);
                    // Clearing the cached configurator text makes GetDriverConfig answer with an
                    // empty string, and lets the next full poll raise AllStatesUpdated again.
                    FNewConfigToConfigurator = "";
                }
                catch (Exception ex)
                {
                    // Every failure in the rebuild ends up here. It is logged as a critical error
                    // with the exception text and is not rethrown.
                    TLogCommonFunc.ErrorMes(TLogMessage.CritError + ": " + ex.Message);
                }
            }
            else
                TLogCommonFunc.ErrorMes(TLogMessage.CritError);
        }

        /// <summary>
        /// Wait and Restore only stop and run the current exchange, and both do nothing when no
        /// exchange exists.
        /// </summary>
        public override void Wait()
        {
            FExchange?.Stop();
        }

        public override void Restore()
        {
            FExchange?.Run();
        }

        /// <summary>
        /// SetDate, OnUpdateDrvList, OnReloadGlobals and Synchronize are empty overrides, so the
        /// driver takes no action on these notifications.
        /// </summary>
        public override void SetDate(DateTime aDate)
        {

        }

        public override void OnUpdateDrvList(ushort ADrvOperation, bool ANoReload)
        {

        }

        public override void OnReloadGlobals()
        {

        }

        public override void Synchronize()
        {

        }

        /// <summary>
        /// The list ID is stored for DestroyDone and ReceiveLimit. The list is then cleared and
        /// refilled with the SDN of each device of TParameters.LicensedDevType under the driver
        /// device, and a license is requested, even when nothing was added. FSegmentCount changes
        /// only when that child list exists; otherwise it keeps its previous value.
        /// </summary>
        public override void UpdateLicenseLimit(uint AEntitiesListId)
        {
            LicenseEntitiesListID = AEntitiesListId;
            IBLicenseManager LLicenseManager = OwnerClass.Core.LicenseManager;
            if (LLicenseManager != null)
            {
                LLicenseManager.ClearEntitiesList(LicenseEntitiesListID);
                IBSubDevice LOwner = OwnerClass.Core.DeviceManager.GetDriverDevice(Port);
                if (LOwner != null)
                {
                    IBUnknownList LSegmentList = GetChildDeviceList(LOwner, TParameters.LicensedDevType, 2);
                    if (LSegmentList != null)
                    {
                        FSegmentCount = LSegmentList.Count;
                        for (int i = 0; i < LSegmentList.Count; i++)
                        {
                            LLicenseManager.AddEntitiyToList(LicenseEntitiesListID, (uint)(LSegmentList[i] as IBSubDevice).SDN);
                        }
                    }
                    LLicenseManager.GetLicense(LicenseEntitiesListID);
                }
            }
        }

        /// <summary>
        /// Answers for other lists are ignored. The exchange is allowed when the granted count
        /// covers the counted devices: 4 granted for 4 segments passes true, 3 for 4 passes false.
        /// Before any UpdateLicenseLimit, FSegmentCount is 0, so any non-negative count passes
        /// true.
        /// </summary>
        public override void ReceiveLimit(uint AEntitiesListId, int ACount)
        {
            if (AEntitiesListId == LicenseEntitiesListID)
            {
                FExchange?.SetLimit(ACount >= FSegmentCount);
            }
        }

        /// <summary>
        /// Управление устройством
        /// </summary>
        /// <param name="ADevice">SDN устройства</param>
        /// <param name="ADevType">Тип устройства</param>
        /// <param name="AActionCode">Код действия</param>
        /// <param name="AUserName">Имя пользователя</param>
        /// <param name="ASource">Источник</param>
        /// <param name="AParamValue">Передаваемый параметр</param>
        /// <returns>true</returns>
        public override bool ControlDevice(int ADevice, int ADevType, int AActionCode, string AUserName, TControlSource ASource, string AParamValue)
        {
            // The result is true whether or not a matching object was found and a command queued.
            CreateCommands(ADevice, AActionCode, AParamValue);
            return true;
        }

        /// <summary>
        /// Создает список команд
        /// </summary>
        /// <param name="ASDN">SDN вышестоящего устройства</param>
        /// <param name="AParamValue">Параметры</param>
        private void CreateCommands(int ASDN, int ACmdID, string AParamValue = "")
        {
            // With no exchange, for example before the first Reload that gets as far as creating
            // one, the request is dropped. Lookup order is the SDK, then perimeters, then in each
            // segment the master controller, slave controller, sensors, MV modules, KZ modules and
            // relay modules, stopping at the first match.
            if (FExchange == null) return;
            // The SDK's own SDN is handled here only for the state-update command, which is queued
            // through AddCommandUpdStates with nothing else searched. Any other command ID for the
            // SDK SDN goes on to the searches below.
            if (ASDN == SDKSDN && ACmdID == TParameters.cmdUpdStates)
            {
                FExchange.AddCommandUpdStates();
                return;
            }
            // A perimeter command goes through the segment of the perimeter's first sensor only;
            // the loop breaks after that sensor whether or not a segment was found. A perimeter
            // with no sensors, or whose first sensor lies in no segment, gets no command, and the
            // method still returns.
            foreach (TPerimeter LPerimeter in FPerimeterList)
            {
                if (LPerimeter.SDN == ASDN)
                {
                    TSegment LSegment = null;
                    foreach (TSensor LSensor in LPerimeter)
                    {
                        if (LSegment == null)
                        {
                            LSegment = THelpers.GetSegmentForSensor(LSensor, FSegmentList);
                            break;
                        }
                    }
                    if (LSegment != null)
                        FExchange.AddPerimeterCommand((TCommandType)ACmdID, LSegment, LPerimeter);
                    return;
                }
            }
            // Within one segment the checks form a single else-if chain, so the slave controller
            // and its slots are checked only when nothing on the master matched. Controller-level
            // commands pass null as the parent and the controller as the target; slot commands
            // pass the controller as the parent. All of them use formula number 1.
            foreach (TSegment LSegment in FSegmentList)
            {
                // The null-conditional turns a missing master into a non-match, because a null
                // int? never equals an int. Segments without a master therefore still reach the
                // slave, sensor and module checks.
                if (LSegment.MasterController?.SDN == ASDN)
                {
                    FExchange.AddCommand((TCommandType)ACmdID, LSegment, null, LSegment.MasterController, 1);
                    return;
                }
                else if (LSegment.MasterController?.In1 != null && LSegment.MasterController.In1.SDN == ASDN)
                {
                    FExchange.AddCommand((TCommandType)ACmdID, LSegment, LSegment.MasterController, LSegment.MasterController.In1, 1);
                    return;
                }
                else if (LSegment.MasterController?.In2 != null && LSegment.MasterController.In2.SDN == ASDN)
                {
                    FExchange.AddCommand((TCommandType)ACmdID, LSegment, LSegment.MasterController, LSegment.MasterController.In2, 1);
                    return;
                }
                else if (LSegment.MasterController?.Out1 != null && LSegment.MasterController.Out1.SDN == ASDN)
                {
                    FExchange.AddCommand((TCommandType)ACmdID, LSegment, LSegment.MasterController, LSegment.MasterController.Out1, 1);
                    return;
                }
                else if (LSegment.MasterController?.Out2 != null && LSegment.MasterController.Out2.SDN == ASDN)
                {
                    FExchange.AddCommand((TCommandType)ACmdID, LSegment, LSegment.MasterController, LSegment.MasterController.Out2, 1);
                    return;
                }
                else if (LSegment.SlaveController != null)
                {
                    if (LSegment.SlaveController.SDN == ASDN)
                    {
                        FExchange.AddCommand((TCommandType)ACmdID, LSegment, null, LSegment.SlaveController, 1);
                        return;
                    }
                    else if (LSegment.SlaveController.In1 != null && LSegment.SlaveController.In1.SDN == ASDN)
                    {
                        FExchange.AddCommand((TCommandType)ACmdID, LSegment, LSegment.SlaveController, LSegment.SlaveController.In1, 1);
                        return;
                    }
                    else if (LSegment.SlaveController.In2 != null && LSegment.SlaveController.In2.SDN == ASDN)
                    {
                        FExchange.AddCommand((TCommandType)ACmdID, LSegment, LSegment.SlaveController, LSegment.SlaveController.In2, 1);
                        return;
                    }
                    else if (LSegment.SlaveController.Out1 != null && LSegment.SlaveController.Out1.SDN == ASDN)
                    {
                        FExchange.AddCommand((TCommandType)ACmdID, LSegment, LSegment.SlaveController, LSegment.SlaveController.Out1, 1);
                        return;
                    }
                    else if (LSegment.SlaveController.Out2 != null && LSegment.SlaveController.Out2.SDN == ASDN)
                    {
                        FExchange.AddCommand((TCommandType)ACmdID, LSegment, LSegment.SlaveController, LSegment.SlaveController.Out2, 1);
                        return;
                    }
                }
                // Sensors and KZ modules have no parent object, so null is passed as the parent.
                // MV inputs and outputs pass their MV as the parent.
                foreach (TSensor LSensor in LSegment.SensorList)
                {
                    if (LSensor.SDN == ASDN)
                    {
                        FExchange.AddCommand((TCommandType)ACmdID, LSegment, null, LSensor, 1);
                        return;
                    }
                }
                // Only an MV's inputs and output are compared here, not the module's own SDN, so a
                // command addressed to the MV itself queues nothing.
                foreach (TMV LMV in LSegment.MVList)
                {
                    if (LMV.In1 != null && LMV.In1.SDN == ASDN)
                    {
                        FExchange.AddCommand((TCommandType)ACmdID, LSegment, LMV, LMV.In1, 1);
                        return;
                    }
                    else if (LMV.In2 != null && LMV.In2.SDN == ASDN)
                    {
                        FExchange.AddCommand((TCommandType)ACmdID, LSegment, LMV, LMV.In2, 1);
                        return;
                    }
                    else if (LMV.Out != null && LMV.Out.SDN == ASDN)
                    {
                        FExchange.AddCommand((TCommandType)ACmdID, LSegment, LMV, LMV.Out, 1);
                        return;
                    }
                }
                foreach (TKZ LKZ in LSegment.KZList)
                {
                    if (LKZ.SDN == ASDN)
                    {
                        FExchange.AddCommand((TCommandType)ACmdID, LSegment, null, LKZ, 1);
                        return;
                    }
                }
                // A relay module addressed by its own SDN is passed as both the parent and the
                // target.
                foreach (TRM LRM in LSegment.RMList)
                {
                    if (LRM.SDN == ASDN)
                    {
                        FExchange.AddCommand((TCommandType)ACmdID, LSegment, LRM, LRM, 1);
                        return;
                    }
                    // The module's outputs are searched after its own SDN and before its inputs.
                    foreach (TOut LOut in LRM.OutList)
                    {
                        if (LOut.SDN == ASDN)
                        {
                            // The configured FormulaNo is the default. When the parameter does not
                            // parse, TryParse has already set the local to 0, so it is restored
                            // from the output. For example, "3" sends 3, while "abc" or "300"
                            // sends the configured number. For any other command the parameter is
                            // ignored.
                            byte LFormulaNo = LOut.FormulaNo;
                            // For command 9, a non-empty parameter that parses as a byte replaces
                            // the configured formula number.
                            if (ACmdID == (int)TCommandType.RelayFormula && AParamValue != "" && !byte.TryParse(AParamValue, out LFormulaNo))
                                LFormulaNo = LOut.FormulaNo;
                            FExchange.AddCommand((TCommandType)ACmdID, LSegment, LRM, LOut, LFormulaNo);
                            return;
                        }
                    }
                    // A relay-module input cannot be commanded; it raises UnknownCommand for that
                    // SDN instead. No return follows, so the search continues through the
                    // remaining relay modules and segments.
                    if (LRM.In1 != null && LRM.In1.SDN == ASDN)
                    {
                        OnEvent(ASDN, TMessages.UnknownCommand);
                    }
                    if (LRM.In2 != null && LRM.In2.SDN == ASDN)
                    {
                        OnEvent(ASDN, TMessages.UnknownCommand);
                    }
                }
            }
        }

        /// <summary>
        /// Обрабатывает асинхронный запрос через TCP
        /// </summary>
        /// <param name="AMsg">Сообщение</param>
        public void ProcessCommandRequestAsync(TNetMessage AMsg)
        {
            // Only two request types are handled and others are ignored. Exceptions are caught and
            // logged with the driver port, so a failing request never reaches the caller.
            try
            {
                switch (AMsg.DataType)
                {
                    // The reply reuses the request object. It is marked as an answer (IsQuery
                    // false) and given the cached configurator XML, which stays empty until
                    // SetConfigFromDevice succeeds, plus the SDK online flag. It is then
                    // serialized to JSON and broadcast for this driver ID and port.
                    case TNetRequestType.GetDriverConfig:
                        AMsg.Data = FNewConfigToConfigurator;
                        AMsg.IsSDKOnline = IsSDKOnline;
                        AMsg.IsQuery = false;
                        Core.NetManager.BroadcastMessage(JsonConvert.SerializeObject(AMsg), TParameters.DriverID, Port, false);
                        break;
                    // For a state request the message object is updated in place but not broadcast
                    // from here. Instead a state refresh is queued through CreateCommands with the
                    // SDK's SDN, which takes its first branch.
                    case TNetRequestType.GetDevStates:
                        AMsg.IsSDKOnline = IsSDKOnline;
                        AMsg.IsQuery = false;
                        CreateCommands(SDKSDN, TParameters.cmdUpdStates);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                TLogCommonFunc.ErrorMes($"DrvSDN={Port} ProcessCommandRequestAsync error: {ex.Message}");
            }
        }

        /// <summary>
        /// Сообщение в Бастион о событии
        /// </summary>
        /// <param name="ADevSDN">SDN устройства</param>
        /// <param name="AMsgID">Код сообщения</param>
        /// <param name="ADistance">Дистанция в момент сообщения</param>
        /// <param name="ACoreDistance">Текущая дистанция в ядре Бастиона</param>
        /// <param name="APerimeterState">Состояние периметра</param>
        public void OnEvent(int ADevSDN, int AMsgID, double ADistance = -1, double ACoreDistance = -1, int APerimeterState = -1)
        {
            // Devices unknown to the core are ignored. Only a perimeter device (tpPart) with a
            // non-negative message ID and a distance above -1 gets a recorded state. Since -1 is
            // the no-distance default, a distance of 0 still qualifies.
            IBSubDevice LDevice = OwnerClass.Core.DeviceManager.GetSubDeviceBySdn(ADevSDN);
            if (LDevice != null)
                if (LDevice.DevType == TBastionDevTypes.tpPart && AMsgID >= 0 && ADistance > -1)
                {
                    // The state record carries ACoreDistance under the key distance, while the
                    // message gets ADistance. APerimeterState is stored as the state value
                    // together with the current local time.
                    IBSpecificParams LStateParams = (LDevice as IBSubDeviceExtendedState).GetParamsForState() as IBSpecificParams;
                    LStateParams.WriteDouble("distance", ACoreDistance);
                    IBState LState = (LDevice as IBSubDeviceExtendedState).AddStateWithParams(APerimeterState, DateTime.Now, LStateParams);
                    SendMessageOnCore(ADevSDN, AMsgID, ADistance, LState);
                }
                else
                    SendMessageOnCore(ADevSDN, AMsgID);
        }

        /// <summary>
        /// Изменить состояние устройства
        /// </summary>
        /// <param name="ADevSDN">SDN объекта</param>
        /// <param name="AState">Состояние</param>
        public void OnState(int ADevSDN, int AState)
        {
            // Unknown SDNs and negative states are ignored, so passing a negative state leaves the
            // device unchanged.
            IBSubDevice LDevice = OwnerClass.Core.DeviceManager.GetSubDeviceBySdn(ADevSDN);
            if (LDevice != null)
                if (AState >= 0)
                    LDevice.State = AState;
        }

        /// <summary>
        /// Создает в Бастионе сообщение о событии
        /// </summary>
        /// <param name="ASDN">SDN устройства</param>
        /// <param name="AMsgID">Код сообщения</param>
        /// <param name="ADistance">Дистанция при срабатывании</param>
        /// <param name="APerimeterState">Состояние периметра</param>
        private void SendMessageOnCore(int ASDN, int AMsgID, double ADistance = -1, IBState APerimeterState = null)
        {
            // The message time is the local time of sending, not a time reported by the device. A
            // distance of 0 or more is stored twice: ExtInt gets it rounded by Math.Round, which
            // rounds halves to even (12.6 gives 13, 12.5 gives 12), and ExtDouble keeps the exact
            // value.
            IBMsgRecord LMsg = OwnerClass.Core.EventManager.CreateMessage(ASDN, AMsgID);
            LMsg.Time = DateTime.Now;
            if (APerimeterState != null)
                LMsg.State = APerimeterState;
            if (ADistance >= 0)
            {
                LMsg.ExtInt = (int)Math.Round(ADistance);
                LMsg.ExtDouble = ADistance;
            }
            OwnerClass.Core.EventManager.ProcessMessage(LMsg);
        }

        /// <summary>
        /// Сбрасывает состояния устройств в "нет данных"
        /// </summary>
        public void ResetStates()
        {
            // Every object the driver holds is set to state 5, segment by segment, and then each
            // perimeter. The master controller is reset unconditionally, while the slave and every
            // slot are reset only when present. The segment devices themselves are not touched.
            foreach (TSegment LSegment in FSegmentList)
            {
                OnState(LSegment.MasterController.SDN, 5);
                if (LSegment.MasterController.In1 != null)
                    OnState(LSegment.MasterController.In1.SDN, 5);
                if (LSegment.MasterController.In2 != null)
                    OnState(LSegment.MasterController.In2.SDN, 5);
                if (LSegment.MasterController.Out1 != null)
                    OnState(LSegment.MasterController.Out1.SDN, 5);
                if (LSegment.MasterController.Out2 != null)
                    OnState(LSegment.MasterController.Out2.SDN, 5);
                if (LSegment.SlaveController != null)
                {
                    OnState(LSegment.SlaveController.SDN, 5);
                    if (LSegment.SlaveController.In1 != null)
                        OnState(LSegment.SlaveController.In1.SDN, 5);
                    if (LSegment.SlaveController.In2 != null)
                        OnState(LSegment.SlaveController.In2.SDN, 5);
                    if (LSegment.SlaveController.Out1 != null)
                        OnState(LSegment.SlaveController.Out1.SDN, 5);
                    if (LSegment.SlaveController.Out2 != null)
                        OnState(LSegment.SlaveController.Out2.SDN, 5);
                }
                foreach (TSensor LSensor in LSegment.SensorList)
                {
                    OnState(LSensor.SDN, 5);
                }
                foreach (TMV LMV in LSegment.MVList)
                {
                    OnState(LMV.SDN, 5);
                    if (LMV.In1 != null)
                        OnState(LMV.In1.SDN, 5);
                    if (LMV.In2 != null)
                        OnState(LMV.In2.SDN, 5);
                    if (LMV.Out != null)
                        OnState(LMV.Out.SDN, 5);
                }
                foreach (TKZ LKZ in LSegment.KZList)
                {
                    OnState(LKZ.SDN, 5);
                }
                foreach (TRM LRM in LSegment.RMList)
                {
                    OnState(LRM.SDN, 5);
                    if (LRM.In1 != null)
                        OnState(LRM.In1.SDN, 5);
                    if (LRM.In2 != null)
                        OnState(LRM.In2.SDN, 5);
                    // Null entries in a relay module's OutList are skipped.
                    foreach (TOut LRelay in LRM.OutList)
                    {
                        if (LRelay != null)
                            OnState(LRelay.SDN, 5);
                    }
                }
            }
            // Perimeters are reset only after all segment devices.
            foreach (TPerimeter LPerimeter in FPerimeterList)
            {
                OnState(LPerimeter.SDN, 5);
            }
        }

        /// <summary>
        /// Разбор всех состояний из JSON-ответа
        /// </summary>
        /// <param name="AStates">Ответ со всеми состояниями</param>
        public void ParseAllStates(string AStates)
        {
            try
            {
                // The whole poll is deserialized at once. Any failure in parsing or in the walk
                // below goes to the catch at the end and is only logged; in that case neither the
                // perimeter analysis nor AllStatesUpdated runs.
                TStateJSONRoot root = JsonConvert.DeserializeObject<TStateJSONRoot>(AStates);
                // When exchange logging is on, the raw reply is logged before it is walked.
                if (FExchange != null && FExchange.IsLogging)
                    THelpers.ToLog("Получение всех состояний: " + AStates, FSDKIP);
                // разбираем состояния объектов
                foreach (TStateJSONSegment LSegment in root.segments)
                {
                    // Segments, sensors, MV and KZ modules are matched by address. Controllers and
                    // relay modules are matched by IP: the numeric ip_addr is converted to text
                    // with GetStringIPFromLong and compared with the configured IP. JSON entries
                    // with no configured match are skipped without a log entry.
                    TSegment CurrSeg = FSegmentList.GetSegmentByAddr(LSegment.addr);
                    if (CurrSeg != null)
                    {
                        // контроллеры
                        foreach (TStateJSON_Controller LController in LSegment.controllers)
                        {
                            TController CurrController = null;
                            // The master is tried first, so when master and slave share an IP,
                            // only the master is updated.
                            if (CurrSeg.MasterController.IP == THelpers.GetStringIPFromLong(LController.ip_addr))
                                CurrController = CurrSeg.MasterController;
                            else if (CurrSeg.SlaveController?.IP == THelpers.GetStringIPFromLong(LController.ip_addr))
                                CurrController = CurrSeg.SlaveController;
                            if (CurrController != null)
                            {
                                // While a device is marked unknown, SendNewState turns only
                                // important messages into events for non-controllers and otherwise
                                // just sets the state; controllers always produce events. The
                                // finally block restores the flags even if an update throws, so an
                                // entry that fails partway does not leave devices marked unknown.
                                CurrController.IsKnownState = false;
                                if (CurrController.In1 != null)
                                    CurrController.In1.IsKnownState = false;
                                if (CurrController.In2 != null)
                                    CurrController.In2.IsKnownState = false;
                                if (CurrController.Out1 != null)
                                    CurrController.Out1.IsKnownState = false;
                                if (CurrController.Out2 != null)
                                    CurrController.Out2.IsKnownState = false;
                                try
                                {
                                    // Relay slots pass true, so CalcNewState reads data IDs 20 and
                                    // 21 in their relay meaning there.
                                    CalcNewState(CurrController, LController.connect);
                                    if (CurrController.In1 != null)
                                        CalcNewState(CurrController.In1, LController.loop1);
                                    if (CurrController.In2 != null)
                                        CalcNewState(CurrController.In2, LController.loop2);
                                    if (CurrController.Out1 != null)
                                        CalcNewState(CurrController.Out1, LController.relay1, true);
                                    if (CurrController.Out2 != null)
                                        CalcNewState(CurrController.Out2, LController.relay2, true);
                                    // обнуляем ошибки, чтобы они не накапливались
                                    for (int nn = 0; nn < 7; nn++)
                                        CurrController.Errors[nn] = false;
                                    // With the stored flags cleared, every set bit in faults
                                    // counts as a new transition and is reported again on each
                                    // full poll, while a clear bit produces no recovery message.
                                    // For example, faults 5 (bits 0 and 2) sends messages 4 and 35
                                    // with state 5. Only flags 0 to 6 are cleared, so any later
                                    // flags keep their previous values and are compared as before.
                                    CalcNewErrors(CurrController, LController.faults, JsonConvert.SerializeObject(LController));
                                }
                                finally
                                {
                                    CurrController.IsKnownState = true;
                                    if (CurrController.In1 != null)
                                        CurrController.In1.IsKnownState = true;
                                    if (CurrController.In2 != null)
                                        CurrController.In2.IsKnownState = true;
                                    if (CurrController.Out1 != null)
                                        CurrController.Out1.IsKnownState = true;
                                    if (CurrController.Out2 != null)
                                        CurrController.Out2.IsKnownState = true;
                                }
                            }
                        }
                        // сенсоры
                        foreach (TStateJSON_Sensor LSensor in LSegment.sensor_modules)
                        {
                            TSensor CurrSensor = CurrSeg.SensorList.GetSensorByAddr(LSensor.addr);
                            if (CurrSensor != null)
                            {
                                CurrSensor.IsKnownState = false;
                                try
                                {
                                    // A sensor gets two updates in turn: connect, then status,
                                    // both without the relay meaning. With connect 1 and status 0,
                                    // the 1 clears the offline flag and the 0 then sends the
                                    // offline message. With connect 0 and status 0, only the first
                                    // sends it.
                                    CalcNewState(CurrSensor, LSensor.connect);
                                    CalcNewState(CurrSensor, LSensor.status);
                                    // обнуляем ошибки, чтобы они не накапливались
                                    for (int nn = 0; nn < 5; nn++)
                                        CurrSensor.Errors[nn] = false;
                                    // Five sensor flags are cleared first, so faults 2 sends
                                    // message 6 with state 5 and a log line on every poll. Unknown
                                    // connect or status values are logged by CalcNewState, and the
                                    // rest of the update still runs.
                                    CalcNewErrors(CurrSensor, LSensor.faults, JsonConvert.SerializeObject(LSensor));
                                }
                                finally
                                {
                                    CurrSensor.IsKnownState = true;
                                }
                            }
                        }
                        // ИО "Пункт"
                        foreach (TStateJSON_IO LMV in LSegment.io_modules)
                        {
                            TMV CurrMV = CurrSeg.MVList.GetMVByAddr(LMV.addr);
                            if (CurrMV != null)
                            {
                                CurrMV.IsKnownState = false;
                                if (CurrMV.In1 != null)
                                    CurrMV.In1.IsKnownState = false;
                                if (CurrMV.In2 != null)
                                    CurrMV.In2.IsKnownState = false;
                                if (CurrMV.Out != null)
                                    CurrMV.Out.IsKnownState = false;
                                try
                                {
                                    // The MV's single output is fed relay1 in its relay meaning,
                                    // and its inputs take loop1 and loop2.
                                    CalcNewState(CurrMV, LMV.connect);
                                    if (CurrMV.In1 != null)
                                        CalcNewState(CurrMV.In1, LMV.loop1);
                                    if (CurrMV.In2 != null)
                                        CalcNewState(CurrMV.In2, LMV.loop2);
                                    if (CurrMV.Out != null)
                                        CalcNewState(CurrMV.Out, LMV.relay1, true);
                                    // обнуляем ошибки, чтобы они не накапливались
                                    for (int nn = 0; nn < 5; nn++)
                                        CurrMV.Errors[nn] = false;
                                    CalcNewErrors(CurrMV, LMV.faults, JsonConvert.SerializeObject(LMV));
                                }
                                finally
                                {
                                    CurrMV.IsKnownState = true;
                                    if (CurrMV.In1 != null) CurrMV.In1.IsKnownState = true;
                                    if (CurrMV.In2 != null) CurrMV.In2.IsKnownState = true;
                                    if (CurrMV.Out != null) CurrMV.Out.IsKnownState = true;
                                }
                            }
                        }
                        // КЗ
                        foreach (TStateJSON_KZ LKZ in LSegment.scp_modules)
                        {
                            TKZ CurrKZ = CurrSeg.KZList.GetKZByAddr(LKZ.addr);
                            if (CurrKZ != null)
                            {
                                CurrKZ.IsKnownState = false;
                                try
                                {
                                    CalcNewState(CurrKZ, LKZ.connect);
                                    // For KZ modules the flags are cleared over the whole Errors
                                    // array rather than a fixed count.
                                    CalcNewState(CurrKZ, LKZ.status);
                                    // обнуляем ошибки, чтобы они не накапливались
                                    for (int nn = 0; nn < CurrKZ.Errors.Length; nn++)
                                        CurrKZ.Errors[nn] = false;
                                    CalcNewErrors(CurrKZ, LKZ.faults, JsonConvert.SerializeObject(LKZ));
                                }
                                finally
                                {
                                    CurrKZ.IsKnownState = true;
                                }
                            }
                        }
                        // РМ
                        foreach (TStateJSON_RM LRM in LSegment.relay_modules)
                        {
                            TRM CurrRM = CurrSeg.RMList.GetRMByIPAddr(THelpers.GetStringIPFromLong(LRM.ip_addr));
                            if (CurrRM != null)
                            {
                                CurrRM.IsKnownState = false;
                                if (CurrRM.In1 != null)
                                    CurrRM.In1.IsKnownState = false;
                                if (CurrRM.In2 != null)
                                    CurrRM.In2.IsKnownState = false;
                                foreach (TOut LOut in CurrRM.OutList)
                                    LOut.IsKnownState = false;
                                try
                                {
                                    // Every OutList entry is marked unknown above and restored in
                                    // finally, including entries past the thirty-second, which get
                                    // no state from the poll.
                                    CalcNewState(CurrRM, LRM.connect);
                                    if (CurrRM.In1 != null)
                                        CalcNewState(CurrRM.In1, LRM.loop1);
                                    if (CurrRM.In2 != null)
                                        CalcNewState(CurrRM.In2, LRM.loop2);
                                    // relayN from the poll goes to OutList[N-1], in the order the
                                    // outputs were listed in the configuration. Only existing
                                    // outputs are read.
                                    if (CurrRM.OutList.Count > 0)
                                        CalcNewState(CurrRM.OutList[0], LRM.relay1, true);
                                    if (CurrRM.OutList.Count > 1)
                                        CalcNewState(CurrRM.OutList[1], LRM.relay2, true);
                                    if (CurrRM.OutList.Count > 2)
                                        CalcNewState(CurrRM.OutList[2], LRM.relay3, true);
                                    if (CurrRM.OutList.Count > 3)
                                        CalcNewState(CurrRM.OutList[3], LRM.relay4, true);
                                    if (CurrRM.OutList.Count > 4)
                                        CalcNewState(CurrRM.OutList[4], LRM.relay5, true);
                                    if (CurrRM.OutList.Count > 5)
                                        CalcNewState(CurrRM.OutList[5], LRM.relay6, true);
                                    if (CurrRM.OutList.Count > 6)
                                        CalcNewState(CurrRM.OutList[6], LRM.relay7, true);
                                    if (CurrRM.OutList.Count > 7)
                                        CalcNewState(CurrRM.OutList[7], LRM.relay8, true);
                                    if (CurrRM.OutList.Count > 8)
                                        CalcNewState(CurrRM.OutList[8], LRM.relay9, true);
                                    if (CurrRM.OutList.Count > 9)
                                        CalcNewState(CurrRM.OutList[9], LRM.relay10, true);
                                    if (CurrRM.OutList.Count > 10)
                                        CalcNewState(CurrRM.OutList[10], LRM.relay11, true);
                                    if (CurrRM.OutList.Count > 11)
                                        CalcNewState(CurrRM.OutList[11], LRM.relay12, true);
                                    if (CurrRM.OutList.Count > 12)
                                        CalcNewState(CurrRM.OutList[12], LRM.relay13, true);
                                    if (CurrRM.OutList.Count > 13)
                                        CalcNewState(CurrRM.OutList[13], LRM.relay14, true);
                                    if (CurrRM.OutList.Count > 14)
                                        CalcNewState(CurrRM.OutList[14], LRM.relay15, true);
                                    if (CurrRM.OutList.Count > 15)
                                        CalcNewState(CurrRM.OutList[15], LRM.relay16, true);
                                    if (CurrRM.OutList.Count > 16)
                                        CalcNewState(CurrRM.OutList[16], LRM.relay17, true);
                                    if (CurrRM.OutList.Count > 17)
                                        CalcNewState(CurrRM.OutList[17], LRM.relay18, true);
                                    if (CurrRM.OutList.Count > 18)
                                        CalcNewState(CurrRM.OutList[18], LRM.relay19, true);
                                    if (CurrRM.OutList.Count > 19)
                                        CalcNewState(CurrRM.OutList[19], LRM.relay20, true);
                                    if (CurrRM.OutList.Count > 20)
                                        CalcNewState(CurrRM.OutList[20], LRM.relay21, true);
                                    if (CurrRM.OutList.Count > 21)
                                        CalcNewState(CurrRM.OutList[21], LRM.relay22, true);
                                    if (CurrRM.OutList.Count > 22)
                                        CalcNewState(CurrRM.OutList[22], LRM.relay23, true);
                                    if (CurrRM.OutList.Count > 23)
                                        CalcNewState(CurrRM.OutList[23], LRM.relay24, true);
                                    if (CurrRM.OutList.Count > 24)
                                        CalcNewState(CurrRM.OutList[24], LRM.relay25, true);
                                    if (CurrRM.OutList.Count > 25)
                                        CalcNewState(CurrRM.OutList[25], LRM.relay26, true);
                                    if (CurrRM.OutList.Count > 26)
                                        CalcNewState(CurrRM.OutList[26], LRM.relay27, true);
                                    if (CurrRM.OutList.Count > 27)
                                        CalcNewState(CurrRM.OutList[27], LRM.relay28, true);
                                    if (CurrRM.OutList.Count > 28)
                                        CalcNewState(CurrRM.OutList[28], LRM.relay29, true);
                                    if (CurrRM.OutList.Count > 29)
                                        CalcNewState(CurrRM.OutList[29], LRM.relay30, true);
                                    if (CurrRM.OutList.Count > 30)
                                        CalcNewState(CurrRM.OutList[30], LRM.relay31, true);
                                    if (CurrRM.OutList.Count > 31)
                                        CalcNewState(CurrRM.OutList[31], LRM.relay32, true);
                                }
                                finally
                                {
                                    CurrRM.IsKnownState = true;
                                    if (CurrRM.In1 != null)
                                        CurrRM.In1.IsKnownState = true;
                                    if (CurrRM.In2 != null)
                                        CurrRM.In2.IsKnownState = true;
                                    foreach (TOut LOut in CurrRM.OutList)
                                        LOut.IsKnownState = true;
                                }
                            }
                        }
                    }
                }
                // сначала передаем команду для анализа периметров по всем устройствам
                // могло что-то измениться, а если дальше будут event об изменениях периметра, то все на местах
                FPerimeterList.Analyze(0, -1);
                // посылаем событие SDK, что можно собирать конфигурацию
                // это нужно сделать после получения состояний объектов, чтобы они попали в конфиг
                if (FNewConfigToConfigurator == "")
                    OnEvent(SDKSDN, TMessages.AllStatesUpdated);
            }
            catch (Exception ex)
            {
                // With logging on, parse errors are logged together with the raw text; entries
                // processed before the failure keep their updates. AllStatesUpdated is raised only
                // while no configurator text is cached, so after a successful SetConfigFromDevice
                // it stays silent until Reload or an empty config clears the cache.
                if (FExchange != null && FExchange.IsLogging)
                    THelpers.ToLog("Ошибка парсинга состояний (" + ex.Message + "): " + AStates, FSDKIP);
            }
        }

        /// <summary>
        /// Разбор TCP-сообщений, полученных от устройств в формате JSON (TTCPJSONChangesRoot)
        /// </summary>
        /// <param name="AStates">Полученная строка данных</param>
        public void ParseTCPStates(string AStates)
        {
            // Change messages are dropped when there is no exchange or it does not request TCP
            // data. Each change resolves its object through GetDeviceFromJSON with the change
            // code, so the same item and child address can mean an input or an output.
            if (FExchange == null) return;
            // если не требуется анализ данных, то выход
            if (!FExchange.IsNeedTCPData) return;
            try
            {
                TTCPJSONChangesRoot root = JsonConvert.DeserializeObject<TTCPJSONChangesRoot>(AStates);
                // A change set applies to the single segment named in the message. If that segment
                // is not found, the whole set is dropped and, with logging on, logged.
                TSegment CurrSeg = FSegmentList.GetSegmentByAddr(root.segment);
                if (CurrSeg != null)
                    foreach (TTCPJSONChangesState LChange in root.changes)
                    {
                        TCommonObj LObj = GetDeviceFromJSON(CurrSeg, LChange.item_type, LChange.item_addr, LChange.changed, LChange.child_addr);
                        if (LObj != null)
                            switch (LChange.changed)
                            {
                                // Codes 1 to 5 carry a state ID for CalcNewState, and only code 4
                                // reads it in the relay meaning, which fits GetDeviceFromJSON
                                // returning outputs for code 4. A false result means the ID was
                                // unknown; with logging on, it is logged by CalcNewState and again
                                // here with the whole change.
                                case 1:
                                case 2:
                                case 3:
                                case 4:
                                case 5:
                                    if (!CalcNewState(LObj, LChange.data, LChange.changed == 4))
                                        if (FExchange.IsLogging)
                                            THelpers.ToLog("Неизвестный статус: " + JsonConvert.SerializeObject(LChange), FSDKIP);
                                    break;
                                // Code 10 carries an error bit mask. Unlike the full poll, the
                                // stored flags are not cleared first, so only bits that differ
                                // from the last stored mask send messages.
                                case 10:
                                    CalcNewErrors(LObj, LChange.data, JsonConvert.SerializeObject(LChange));
                                    break;
                                default:
                                    if (FExchange.IsLogging)
                                        THelpers.ToLog("Неизвестный статус: " + JsonConvert.SerializeObject(LChange), FSDKIP);
                                    break;
                            }
                        else
                            if (FExchange.IsLogging)
                            THelpers.ToLog("Не найден объект: " + JsonConvert.SerializeObject(LChange), FSDKIP);
                    }
                else
                    if (FExchange.IsLogging)
                    THelpers.ToLog($"ParseTCPStates: не найден сегмент с адресом {root.segment}", FSDKIP);
            }
            catch (Exception ex)
            {
                // The catch also covers deserialization. With logging on it records the error text
                // but not the message.
                if (FExchange.IsLogging)
                    THelpers.ToLog(TLogMessage.TCPDataError + ex.Message, FSDKIP);
            }
        }

        /// <summary>
        /// Разбор TCP-сообщений, полученных от устройств в формате JSON (TTCPJSONNotify)
        /// </summary>
        /// <param name="AMessage">Полученная строка данных</param>
        public void ParseTCPMessages(string AMessage)
        {
            // Notifications are ignored unless the exchange requests TCP data. A message that
            // starts with two opening braces loses the first one, so {{...} is parsed as {...}.
            if (!FExchange.IsNeedTCPData) return;
            // исправляем недостатки прошивки СКС
            if (AMessage[0] == '{' && AMessage[1] == '{')
                AMessage = AMessage.Substring(1);
            try
            {
                TTCPJSONNotify root = JsonConvert.DeserializeObject<TTCPJSONNotify>(AMessage);
                TSegment CurrSeg = FSegmentList.GetSegmentByAddr(root.segment);
                // Each notify code maps to a fixed message ID. Codes 101, 104 to 111 and 212 go to
                // SendControllerMesFromJSON with the raw item type and address and the segment,
                // which may be null. Codes 102, 103 and 210 need item type Segment and a found
                // segment. Codes 201 to 203 need item type SDK and are raised on the SDK device.
                switch (root.notify_code)
                {
                    case 101:// отключение
                        THelpers.SendControllerMesFromJSON(this, CurrSeg, root.item_type, root.item_addr, 53);
                        break;
                    case 102:// ошибка адреса
                        if (root.item_type == TSDKDevTypes.Segment && CurrSeg != null)
                            OnEvent(CurrSeg.SDN, 54);
                        break;
                    case 103:// восстановление адреса
                        if (root.item_type == TSDKDevTypes.Segment && CurrSeg != null)
                            OnEvent(CurrSeg.SDN, 55);
                        break;
                    case 104:// выход в активное состояние
                        THelpers.SendControllerMesFromJSON(this, CurrSeg, root.item_type, root.item_addr, 56);
                        break;
                    case 105:// выход в пассивное состояние
                        THelpers.SendControllerMesFromJSON(this, CurrSeg, root.item_type, root.item_addr, 57);
                        break;
                    case 106:// перегрузка Out1
                        THelpers.SendControllerMesFromJSON(this, CurrSeg, root.item_type, root.item_addr, 58);
                        break;
                    case 107:// перегрузка Out2
                        THelpers.SendControllerMesFromJSON(this, CurrSeg, root.item_type, root.item_addr, 59);
                        break;
                    case 108:// восстановление Out1
                        THelpers.SendControllerMesFromJSON(this, CurrSeg, root.item_type, root.item_addr, 60);
                        break;
                    case 109:// восстановление Out2
                        THelpers.SendControllerMesFromJSON(this, CurrSeg, root.item_type, root.item_addr, 61);
                        break;
                    case 110:// перегрузка драйвера
                        THelpers.SendControllerMesFromJSON(this, CurrSeg, root.item_type, root.item_addr, 62);
                        break;
                    case 111:// восстановление драйвера
                        THelpers.SendControllerMesFromJSON(this, CurrSeg, root.item_type, root.item_addr, 63);
                        break;
                    // A violation reaches a sensor by address for both sensor types, or an MV
                    // input chosen by child_addr 1 or 2. An MV with child 0, an unknown address or
                    // any other item type raises nothing.
                    case 120:// нарушение
                        if (CurrSeg == null)
                            return;
                        switch (root.item_type)
                        {
                            case TSDKDevTypes.DD_IK: // ИО
                            case TSDKDevTypes.DD: // ДД-А / ДИ-А
                                TSensor CurrSensor = CurrSeg.SensorList.GetSensorByAddr((int)root.item_addr);
                                if (CurrSensor != null)
                                    OnEvent(CurrSensor.SDN, 64);
                                break;
                            case TSDKDevTypes.MV: // МВ
                                TMV CurrMV = CurrSeg.MVList.GetMVByAddr((int)root.item_addr);
                                if (CurrMV == null)
                                    return;
                                else if (root.child_addr == 1 && CurrMV.In1 != null)
                                    OnEvent(CurrMV.In1.SDN, 64);
                                else if (root.child_addr == 2 && CurrMV.In2 != null)
                                    OnEvent(CurrMV.In2.SDN, 64);
                                break;
                        }
                        break;
                    case 201: // антивандальная защита вскрыта
                        if (root.item_type == TSDKDevTypes.SDK)
                            OnEvent(SDKSDN, 65);
                        break;
                    case 202: // антивандальная защита закрыта
                        if (root.item_type == TSDKDevTypes.SDK)
                            OnEvent(SDKSDN, 66);
                        break;
                    case 203: // неисправность антивандальной защиты
                        if (root.item_type == TSDKDevTypes.SDK)
                            OnEvent(SDKSDN, 67);
                        break;
                    case 210: // сработал ИК
                        if (root.item_type != TSDKDevTypes.Segment || CurrSeg == null)
                            return;
                        OnEvent(CurrSeg.SDN, 68);
                        break;
                    // Codes 210, 211 and 212 all send message 68. Code 211 can target a controller
                    // through the helper, or an MV, or one of its inputs.
                    case 211: // неисправность ИК
                        if (CurrSeg == null)
                            return;
                        switch (root.item_type)
                        {
                            case TSDKDevTypes.LK:// контроллер
                                THelpers.SendControllerMesFromJSON(this, CurrSeg, root.item_type, root.item_addr, 68);
                                break;
                            case TSDKDevTypes.MV:// ИО
                                TMV CurrMV = CurrSeg.MVList.GetMVByAddr((int)root.item_addr);
                                if (CurrMV == null) break;
                                // Here child_addr 0 addresses the MV itself, unlike code 120,
                                // where it raises nothing.
                                if (root.child_addr == 0)
                                    OnEvent(CurrMV.SDN, 68);
                                else if (root.child_addr == 1 && CurrMV.In1 != null)
                                    OnEvent(CurrMV.In1.SDN, 68);
                                else if (root.child_addr == 2 && CurrMV.In2 != null)
                                    OnEvent(CurrMV.In2.SDN, 68);
                                break;
                        }
                        break;
                    case 212: // норма сработки ИК
                        THelpers.SendControllerMesFromJSON(this, CurrSeg, root.item_type, root.item_addr, 68);
                        break;
                    default:
                        // With logging on, unknown codes are logged with the full message text.
                        if (FExchange.IsLogging)
                            THelpers.ToLog("Неизвестное событие по TCP: " + AMessage, FSDKIP);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failed parse or lookup is swallowed here and, as in ParseTCPStates, only
                // logged.
                if (FExchange.IsLogging)
                    THelpers.ToLog(TLogMessage.TCPDataError + ex.Message, FSDKIP);
            }
        }

        /// <summary>
        /// Получить объект на основе сообщения JSON
        /// </summary>
        /// <param name="ASegment">Сегмент</param>
        /// <param name="AItemType">Тип устройства</param>
        /// <param name="AItemAddr">Адрес устройства</param>
        /// <param name="AChanged">Код изменения</param>
        /// <param name="AChildAddr">Дочерний адрес</param>
        private TCommonObj GetDeviceFromJSON(TSegment ASegment, int AItemType, long AItemAddr, int AChanged, int AChildAddr)
        {
            // Returns the object a TCP change refers to, or null. For several types an unmatched
            // child address falls back to the parent held in LObj. For example, an MV with child 3
            // and a change other than 4 returns the MV, and a controller with child 0 returns the
            // controller.
            TCommonObj LObj = null;
            switch (AItemType)
            {
                // Item addresses arrive as long. MV, sensor and KZ lookups take an int cast, while
                // controllers and relay modules are found by converting the same long to IP text.
                case TSDKDevTypes.MV:// МВ
                    LObj = ASegment.MVList.GetMVByAddr((int)AItemAddr);
                    if (AChildAddr > 0)
                    {
                        // Change code 4 selects the MV's single output whatever the child number;
                        // otherwise child 1 and 2 select the inputs.
                        if (AChanged == 4)
                            return (LObj as TMV)?.Out;
                        else if (AChildAddr == 1) return (LObj as TMV)?.In1;
                        else if (AChildAddr == 2) return (LObj as TMV)?.In2;
                    }
                    break;
                case TSDKDevTypes.DD_IK: // ИО
                case TSDKDevTypes.DD: // ДД
                    return ASegment.SensorList.GetSensorByAddr((int)AItemAddr);
                case TSDKDevTypes.KZ:// КЗ
                    return ASegment.KZList.GetKZByAddr((int)AItemAddr);
                case TSDKDevTypes.LK:// контроллер
                    // For a controller, child 1 or 2 selects the matching input, or the output
                    // with the same number when the change code is 4.
                    if (ASegment.MasterController.IP == THelpers.GetStringIPFromLong(AItemAddr))
                        LObj = ASegment.MasterController;
                    else if (ASegment.SlaveController?.IP == THelpers.GetStringIPFromLong(AItemAddr))
                        LObj = ASegment.SlaveController;
                    if (LObj != null)
                    {
                        switch (AChildAddr)
                        {
                            case 1:// Вход 1
                                if (AChanged == 4)
                                    return (LObj as TController).Out1;
                                return (LObj as TController).In1;
                            case 2:// Вход 2
                                if (AChanged == 4)
                                    return (LObj as TController).Out2;
                                return (LObj as TController).In2;
                        }
                    }
                    break;
                // An output item is looked for on a controller by IP first, then on a relay module
                // by IP (an OutList lookup by child address), then on an MV by the int address. A
                // controller match with a child other than 1 or 2 returns the controller itself.
                case TSDKDevTypes.Out:// СУВ
                    // контроллер
                    if (ASegment.MasterController.IP == THelpers.GetStringIPFromLong(AItemAddr))
                        LObj = ASegment.MasterController;
                    else if (ASegment.SlaveController?.IP == THelpers.GetStringIPFromLong(AItemAddr))
                        LObj = ASegment.SlaveController;
                    if (LObj != null)
                    {
                        switch (AChildAddr)
                        {
                            case 1:// Выход 1
                                return (LObj as TController).Out1;
                            case 2:// Выход 2
                                return (LObj as TController).Out2;
                        }
                    }
                    else
                    {
                        // РМ
                        LObj = ASegment.RMList.GetRMByIPAddr(THelpers.GetStringIPFromLong(AItemAddr));
                        if (LObj != null)
                            return (LObj as TRM).OutList.GetOutByAddr(AChildAddr);
                        else
                        {
                            // ИО
                            TMV LMV = ASegment.MVList.GetMVByAddr((int)AItemAddr);
                            if (LMV != null)
                                return LMV.Out;
                        }
                    }
                    break;
                // Inputs are looked for in the same order. Once a controller or relay module
                // matches, a child other than 1 or 2 yields null rather than the parent, whereas
                // an MV match with such a child returns the MV.
                case TSDKDevTypes.In:// Вход
                    // контроллер
                    if (ASegment.MasterController.IP == THelpers.GetStringIPFromLong(AItemAddr))
                        LObj = ASegment.MasterController;
                    else if (ASegment.SlaveController?.IP == THelpers.GetStringIPFromLong(AItemAddr))
                        LObj = ASegment.SlaveController;
                    if (LObj != null)
                    {
                        switch (AChildAddr)
                        {
                            case 1:// Вход 1
                                return (LObj as TController).In1;
                            case 2:// Вход 2
                                return (LObj as TController).In2;
                        }
                        return null;
                    }
                    // РМ
                    LObj = ASegment.RMList.GetRMByIPAddr(THelpers.GetStringIPFromLong(AItemAddr));
                    if (LObj != null)
                    {
                        switch (AChildAddr)
                        {
                            case 1:// Вход 1
                                return (LObj as TRM)?.In1;
                            case 2:// Вход 2
                                return (LObj as TRM)?.In2;
                        }
                        return null;
                    }
                    // ИО
                    LObj = ASegment.MVList.GetMVByAddr((int)AItemAddr);
                    if (LObj != null)
                    {
                        switch (AChildAddr)
                        {
                            case 1:// Вход 1
                                return (LObj as TMV)?.In1;
                            case 2:// Вход 2
                                return (LObj as TMV)?.In2;
                        }
                    }
                    break;
                // For a relay module, child 0 is the module itself and code 4 selects an output by
                // child address. Otherwise child 1 is In1 and every other child value is In2.
                case TSDKDevTypes.RM:// РМ
                    TRM CurrRM = ASegment.RMList.GetRMByIPAddr(THelpers.GetStringIPFromLong(AItemAddr));
                    if (CurrRM == null)
                        return null;
                    if (AChildAddr == 0)
                        return CurrRM;
                    else if (AChanged == 4)
                        return CurrRM.OutList.GetOutByAddr(AChildAddr);
                    else if (AChildAddr == 1)
                        return CurrRM.In1;
                    else
                        return CurrRM.In2;
                // Unknown item types give null, and ParseTCPStates then logs the change as an
                // object not found.
                default:
                    break;
            }
            return LObj;
        }

        /// <summary>
        /// Помещает новое состояние в необходимый список
        /// </summary>
        /// <param name="AObj">Устройство</param>
        /// <param name="ADataID">ID из сообщения</param>
        /// <param name="AIsRelay">True - если необходимо рассчитать состояние реле</param>
        private bool CalcNewState(TCommonObj AObj, int ADataID, bool AIsRelay = false)
        {
            // Maps an SDK data ID to a message and state pair for SendNewState. It returns false
            // only for unknown IDs, which are logged and leave the offline flag unchanged. IDs 0
            // and 2 send their offline message once: for the sequence 0, 0, 2, 1, message 1 goes
            // out for the first 0, nothing for the next two, and message 40 for the 1, which also
            // clears the flag.
            switch (ADataID)
            {
                case 0:// отсуствие связи
                    if (!AObj.IsOfflineMesSended)
                        SendNewState(AObj, 1, 5);
                    AObj.IsOfflineMesSended = true;
                    break;
                case 1:// связь установлена
                    SendNewState(AObj, 40, 5);
                    break;
                case 2:// короткое замыкание
                    if (!AObj.IsOfflineMesSended)
                        SendNewState(AObj, 1, 5);
                    AObj.IsOfflineMesSended = true;
                    break;
                case 3:// включен ИО
                    SendNewState(AObj, 2, 34);
                    break;
                case 10:// взят под охрану
                    SendNewState(AObj, 39, 3);
                    break;
                case 15:// снят с охраны
                    // The exact type name is compared, so ArmState changes only for objects whose
                    // runtime type is TSensor. ID 15 marks them unarmed, and ID 20 without the
                    // relay meaning marks them armed.
                    if (AObj.GetType().Name == "TSensor")
                        (AObj as TSensor).ArmState = TArmState.UnArmed;
                    SendNewState(AObj, 28, 1);
                    break;
                case 20:// замкнут
                    // With AIsRelay, IDs 20 and 21 send 33/1 and 32/34; without it, the same IDs
                    // send 29/34 and 24/4.
                    if (AIsRelay)
                        SendNewState(AObj, 33, 1);
                    else
                    {
                        if (AObj.GetType().Name == "TSensor")
                            (AObj as TSensor).ArmState = TArmState.Armed;
                        SendNewState(AObj, 29, 34);
                    }
                    break;
                case 21:// в неисходном состоянии
                    if (AIsRelay)
                        SendNewState(AObj, 32, 34);
                    else
                        SendNewState(AObj, 24, 4);
                    break;
                case 22:// в режиме тревоги
                    SendNewState(AObj, 21, 4);
                    break;
                case 23:// обрыв шлейфа
                    SendNewState(AObj, 6, 5);
                    break;
                case 24:// в неисходном состоянии
                    SendNewState(AObj, 21, 4);
                    break;
                case 26:// перегрузка
                    SendNewState(AObj, 22, 4);
                    break;
                case 27:// сторожевой пост тревога сработала
                    SendNewState(AObj, 23, 4);
                    break;
                case 28:// микропереключатель закрыт
                    SendNewState(AObj, 47, 48);
                    break;
                case 31:// нарушение шлейфа
                    SendNewState(AObj, 37, 5);
                    break;
                case 32:// кз шлейфа
                    SendNewState(AObj, 20, 5);
                    break;
                case 33:// выключен
                    SendNewState(AObj, 69, 1);
                    break;
                case 34:// включен
                    SendNewState(AObj, 70, 34);
                    break;
                case 41:// группа снята
                    SendNewState(AObj, 41, 1);
                    break;
                case 42:// группа взята
                    SendNewState(AObj, 42, 1);
                    break;
                case 43:// нарушение группы
                    SendNewState(AObj, 43, 34);
                    break;
                default:
                    if (FExchange != null && FExchange.IsLogging)
                        THelpers.ToLog($"Неизвестное состояние: Change.Data={ADataID}", FSDKIP);
                    return false;
            }
            // флаг, что был отлавлен Connect (ID=0,2) должен сбрасываться при оотсутствии данных в обычном состоянии или при других состояниях
            switch (ADataID)
            {
                // Every recognised ID other than 0 and 2 clears the flag, so the next loss of
                // connection is reported again.
                case 0:
                case 2:
                    break;
                default:
                    AObj.IsOfflineMesSended = false;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Помещает новое состояние ошибок в необходимый список
        /// </summary>
        /// <param name="AObj">Устройство</param>
        /// <param name="AID">Полученная битовая маска ошибок</param>
        /// <param name="AChangeSerialized">Сериализированная строка, что пришла от устройства, для логирования</param>
        private void CalcNewErrors(TCommonObj AObj, int AID, string AChangeSerialized)
        {
            // Each bit is reported only when it differs from its stored flag: a failure message
            // with state 5 when it is set, a recovery message with state 1 when it is cleared.
            // Afterwards the flags are replaced by the new bits. Controllers check bits 0 to 8,
            // every other object bits 0 to 4. For example, a sensor with all flags false and mask
            // 2 sends message 6; a following mask 0 sends message 14.
            if (AObj is TController)
            {
                // ошибка ОЗУ
                if ((AID & 1) == 1 != AObj.Errors[0])
                {
                    // Operator precedence makes the condition ((AID & 1) == 1) != Errors[0], which
                    // is true when the bit has changed since it was stored.
                    if ((AID & 1) == 1)
                        SendNewState(AObj, 4, 5);
                    else
                        SendNewState(AObj, 5, 1);
                }
                // ошибка FLASH-памяти
                if (((AID >> 1) & 1) == 1 != AObj.Errors[1])
                {
                    if (((AID >> 1) & 1) == 1)
                        SendNewState(AObj, 37, 5);
                    else
                        SendNewState(AObj, 43, 1);
                }
                // ошибка Watchdog
                if (((AID >> 2) & 1) == 1 != AObj.Errors[2])
                {
                    if (((AID >> 2) & 1) == 1)
                        SendNewState(AObj, 35, 5);
                    else
                        SendNewState(AObj, 44, 1);
                }
                // ошибка ком. шины
                if (((AID >> 3) & 1) == 1 != AObj.Errors[3])
                {
                    if (((AID >> 3) & 1) == 1)
                        SendNewState(AObj, 9, 5);
                    else
                        SendNewState(AObj, 14, 1);
                }
                // ошибка COM-порта
                if (((AID >> 4) & 1) == 1 != AObj.Errors[4])
                {
                    if (((AID >> 4) & 1) == 1)
                        SendNewState(AObj, 10, 5);
                    else
                        SendNewState(AObj, 46, 1);
                }
                // ошибка flash-памяти
                if (((AID >> 5) & 1) == 1 != AObj.Errors[5])
                {
                    // Bits 5 and 6 share the same failure and recovery pair (36 and 45). Bits 5 to
                    // 8 also log the serialized change when set and logging is on.
                    if (((AID >> 5) & 1) == 1)
                    {
                        SendNewState(AObj, 36, 5);
                        if (FExchange != null && FExchange.IsLogging)
                            THelpers.ToLog($"{AObj.Name}, адрес {AObj.Addr}: ошибка флеш-памяти: {AChangeSerialized}", FSDKIP);
                    }
                    else
                        SendNewState(AObj, 45, 1);
                }
                // ошибка данных flash-памяти
                if (((AID >> 6) & 1) == 1 != AObj.Errors[6])
                {
                    if (((AID >> 6) & 1) == 1)
                    {
                        SendNewState(AObj, 36, 5);
                        if (FExchange != null && FExchange.IsLogging)
                            THelpers.ToLog($"{AObj.Name}, адрес {AObj.Addr}: ошибка данных во флеш-памяти: {AChangeSerialized}", FSDKIP);
                    }
                    else
                        SendNewState(AObj, 45, 1);
                }
                // не норма напряжения источника питания
                if (((AID >> 7) & 1) == 1 != AObj.Errors[7])
                {
                    if (((AID >> 7) & 1) == 1)
                    {
                        SendNewState(AObj, 48, 5);
                        if (FExchange != null && FExchange.IsLogging)
                            THelpers.ToLog($"{AObj.Name}, адрес {AObj.Addr}: не норма напряжения источника питания: {AChangeSerialized}", FSDKIP);
                    }
                    else
                        SendNewState(AObj, 49, 1);
                }
                // не норма напряжения батареи
                if (((AID >> 8) & 1) == 1 != AObj.Errors[8])
                {
                    if (((AID >> 8) & 1) == 1)
                    {
                        SendNewState(AObj, 50, 5);
                        if (FExchange != null && FExchange.IsLogging)
                            THelpers.ToLog($"{AObj.Name}, адрес {AObj.Addr}: не норма напряжения батареи: {AChangeSerialized}", FSDKIP);
                    }
                    else
                        SendNewState(AObj, 51, 1);
                }
                // формируем новый массив ошибок
                for (int nn = 0; nn < AObj.Errors.Length; nn++)
                    AObj.Errors[nn] = ((AID >> nn) & 1) == 1;
            }
            else
            {
                // ошибка ОЗУ
                if ((AID & 1) == 1 != AObj.Errors[0])
                {
                    // For non-controllers, bits 0 and 1 share recovery message 14, so clearing
                    // either bit sends the same message.
                    if ((AID & 1) == 1)
                        SendNewState(AObj, 9, 5);
                    else
                        SendNewState(AObj, 14, 1);
                }
                // общая ошибка модуля
                if (((AID >> 1) & 1) == 1 != AObj.Errors[1])
                {
                    if (((AID >> 1) & 1) == 1)
                    {
                        SendNewState(AObj, 6, 5);
                        if (FExchange != null && FExchange.IsLogging)
                            THelpers.ToLog($"{AObj.Name}, адрес {AObj.Addr}: общая ошибка, выявленная микропрограммой модуля: {AChangeSerialized}", FSDKIP);
                    }
                    else
                        SendNewState(AObj, 14, 1);
                }
                // нарушение характеристик СОВЗ
                if (((AID >> 2) & 1) == 1 != AObj.Errors[2])
                {
                    if (((AID >> 2) & 1) == 1)
                    {
                        SendNewState(AObj, 8, 5);
                        if (FExchange != null && FExchange.IsLogging)
                            THelpers.ToLog($"{AObj.Name}, адрес {AObj.Addr}: ошибка акселерометра: {AChangeSerialized}", FSDKIP);
                    }
                    else
                        SendNewState(AObj, 16, 1);
                }
                // нарушение ИК
                if (((AID >> 3) & 1) == 1 != AObj.Errors[3])
                {
                    if (((AID >> 3) & 1) == 1)
                    {
                        SendNewState(AObj, 7, 5);
                        if (FExchange != null && FExchange.IsLogging)
                            THelpers.ToLog($"{AObj.Name}, адрес {AObj.Addr}: ошибка ИК-приемника: {AChangeSerialized}", FSDKIP);
                    }
                    else
                        SendNewState(AObj, 15, 1);
                }
                // нарушение МКЗ
                if (((AID >> 4) & 1) == 1 != AObj.Errors[4])
                {
                    if (((AID >> 4) & 1) == 1)
                    {
                        SendNewState(AObj, 37, 5);
                        if (FExchange != null && FExchange.IsLogging)
                            THelpers.ToLog($"{AObj.Name}, адрес {AObj.Addr}: ошибка участка линии, подключенного к МКЗ: {AChangeSerialized}", FSDKIP);
                    }
                    else
                        SendNewState(AObj, 43, 1);
                }
                // формируем новый массив ошибок
                for (int nn = 0; nn < AObj.Errors.Length; nn++)
                    AObj.Errors[nn] = ((AID >> nn) & 1) == 1;
            }
        }

        /// <summary>
        /// Отправка в логику нового состояния в Бастион по известным признакам
        /// т.к. состояние может не успеть считаться (ошибка связи и пр.) - отправляем состояние в ядро
        /// </summary>
        /// <param name="AObj">Устройство</param>
        /// <param name="AMes">Сообщение для логики</param>
        /// <param name="AState">Состояние устройства</param>
        private void SendNewState(TCommonObj AObj, int AMes, int AState)
        {
            // A message ID of -1 sets the state here, and the checks below still run with that ID.
            if (AMes == -1)
            {
                OnState(AObj.SDN, AState);
            }
            // если еще не формировали состояние или еще не было события по устройству
            // то в логику (рассчитывающую состояние объектов 'в норме' и др.) нельзя посылать обычные сообщения типа связи, выход в норму, тревога и т.д.
            // можно посылать только сообщения об искробезопасности и других критических параметрах
            // иначе приходит событие связи с возможно выключенным объектом (от синхронизации, когда нет доверия к отдельному объекту)
            if (AObj.IsKnownState || AObj.GetType().Name == "TController")
            {
                // Objects with a known state, and controllers matched by exact type name, always
                // produce an event. Sensor events are also passed to the perimeter list with the
                // sensor SDN and message ID.
                OnEvent(AObj.SDN, AMes);
                if (AObj is TSensor)
                    FPerimeterList.Analyze(AObj.SDN, AMes);
            }
            else
            {
                // While the state is not yet known, only messages that IsImportantMessage accepts
                // become events, and the rest just set the core state. A full poll therefore
                // updates states without raising ordinary events.
                if (THelpers.IsImportantMessage(AMes))
                {
                    OnEvent(AObj.SDN, AMes);
                    if (AObj is TSensor)
                        FPerimeterList.Analyze(AObj.SDN, AMes);
                }
                else
                    OnState(AObj.SDN, AState);
            }
        }

        /// <summary>
        /// Сохраняет какие-либо данные драйвера в Базе данных Бастиона
        /// </summary>
        /// <param name="AValue">Значение для сохранения</param>
        /// <param name="AName">Имя параметра в PersistentState</param>
        /// <param name="AIsSpecificParam">True, если необходимо сохранить данные в параметры объекта. False, если необходимо сохранить данные, не связанные с устройством</param>
        public void SaveSDKDataToDB(string AName, string AValue, bool AIsSpecificParam)
        {
            // Writes go to the SDK device found by SDKSDN, either into its specific parameters or
            // into its persistent state. A missing device or a failed write is logged only when an
            // exchange exists and has logging on.
            IBSubDevice LDevice = OwnerClass.Core.DeviceManager.GetSubDeviceBySdn(SDKSDN);
            if (LDevice != null)
                try
                {
                    if (AIsSpecificParam)
                        (LDevice.SpecificParams as IBSpecificParams).WriteStr(AName, AValue);
                    else
                        ((LDevice as IBSubDeviceExtendedState).PersistentState as IBSpecificParams).WriteStr(AName, AValue);
                }
                catch (Exception ex)
                {
                    if (FExchange != null && FExchange.IsLogging)
                        THelpers.ToLog("Ошибка записи SDK-параметра '" + AName + "' в БД: " + ex.Message, FSDKIP);
                }
            else
                if (FExchange != null && FExchange.IsLogging)
                THelpers.ToLog("Не найден элемент SDK", FSDKIP);
        }

        /// <summary>
        /// Рекурсивное пребразование из формата прибора в формат общего конфигуратора
        /// </summary>
        /// <param name="ASource">XML-элемент источника</param>
        /// <param name="ADest">XML-элемент назначения</param>
        /// <param name="AInBuffer">Буфер для входов</param>
        /// <param name="AOutBuffer">Буфер для выходов</param>
        private void RecursiveTransformation(XElement ASource, XElement ADest, XElement AInBuffer = null, XElement AOutBuffer = null)
        {
            // Walks the device XML one level per call and builds a configurator Node for each
            // child. Children without an Addr attribute get a running address that counts only
            // such children, so children A, B (Addr 7) and C get addresses 1, 7 and 2. An Addr
            // that int.Parse rejects throws to SetConfigFromDevice, which then discards the whole
            // result.
            int LAddress = 1;
            foreach (XElement LChild in ASource.Elements())
            {
                // The device type comes from the element name through GetDevTypeByNodeName; the
                // element name also decides input and output grouping below.
                int LDType = THelpers.GetDevTypeByNodeName(LChild.Name.ToString());
                int LAddr = LAddress;
                if (LChild.Attribute("Addr") != null)
                    LAddr = int.Parse(LChild.Attribute("Addr").Value);
                else
                    LAddress++;
                // имя
                XAttribute LName = null;
                // A missing Name leaves LName null, which the XElement constructor ignores, so the
                // node then has no Name attribute and no Name parameter.
                if (LChild.Attribute("Name") != null)
                    LName = new XAttribute("Name", LChild.Attribute("Name").Value);
                // The node gets DevType and Address attributes, plus Name when present. The Params
                // child added below repeats this data as parameters for the configurator.
                XElement NewNode = new XElement("Node", new XAttribute("DevType", LDType), new XAttribute("Address", LAddr), LName);
                XElement LParams = new XElement("Params");
                // Every node repeats its address as an Address parameter; further parameters
                // depend on the device type.
                LParams.Add(new XElement("Param", new XAttribute("ID", "Address"), LAddr));
                // особенности:
                if (LDType == TBastionDevTypes.tpCU)
                {
                    // РМ
                    if (LChild.Attribute("IPAddr") != null)
                        LParams.Add(new XElement("Param", new XAttribute("ID", "IPAddress"), LChild.Attribute("IPAddr").Value));
                    // Controller-type nodes also map IPAddr to IPAddress and LineAddr to COMAddr,
                    // the names Reload reads back. MasterSlave is Основной only when the Master
                    // attribute is exactly the text true; a missing or different value gives
                    // Резервный.
                    if (LChild.Attribute("LineAddr") != null)
                        LParams.Add(new XElement("Param", new XAttribute("ID", "COMAddr"), LChild.Attribute("LineAddr").Value));
                    // Основной/Резервный
                    if (LChild.Attribute("Master")?.Value == "true")
                        LParams.Add(new XElement("Param", new XAttribute("ID", "MasterSlave"), "Основной"));
                    else
                        LParams.Add(new XElement("Param", new XAttribute("ID", "MasterSlave"), "Резервный"));
                }
                // The buffers are reset on reaching a controller or monitor module, so its inputs
                // and outputs start new groups instead of joining an earlier sibling's. Because
                // the buffers are plain parameters, this reset and any group created below affect
                // only later siblings in this loop and the calls made from it.
                if (LDType == TBastionDevTypes.tpCU || LDType == TBastionDevTypes.tpMonitorModule)
                {
                    // обнуляем буфер
                    AInBuffer = null;
                    AOutBuffer = null;
                }
                // ДД-А / ДИ-А
                if (LDType == TBastionDevTypes.tpAlarmInput && LChild.Attribute("ItemType") != null)
                {
                    // ItemType 3 is written as ДИ-А and any other value as ДД-А; Reload turns ДИ-А
                    // into DD_IK and everything else into DD.
                    string LType = "ДД-А";
                    if (LChild.Attribute("ItemType").Value == "3")
                        LType = "ДИ-А";
                    LParams.Add(new XElement("Param", new XAttribute("ID", "Type"), LType));
                }
                // отображаемое имя
                if (LName != null)
                    LParams.Add(new XElement("Param", new XAttribute("ID", "Name"), LName.Value));
                // серийник
                if (LChild.Attribute("SerialNo") != null)
                    LParams.Add(new XElement("Param", new XAttribute("ID", "Serial"), LChild.Attribute("SerialNo").Value));
                // The serial number goes into the Serial parameter that Reload reads for sensors,
                // MV and KZ modules.
                NewNode.Add(LParams);
                // вход или выход - записываем в специальные буфера, к ним привязываются все последующие дочерние элементы
                XElement LBuffer = null;
                // входы
                if (LChild.Name == "Input")
                {
                    // Inputs directly under a Controller, IOModule or RelayModule element are
                    // grouped. The first one creates a group Входы at address 1, wraps the input
                    // node and takes its place in the result; later inputs are appended to that
                    // group. Inputs under other parents stay plain nodes.
                    switch (ASource.Name.ToString())
                    {
                        case "Controller":
                            if (AInBuffer == null)
                            {
                                LBuffer = new XElement("Node", new XAttribute("DevType", TBastionDevTypes.tpGroup), new XAttribute("Address", 1), new XAttribute("Name", "Входы"));
                                AInBuffer = LBuffer;
                                LBuffer.Add(NewNode);
                                NewNode = LBuffer;
                            }
                            else
                            {
                                // добавляем дочерний элемент к буферу
                                AInBuffer.Add(NewNode);
                                NewNode = LBuffer;
                            }
                            break;
                        case "IOModule":
                            if (AInBuffer == null)
                            {
                                LBuffer = new XElement("Node", new XAttribute("DevType", TBastionDevTypes.tpGroup), new XAttribute("Address", 1), new XAttribute("Name", "Входы"));
                                LBuffer.Add(NewNode);
                                AInBuffer = LBuffer;
                                NewNode = LBuffer;
                            }
                            else
                            {
                                // добавляем дочерний элемент к буферу
                                AInBuffer.Add(NewNode);
                                NewNode = LBuffer;
                            }
                            break;
                        case "RelayModule":
                            if (AInBuffer == null)
                            {
                                LBuffer = new XElement("Node", new XAttribute("DevType", TBastionDevTypes.tpGroup), new XAttribute("Address", 1), new XAttribute("Name", "Входы"));
                                LBuffer.Add(NewNode);
                                AInBuffer = LBuffer;
                                NewNode = LBuffer;
                            }
                            else
                            {
                                // добавляем дочерний элемент к буферу
                                AInBuffer.Add(NewNode);
                                NewNode = LBuffer;
                            }
                            break;
                    }
                }
                // выходы
                if (LChild.Name == "Output")
                {
                    // Outputs follow the same pattern, with a group Выходы at address 2.
                    switch (ASource.Name.ToString())
                    {
                        case "Controller":
                            if (AOutBuffer == null)
                            {
                                LBuffer = new XElement("Node", new XAttribute("DevType", TBastionDevTypes.tpGroup), new XAttribute("Address", 2), new XAttribute("Name", "Выходы"));
                                LBuffer.Add(NewNode);
                                AOutBuffer = LBuffer;
                                NewNode = LBuffer;
                            }
                            else
                            {
                                // добавляем дочерний элемент к буферу
                                AOutBuffer.Add(NewNode);
                                NewNode = LBuffer;
                            }
                            break;
                        case "IOModule":
                            if (AOutBuffer == null)
                            {
                                LBuffer = new XElement("Node", new XAttribute("DevType", TBastionDevTypes.tpGroup), new XAttribute("Address", 2), new XAttribute("Name", "Выходы"));
                                LBuffer.Add(NewNode);
                                AOutBuffer = LBuffer;
                                NewNode = LBuffer;
                            }
                            else
                            {
                                // добавляем дочерний элемент к буферу
                                AOutBuffer.Add(NewNode);
                                NewNode = LBuffer;
                            }
                            break;
                        case "RelayModule":
                            if (AOutBuffer == null)
                            {
                                LBuffer = new XElement("Node", new XAttribute("DevType", TBastionDevTypes.tpGroup), new XAttribute("Address", 2), new XAttribute("Name", "Выходы"));
                                LBuffer.Add(NewNode);
                                AOutBuffer = LBuffer;
                                NewNode = LBuffer;
                            }
                            else
                            {
                                // добавляем дочерний элемент к буферу
                                AOutBuffer.Add(NewNode);
                                NewNode = LBuffer;
                            }
                            break;
                    }
                }
                // запускаем рекурсию
                RecursiveTransformation(LChild, NewNode, AInBuffer, AOutBuffer);
                // рекурсия закончена, добавляем новый элемент к тому элементу, что в параметрах
                ADest.Add(NewNode);
            }
        }

        /// <summary>
        /// Устанавливает новую конфигурацию из устройства в общий конфигуратор
        /// </summary>
        /// <param name="ANewConfig">Новая конфигурация</param>
        public void SetConfigFromDevice(string ANewConfig)
        {
            // An empty string clears the cached configurator text, which also lets ParseAllStates
            // raise AllStatesUpdated again.
            if (ANewConfig == "")
            {
                FNewConfigToConfigurator = "";
                return;
            }
            try
            {
                // The UTF-8 preamble decoded as a string is the single byte-order-mark character;
                // one at the start is removed before parsing.
                string utf8Bom = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
                if (ANewConfig.StartsWith(utf8Bom, StringComparison.Ordinal))
                    ANewConfig = ANewConfig.Remove(0, utf8Bom.Length);
                XElement LResult = new XElement("Config");
                // The result has three top nodes: a server node at address 1 with the ConfigGUID
                // parameter, the segment group at address 2 built from the device XML, and the
                // perimeter group at address 3. A root without ConfigGUID throws and ends in the
                // catch.
                XElement LSource = XDocument.Parse(ANewConfig).Root;
                // сервер
                XElement LServerElts = new XElement("Node", new XAttribute("DevType", TBastionDevTypes.tpServer), new XAttribute("Address", 1), new XAttribute("Name", "Сервер интеграции"));
                XElement LServerParams = new XElement("Params");
                LServerParams.Add(new XElement("Param", new XAttribute("ID", "ConfigGUID"), LSource.Attribute("ConfigGUID").Value));
                LServerElts.Add(LServerParams);
                LResult.Add(LServerElts);
                // блоки контроллера прибора
                XElement LBlocks = new XElement("Node", new XAttribute("DevType", TBastionDevTypes.tpGroup), new XAttribute("Address", 2), new XAttribute("Name", "Сегменты охраны"));
                // Each child of the root becomes a Node under the segment group, and deeper
                // elements become nested Nodes, apart from the input and output groups described
                // in RecursiveTransformation.
                RecursiveTransformation(LSource, LBlocks);
                LResult.Add(LBlocks);
                // периметры
                XElement LPerimeters = new XElement("Node", new XAttribute("DevType", TBastionDevTypes.tpGroup), new XAttribute("Address", 3), new XAttribute("Name", "Периметры"));
                // Perimeters come not from the device XML but from those loaded by the last
                // Reload, with only their address and name.
                foreach (TPerimeter LPerimeter in FPerimeterList)
                {
                    LPerimeters.Add(new XElement("Node", new XAttribute("DevType", TBastionDevTypes.tpPart), new XAttribute("Address", LPerimeter.Addr), new XAttribute("Name", LPerimeter.Name)));
                }
                LResult.Add(LPerimeters);
                // The text is cached for GetDriverConfig replies, and then ConfigChanged is raised
                // on the SDK device.
                FNewConfigToConfigurator = LResult.ToString();
                OnEvent(SDKSDN, TMessages.ConfigChanged);
            }
            catch (Exception ex)
            {
                // Any failure clears the cache and is logged whatever the logging flag, unlike
                // most other log calls here.
                FNewConfigToConfigurator = "";
                THelpers.ToLog("Ошибка парсинга из формата прибора в формат общего конфигуратора: " + ex.Message, FSDKIP);
            }
        }
    }
}
