/*
 * Defines two layers of types. The first is a set of plain classes that Newtonsoft.Json maps to
 * and from JSON documents: a state snapshot of segments and their modules, a list of per-item
 * changes, and a single notification. The second is an in-memory object model in which a segment
 * holds its controllers and lists of sensors, MV, KZ and RM modules, and each list finds an
 * element by a linear scan. Perimeters group TSensor objects that are shared with the sensor
 * lists. A perimeter derives an aggregate arm state from its sensors and reports state changes and
 * sensor messages through IEvents, together with a distance-based weight.
 */
using System.Collections.Generic;
using Newtonsoft.Json;


namespace PunktirADrv
{
  /// <summary>
  /// Root of a state snapshot; it has no PropertyName overrides, so Newtonsoft.Json uses these
  /// property names as the JSON keys.
  /// </summary>
  public class TStateJSONRoot
  {
       public string doc_type { get; set; }

       public string config_guid { get; set; }

       /// <summary>
       /// One entry per segment. A JSON null or a missing key leaves this array null, so code that
       /// reads it must check for null.
       /// </summary>
       public TStateJSONSegment[] segments { get; set; }
  }

  /// <summary>
  /// Groups each kind of module reported for one segment under its own array key.
  /// </summary>
  public class TStateJSONSegment
  {
       public int addr { get; set; }

       public TStateJSON_Controller[] controllers { get; set; }

       public TStateJSON_Sensor[] sensor_modules { get; set; }

       public TStateJSON_IO[] io_modules { get; set; }

       public TStateJSON_KZ[] scp_modules { get; set; }

       /// <summary>
       /// With Ignore, a null array is left out when serializing, and a JSON null is skipped when
       /// deserializing, so the property keeps its current value.
       /// </summary>
       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public TStateJSON_RM[] relay_modules { get; set; }
  }

  /// <summary>
  /// Controller state row; the address is a numeric long here, while TController.IP is a string, so
  /// the two cannot be compared directly.
  /// </summary>
  public class TStateJSON_Controller
  {
       public long ip_addr { get; set; }

       public int line_addr { get; set; }

       public int connect { get; set; }
       public int loop1 { get; set; }

       public int loop2 { get; set; }

       public int relay1 { get; set; }

       public int relay2 { get; set; }

       public int faults { get; set; }
  } // TStateJSON_Controller

  /// <summary>
  /// State row for a sensor module, keyed by its line address within the segment.
  /// </summary>
  public class TStateJSON_Sensor
  {
       public int addr { get; set; }

       public int connect { get; set; }

       public int status { get; set; }

       public int faults { get; set; }
  } // TStateJSON_Sensor

  /// <summary>
  /// State row for an IO module: two loop values, one relay value and a fault value.
  /// </summary>
  public class TStateJSON_IO
  {
       public int addr { get; set; }

       public int connect { get; set; }

       public int loop1 { get; set; }

       public int loop2 { get; set; }

       public int relay1 { get; set; }

       public int faults { get; set; }
  } // TStateJSON_IO

  /// <summary>
  /// State row for a module deserialized from the scp_modules key.
  /// </summary>
  public class TStateJSON_KZ
  {
       public int addr { get; set; }

       public int connect { get; set; }

       public int status { get; set; }

       public int faults { get; set; }
  } // TStateJSON_KZ

  /// <summary>
  /// Relay-module state row with connection, two loop values and up to 32 numbered relay values.
  /// </summary>
  public class TStateJSON_RM
  {
       public long ip_addr { get; set; }

       public int line_addr { get; set; }

       public int connect { get; set; }
       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int loop1 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int loop2 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay1 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay2 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay3 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay4 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay5 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay6 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay7 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay8 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay9 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay10 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay11 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay12 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay13 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay14 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay15 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay16 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay17 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay18 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay19 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay20 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay21 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay22 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay23 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay24 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay25 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay26 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay27 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay28 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay29 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay30 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay31 { get; set; }

       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int relay32 { get; set; }
  } // TStateJSON_RM
  
  /// <summary>
  /// Root of a changes document: the segment it refers to plus an array of per-item change records.
  /// </summary>
  public class TTCPJSONChangesRoot
  {
       public string doc_type { get; set; }

       public string timestamp { get; set; }

       public int segment { get; set; }

       public TTCPJSONChangesState[] changes { get; set; }
  }

  /// <summary>
  /// One change record. item_addr is a long, so it can carry values wider than the int addresses
  /// used elsewhere in the model.
  /// </summary>
  public class TTCPJSONChangesState
  {
       public int item_type { get; set; }

       public long item_addr { get; set; }
       
       public int changed { get; set; }
       
       public int data { get; set; }
       
       public int child_addr { get; set; }
  } // TTCPJSONChangesState


  /// <summary>
  /// Single notification document. Unlike the changes document, it carries the segment number
  /// alongside the item it refers to.
  /// </summary>
  public class TTCPJSONNotify
  {
       public string doc_type { get; set; }

       public string timestamp { get; set; }
        
       public int notify_code { get; set; }
        
       public int item_type { get; set; }
        
       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int segment { get; set; }
       
       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public long item_addr { get; set; }
       
       [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
       public int child_addr { get; set; }
  } // TTCPJSONNotify

  /// <summary>
  /// Base for every addressable object in the model. Addr, SDN, ID and Name are set once in the
  /// constructor and never change, while the flag fields below stay writable for callers.
  /// </summary>
  public class TCommonObj
  {
       public readonly int Addr;

       /// <summary>
       /// Lookups in TSensorList.GetSensorBySDN and TPerimeterList.GetPerimeterBySensor match on
       /// this value.
       /// </summary>
       public readonly int SDN;
       public readonly int ID;
       public readonly string Name;

       /// <summary>
       /// Starts false for every new object and is never set inside this class.
       /// </summary>
       public bool IsKnownState = false;
       /// <summary>
       /// отправлялся ли пакет с сообщением об отсутствии питания
       /// </summary>
       public bool IsOfflineMesSended = false;
       /// <summary>
       /// Always allocated with exactly 9 entries, all false, for each object; callers index into
       /// it directly.
       /// </summary>
       public bool[] Errors = new bool[ 9 ];

       //------------------------------------------------------//
       public TCommonObj( int AAddr, int ASDN, string AName, int AID = -1 )
       {
            Addr = AAddr;
            SDN = ASDN;
            Name = AName;
            // Subclasses that do not pass an ID, such as TController, TIn, TOut and TRM, end up
            // with ID = -1.
            ID = AID;
       } // TCommonObj.Create

  } // TCommonObj

  /// <summary>
  /// List of segments with a lookup by Addr.
  /// </summary>
  public class TSegmentList : List<TSegment>
  {
       /// <summary>
       /// Linear scan in list order. With duplicate addresses the first match wins, and it returns
       /// null when nothing matches or the list is empty.
       /// </summary>
       public TSegment GetSegmentByAddr( int AAddr )
       {
            foreach ( var s in this )
                 if ( s.Addr == AAddr )
                      return s;
            return null;
       } // TSegmentList.GetSegmentByAddr

  } // TSegmentList

  /// <summary>
  /// Container for one segment's devices. The constructor stores the given references, so changes
  /// made through the passed lists are seen through this segment too.
  /// </summary>
  public class TSegment
  {
       public readonly int Addr;

       public readonly int SDN;
       public readonly string Name;

       /// <summary>
       /// Master and slave controllers are plain references and may be null if the caller passes
       /// null.
       /// </summary>
       public TController MasterController;

       public TController SlaveController;

       public TSensorList SensorList;

       public TMVList MVList;

       public TKZList KZList;

       public TRMList RMList;

       //------------------------------------------------------//
       public TSegment( int AAddr, int ASDN, string AName, TController AMasterController,
                        TController ASlaveController, TSensorList ASensorList, TMVList AMVList, TKZList AKZList,
                        TRMList ARMList )
       {
            Addr = AAddr;
            SDN = ASDN;
            Name = AName;
            MasterController = AMasterController;
            SlaveController = ASlaveController;
            SensorList = ASensorList;
            MVList = AMVList;
            KZList = AKZList;
            RMList = ARMList;
       } // TSegment.Create
  } // TSegment

  /// <summary>
  /// A controller with two inputs and two outputs, all fixed at construction, plus a string IP and
  /// a local address.
  /// </summary>
  public class TController : TCommonObj
  {
       public readonly string IP;

       public readonly int LocalAddr;

       public readonly TIn In1;

       public readonly TIn In2;

       public readonly TOut Out1;

       public readonly TOut Out2;

       //------------------------------------------------------//
       public TController( int AAddr, int ASDN, string AName, string AIP, int ALocalAddr, TIn AIn1, TIn AIn2, TOut AOut1,
                           TOut AOut2 )
            : base( AAddr, ASDN, AName )
       {
            IP = AIP;
            LocalAddr = ALocalAddr;
            In1 = AIn1;
            In2 = AIn2;
            Out1 = AOut1;
            Out2 = AOut2;
       } // TController.Create
  } // TController

  /// <summary>
  /// Input point with no state beyond the TCommonObj fields.
  /// </summary>
  public class TIn : TCommonObj
  {
       //------------------------------------------------------//
       public TIn( int AAddr, int ASDN, string AName )
            : base( AAddr, ASDN, AName )
       {
       } // TIn.Create
  } // TIn

  /// <summary>
  /// Output list owned by a TRM, searched by Addr.
  /// </summary>
  public class TOutList : List<TOut>
  {
       /// <summary>
       /// Returns the first output whose Addr matches, or null if none does.
       /// </summary>
       public TOut GetOutByAddr( int AAddr )
       {
            foreach ( var s in this )
                 if ( s.Addr == AAddr )
                      return s;
            return null;
       } // TOutList.GetOutByAddr

  } // TOutList

  /// <summary>
  /// Output point that also carries a formula number, which defaults to 1 when the caller does not
  /// supply one.
  /// </summary>
  public class TOut : TCommonObj
  {
       public byte FormulaNo;

       //------------------------------------------------------//
       public TOut( int AAddr, int ASDN, string AName, byte AFormulaNo = 1 )
            : base( AAddr, ASDN, AName )
       {
            FormulaNo = AFormulaNo;
       } // TOut.Create
  } // TOut

  /// <summary>
  /// Sensor list with two linear lookups, one by Addr and one by SDN.
  /// </summary>
  public class TSensorList : List<TSensor>
  {
       /// <summary>
       /// First sensor with the given Addr, or null when none matches.
       /// </summary>
       public TSensor GetSensorByAddr( int AAddr )
       {
            foreach ( var s in this )
                 if ( s.Addr == AAddr )
                      return s;
            return null;
       } // TSensorList.GetSensorByAddr
          
       /// <summary>
       /// First sensor with the given SDN, or null. With duplicate SDNs, later sensors cannot be
       /// reached through this method.
       /// </summary>
       public TSensor GetSensorBySDN( int ASDN )
       {
            foreach ( var s in this )
                 if ( s.SDN == ASDN )
                      return s;
            return null;
       } // TSensorList.GetSensorBySDN

  } // TSensorList

  /// <summary>
  /// Sensor with its own arm state and a Distance that TPerimeter.Analyze uses as its weight.
  /// </summary>
  public class TSensor : TCommonObj
  {
       /// <summary>
       /// Every sensor starts UnArmed. TPerimeter reads this field both to build the perimeter
       /// state and to filter Arm and Unarm messages.
       /// </summary>
       public TArmState ArmState = TArmState.UnArmed;

       /// <summary>
       /// Length weight of this sensor along its perimeter. It is summed in list order, so the
       /// order of sensors in the perimeter matters.
       /// </summary>
       public readonly float Distance;

       /// <summary>
       /// для извещателя Спектр
       /// </summary>
       public int ItemType;

       //------------------------------------------------------//
       public TSensor( int AAddr, int ASDN, string AName, float ADistance, int AID, int AItemType )
            : base( AAddr, ASDN, AName, AID )
       {
            Distance = ADistance;
            ItemType = AItemType;
       } // TSensor.Create
  } // TSensor
  
  /// <summary>
  /// MV list searched by Addr.
  /// </summary>
  public class TMVList : List<TMV>
  {
       /// <summary>
       /// First MV with a matching Addr, or null.
       /// </summary>
       public TMV GetMVByAddr( int AAddr )
       {
            foreach ( TMV s in this )
                 if ( s.Addr == AAddr )
                      return s;
            return null;
       } // TMVList.GetMVByAddr

  } // TMVList

  /// <summary>
  /// MV module with two inputs and one output, fixed at construction.
  /// </summary>
  public class TMV : TCommonObj
  {
       public readonly TIn In1;

       public readonly TIn In2;

       public readonly TOut Out;

       //------------------------------------------------------//
       public TMV( int AAddr, int ASDN, string AName, TIn AIn1, TIn AIn2, TOut AOut, int AID ) : base( AAddr, ASDN, AName, AID )
       {
            In1 = AIn1;
            In2 = AIn2;
            Out = AOut;
       } // TMV.Create

  } // TMV

  /// <summary>
  /// KZ list searched by Addr.
  /// </summary>
  public class TKZList : List<TKZ>
  {
       /// <summary>
       /// First KZ with a matching Addr, or null.
       /// </summary>
       public TKZ GetKZByAddr( int AAddr )
       {
            foreach ( TKZ s in this )
                 if ( s.Addr == AAddr )
                      return s;
            return null;
       } // TKZList.GetKZByAddr

  } // TKZList

  /// <summary>
  /// KZ module with no state beyond the TCommonObj fields.
  /// </summary>
  public class TKZ : TCommonObj
  {
       //------------------------------------------------------//
       public TKZ( int AAddr, int ASDN, string AName, int AID )
            : base( AAddr, ASDN, AName, AID )
       {
       } // TKZ.Create
  } // TKZ
  
  /// <summary>
  /// RM list keyed by IP string, not by Addr.
  /// </summary>
  public class TRMList : List<TRM>
  {
       /// <summary>
       /// Compares with the string == operator, an exact ordinal match, so differences in case or
       /// whitespace prevent a match; returns null if no RM matches.
       /// </summary>
       public TRM GetRMByIPAddr( string AIP )
       {
            foreach ( TRM s in this )
                 if ( s.IP == AIP )
                      return s;
            return null;
       } // TRMList.GetRMByIPAddr

  } // TRMList

  /// <summary>
  /// Relay module with two inputs and a variable-length output list, all fixed at construction.
  /// </summary>
  public class TRM : TCommonObj
  {
       public readonly string IP;

       public readonly TIn In1;

       public readonly TIn In2;

       public readonly TOutList OutList;

       //------------------------------------------------------//
       public TRM( int AAddr, int ASDN, string AName, string AIP, TIn AIn1, TIn AIn2, TOutList AOutList  )
            : base( AAddr, ASDN, AName )
       {
            IP = AIP;
            In1 = AIn1;
            In2 = AIn2;
            OutList = AOutList;
       } // TRM.Create
  } // TRM

  /// <summary>
  /// All perimeters; routes a sensor message to the perimeter that contains that sensor.
  /// </summary>
  public class TPerimeterList : List<TPerimeter>
  {
       /// <summary>
       /// Searches perimeters, and the sensors inside each, in list order. If a sensor appears in
       /// more than one perimeter, only the first perimeter is returned. On a miss, both the result
       /// and ASensor are null.
       /// </summary>
       public TPerimeter GetPerimeterBySensor( int ASDN, out TSensor ASensor )
       {
            ASensor = null;
            foreach ( var s in this )
                 foreach ( var x in s )
                      if ( x.SDN == ASDN )
                      {
                           ASensor = x;
                           return s;
                      }
            return null;
       } // TPerimeterList.GetPerimeterBySensor

       /// <summary>
       /// With the default arguments, every perimeter recomputes its arm state. Otherwise the
       /// message goes only to the perimeter that holds the sensor with that SDN.
       /// </summary>
       public void Analyze( int ASensorSDN = -1, int AMessage = -1 )
       {
            // Both conditions must hold for the full recompute; for example, SDN 0 with message 7
            // still takes the lookup branch.
            if ( ASensorSDN <= 0 && AMessage == -1 )
                 foreach ( var s in this )
                      s.ChangeArmState();
            else
            {
                 var aPerimeter = GetPerimeterBySensor( ASensorSDN, out var aSensor );
                           
                 // An unknown SDN yields a null perimeter, so the call is skipped and no event is
                 // raised. When the perimeter is found, aSensor is non-null, which Analyze needs.
                 aPerimeter?.Analyze( aSensor, AMessage );
            }
       } // TPerimeterList.Analyze

  } // TPerimeterList

  /// <summary>
  /// Ordered sensors of one perimeter. The order defines how distance weights accumulate in
  /// Analyze.
  /// </summary>
  public class TPerimeter : List<TSensor>
  {
       /// <summary>
       /// Last reported aggregate state. ChangeArmState compares against it so that an event fires
       /// only when the state changes.
       /// </summary>
       public TArmState ArmState;

       public readonly int Addr;

       public readonly int SDN;
       public readonly string Name;

       private readonly IEvents FEvents;

       //------------------------------------------------------//
       /// <summary>
       /// Создание периметра
       /// </summary>
       /// <param name="AEvents">Класс для генерации общих событий</param>
       /// <param name="AAddr">Адрес периметра</param>
       /// <param name="ASDN">SDN периметра</param>
       /// <param name="AName">Имя периметра</param>
       /// <param name="ASensorList">Список извещателей</param>
       public TPerimeter( IEvents AEvents, int AAddr, int ASDN, string AName, TSensorList ASensorList )
       {
            FEvents = AEvents;
            Addr = AAddr;
            SDN = ASDN;
            Name = AName;
            // Copies the sensor references, not the sensors, so arm-state changes made through
            // TSensorList are visible here. A null list makes AddRange throw
            // ArgumentNullException.
            AddRange( ASensorList );
       } // TPerimeter.Create

       /// <summary>
       /// Определить состояния периметра и установить, если изменилось с прошлого раза
       /// </summary>
       public void ChangeArmState()
       {
            // An empty perimeter stays UnArmed because neither loop runs.
            var aState = TArmState.UnArmed;

            foreach ( var s in this )
                 if ( s.ArmState == TArmState.Armed )
                 {
                      aState = TArmState.Armed;
                      break;
                 }
            // Example: with sensor states Armed, UnArmed and Armed, the first loop gives Armed and
            // this loop downgrades it to HalfArmed; with all three Armed, the state stays Armed.
            foreach ( var s in this )
                 if ( s.ArmState != TArmState.Armed && aState == TArmState.Armed )
                 {
                      aState = TArmState.HalfArmed;
                      break;
                 }
            // A repeated call with unchanged sensor states raises no event.
            if ( aState != ArmState )
            {
                 ArmState = aState;
                 switch ( ArmState )
                 {
                      case TArmState.Armed:
                           // Perimeter-level events pass -1 for all three numeric arguments
                           // because they carry no weight.
                           FEvents.OnEvent( SDN, TMessages.PerimeterArmed, -1, -1, -1 );
                           break;
                      case TArmState.UnArmed:
                           FEvents.OnEvent( SDN, TMessages.PerimeterDisarmed, -1, -1, -1 );
                           break;
                      case TArmState.HalfArmed:
                           FEvents.OnEvent( SDN, TMessages.PerimeterHalfArmed, -1, -1, -1 );
                           break;
                 } // switch
            } // if
       } // TPerimeter.ChangeArmState

       /// <summary>
       /// Анализировать состояния тревоги
       /// </summary>
       /// <param name="AMessage">Код тревоги</param>
       public void Analyze( TSensor ASensor, int AMessage )
       {
            // Any message code outside these seven returns without recomputing the arm state and
            // without raising an event.
            if ( ( AMessage == TMessages.Offline ) || ( AMessage == TMessages.Online ) ||
                 ( AMessage == TMessages.Alarm ) || ( AMessage == TMessages.AlarmVibro ) ||
                 ( AMessage == TMessages.AlarmIR ) || ( AMessage == TMessages.Unarm ) ||
                 ( AMessage == TMessages.Arm ) )
            {
                 float aAlarmReportWeight = 0;
                 float aMaxWeight = 0;
                 float aSummWeight = 0;
                 // Stays true until the loop reaches the sensor that sent the message, so the
                 // distances of sensors up to and including it are summed.
                 var aIsUpToSensor = true;
                 
                 // If ASensor's SDN is not in this perimeter, aIsUpToSensor never clears and the running
                 // weight equals the full sum, giving a ratio of 1.
                 foreach ( var s in this )
                 {
                      aSummWeight += s.Distance;
                      if ( aIsUpToSensor )
                           aAlarmReportWeight += s.Distance;
                      // aIsUpToSensor is cleared after the matching sensor's distance is added, so the
                      // alarming sensor's own segment counts toward the weight.
                      if ( s.SDN == ASensor.SDN )
                           aIsUpToSensor = false;
                 }

                 // Example: distances 100, 200 and 300 with the message from the second sensor
                 // give a report weight of 300, a sum of 600 and a ratio of 0.5. The check also
                 // avoids dividing by zero when the weight is 0.
                 if ( aAlarmReportWeight > 0 )
                      aMaxWeight = aAlarmReportWeight / aSummWeight;

                 // Runs before the switch, so any perimeter state-change event is raised before
                 // the message-specific event below.
                 ChangeArmState();

                 switch ( AMessage )
                 {
                      case TMessages.Arm:
                           // Reads the sensor's current ArmState, so the caller must update it
                           // before calling. An UnArmed sensor suppresses the event.
                           if ( ASensor.ArmState == TArmState.UnArmed )
                                return;
                           
                           FEvents.OnEvent( SDN, TMessages.PerimeterArm, aAlarmReportWeight, aMaxWeight, 34 );
                           break;
                      case TMessages.Unarm:
                           // Same UnArmed check as Arm, so an Unarm message from a sensor that is
                           // still UnArmed raises nothing.
                           if ( ASensor.ArmState == TArmState.UnArmed )
                                return;
                           FEvents.OnEvent( SDN, TMessages.PerimeterUnarm, aAlarmReportWeight, aMaxWeight,
                                            1 );
                           break;
                      // All three alarm variants collapse into a single PerimeterAlarm event that
                      // uses the same weights.
                      case TMessages.Alarm:
                      case TMessages.AlarmVibro:
                      case TMessages.AlarmIR:
                           FEvents.OnEvent( SDN, TMessages.PerimeterAlarm, aAlarmReportWeight, aMaxWeight,
                                            4 );
                           break;
                      // Offline and Online are reported whatever the sensor's arm state is.
                      case TMessages.Offline:
                           FEvents.OnEvent( SDN, TMessages.PerimeterOffline, aAlarmReportWeight, aMaxWeight,
                                            5 );
                            break;
                      case TMessages.Online:
                           FEvents.OnEvent( SDN, TMessages.PerimeterOnline, aAlarmReportWeight, aMaxWeight,
                                            34 );
                           break;
                 } // switch
            } // if
       }// TPerimeter.Analyze

  } // TPerimeter
}// PunktirADrv
