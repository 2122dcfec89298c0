/*
 * Declares the COM entry point through which the driver takes command messages, and the code
 * tables its messages use: request kinds, online status, message IDs, SDK device types, arm states
 * and command types. IEvents is the callback side, which reports device events and device states
 * as plain integer codes.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace PunktirADrv
{
    [ComVisible(true)]
    [Guid("6B505D80-8FC0-4297-AD47-99AE3418DAA1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPunktirAInt
    {
        /// <summary>
        /// The method returns void, so the caller gets no result and no completion signal from the
        /// call itself. Any reply must travel by another path.
        /// </summary>
        void ProcessCommandRequestAsync(TNetMessage AMsg);
    }

    /// <summary>
    /// The values are implicit, with GetDriverConfig as 0 and GetDevStates as 1, so reordering or
    /// inserting members changes the numbers sent for each request.
    /// </summary>
    public enum TNetRequestType
    {
        GetDriverConfig,
        GetDevStates
    }

    /// <summary>
    /// The values are set explicitly with gaps (0, 3, 5). Casting any other int to this enum still
    /// succeeds but gives an unnamed value.
    /// </summary>
    public enum TOnlineStatus
    {
        Offline = 0,
        Unknown = 3,
        Online = 5
    }


    /// <summary>
    /// Message IDs fall into separate ranges: 1 to 70 for device and line events, 101 to 110 for
    /// perimeter events, and 201 to 208 for driver and SDK status. Numbers missing inside a range
    /// have no named message.
    /// </summary>
    public static class TMessages
    {
        public const int Offline = 1;  //- ошибка соединения
        public const int Online = 2;      // - соединение установлено
        public const int DeviceOpen = 4;
        public const int DeviceClose = 5;
        public const int Trouble = 6;
        public const int IRTrouble = 7;
        public const int AccelTrouble = 8;
        public const int PowerTrouble = 9;
        public const int PowerLineTrouble = 10;
        public const int OK = 14;
        public const int IROK = 15;
        public const int AccelOK = 16;
        public const int PowerOK = 17;
        public const int InBreak = 19;
        public const int ShortCircuit = 20;
        public const int Alarm = 21;
        public const int AlarmVibro = 22;
        public const int AlarmIR = 23;
        public const int ZoneAlarm = 24;
        public const int Unarm = 28;
        public const int Arm = 29;
        public const int RelayOn = 32;
        public const int RelayOff = 33;
        public const int ConfError = 35;
        public const int MemError = 36;
        public const int LineBreak = 37;
        public const int Bypass = 39;
        public const int NeedSetup = 40;
        public const int OperatorOff = 41;
        public const int SegmentTrouble = 42;
        public const int LineOK = 43;
        public const int ConfOK = 44;
        public const int MemOK = 45;
        public const int PowerLineOK = 46;
        public const int RelayFormulaOn = 47;
        public const int PowerCurrentTrouble = 48;
        public const int PowerCurrentOK = 49;
        public const int PowerBatteryTrouble = 50;
        public const int PowerBatteryOK = 51;
        public const int UnknownCommand = 52;
        public const int NotifyReboot = 53;
        public const int NotifyLinePartOff = 54;
        public const int NotifyLinePartOn = 55;
        public const int NotifyLineOn = 56;
        public const int NotifyLineOff = 57;
        public const int NotifyStopQuery = 58;
        public const int NotifyChangeParams = 59;
        public const int NotifyChangeModules = 60;
        public const int NotifyDefaultReset = 61;
        public const int NotifyStartDK = 62;
        public const int NotifyStopDK = 63;
        public const int NotifyNotArmed = 64;
        public const int NotifyStopSDK = 65;
        public const int NotifyStartSDK = 66;
        public const int NotifyChangeConfig = 67;
        public const int NotifyConfigError = 68;
        public const int InOpen = 69;
        public const int InClose = 70;
        /// <summary>
        /// The perimeter group starts at 101, leaving room after the device-level IDs that end at
        /// 70.
        /// </summary>
        public const int PerimeterArmed = 101;
        public const int PerimeterDisarmed = 102;
        public const int PerimeterHalfArmed = 103;
        public const int PerimeterArm = 104;
        public const int PerimeterUnarm = 105;
        public const int PerimeterAlarm = 106;
        public const int PerimeterLineBreak = 107;
        public const int PerimeterLineOK = 108;
        public const int PerimeterOffline = 109;
        public const int PerimeterOnline = 110;

        /// <summary>
        /// Status codes for the driver itself start at 201, apart from both device-level and
        /// perimeter IDs.
        /// </summary>
        public const int OffSDK = 201;        //- драйвер выключен
        public const int OnSDK = 202;         //- драйвер включен
        public const int ErrorIP = 203;       //- неверный IP
        public const int ErrorAuth = 204;     //- ошибка авторизации
        public const int ErrorCommand = 205;  //- неизвестный запрос
        public const int AllStatesUpdated = 206; //- данные устройств обновлены
        public const int SDKNotReady = 207;    //драйвер вкл, но нет соединения с данным прибором
        public const int ConfigChanged = 208;
    }

    /// <summary>
    /// Type numbers reported by the SDK for its hardware. They are not contiguous (2 to 16, then
    /// 105 and 1028), so they cannot index an array directly.
    /// </summary>
    public static class TSDKDevTypes
    {
        public const int MV = 2;         //  -	GR-08V
        public const int DD_IK = 3;      //  -	GR-40
        public const int DD = 4;         //  -	GR-306
        public const int KZ = 5;         //  -	Gr-315
        public const int LK = 7;         //  -	Gr-308
        public const int Out = 10;       //  -	Реле SDK
        public const int In = 12;        //  -	Входной шлейф SDK
        public const int RM = 16;        //  -	Gr-315.6
        public const int Segment = 105;  //  -	Сегмент
        public const int SDK = 1028;     //	-	Коммутатор SDK
    }

    /// <summary>
    /// Unknown is the first member and so is 0, which makes default(TArmState) Unknown rather than
    /// a real arm state.
    /// </summary>
    public enum TArmState
    {
        Unknown,
        UnArmed,
        HalfArmed,
        Armed
    }

    /// <summary>
    /// Numbering starts at 1 and skips 6, so a zero or 6 cast to this enum matches no command.
    /// </summary>
    public enum TCommandType
    {
        Arm = 1,
        Unarm = 2,
        RelayOn = 3,
        RelayOff = 4,
        DK = 5,
        KZAuto = 7,
        KZManual = 8,
        RelayFormula = 9
    }

    /// <summary>
    /// Callback contract for pushing device activity outward as numbers: device SDN plus a message
    /// ID or state code.
    /// </summary>
    public interface IEvents
    {
        /// <summary>
        /// The optional arguments default to -1 when the caller leaves them out. These defaults are
        /// compiled into each call site, so changing them here only takes effect in callers after
        /// they are rebuilt.
        /// </summary>
        void OnEvent(int ADevSDN, int AMsgID, Double ADistance = -1, Double ACoreDistance = -1, int APerimeterState = -1);
        /// <summary>
        /// The state arrives as a bare int with no enum, so the receiver must interpret the code
        /// itself.
        /// </summary>
        void OnState(int ADevSDN, int AState);
    }
}
