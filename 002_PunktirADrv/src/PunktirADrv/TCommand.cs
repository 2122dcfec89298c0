using System;


namespace PunktirADrv
{
    /// <summary>
    /// Класс команды (из очереди TTasks)
    /// </summary>
    public class TCommand
    {
        /// <summary>
        /// Method, Command and Data are the inputs that TDigest.CreateDigest hashes, so they must
        /// not change after signing.
        /// </summary>
        public readonly string Method;
        public readonly string Command;
        public readonly string Data = "";
        public readonly bool IsNeedDigest;
        public string NewHash = "";
        /// <summary>
        /// Количество попыток отправки команды
        /// </summary>
        public int SendTriedCount = 0;
        /// <summary>
        /// Команда для последней перезагрузки конфигурации
        /// </summary>
        public TCommand()
        {
            Method = "POST";
            Command = TJSONCommandType.test;
            IsNeedDigest = true;
        }
        /// <summary>
        /// Команда опроса объекта
        /// </summary>
        /// <param name="ABastionCommand"></param>
        /// <param name="ASegment"></param>
        /// <param name="AParent"></param>
        /// <param name="AObject"></param>
        /// <param name="ARelayFormulaNo"></param>
        public TCommand(TCommandType ABastionCommand, TSegment ASegment = null, TCommonObj AParent = null,
            TCommonObj AObject = null, byte ARelayFormulaNo = 0)
        {
            Method = "POST";
            Command = TJSONCommandType.actions;
            IsNeedDigest = true;
            Data = CreateJSONCommand(ABastionCommand, ASegment, AParent, AObject, ARelayFormulaNo);
        }
        /// <summary>
        /// Новая команда: вида /типкоманды, например /config, GET
        /// </summary>
        public TCommand(String AJSONCommandType)
        {
            Method = "GET";
            Command = AJSONCommandType;
            IsNeedDigest = false;
        }
        /// <summary>
        /// Получить строку команды в JSON для типа команды Bastion
        /// </summary>
        private string CreateJSONCommand(TCommandType ABastionCommand, TSegment ASegment, TCommonObj AParent, TCommonObj AObject, byte ARelayFormulaNo = 1)
        {
            if (AObject == null)
            {
                return "";
            }
            // ASegment is dereferenced with no null check, so a call with an object but no segment
            // throws.
            String result = "{\"doc_type\":\"action\",\"segment\":" + ASegment.Addr;
            long LongIP;
            switch (AObject.GetType().Name)
            {
                case "TController": // опрос ДК
                    if (ABastionCommand == TCommandType.DK)
                    {
                        LongIP = THelpers.GetLongIPFromString(((TController) AObject).IP);
                        // The controller address is its IP as an unsigned 32-bit number; see
                        // GetLongIPFromString.
                        return result + ",\"action\":9,\"item_addr\":" + LongIP + "}";
                    }
                    break;
                case "TIn": // метод tiget в КПДС
                    // AParent must be non-null here, as it also must for TOut.
                    if (AParent.GetType().Name == "TMV")
                    {
                        switch (ABastionCommand)
                        {
                            case TCommandType.Arm:
                                return result + ",\"action\":3,\"item_addr\":" + AParent.Addr + ",\"child_addr\":" +
                                       AObject.Addr + "}";
                            case TCommandType.Unarm:
                                return result + ",\"action\":4,\"item_addr\":" + AParent.Addr + ",\"child_addr\":" +
                                       AObject.Addr + "}";
                        }
                    }
                    else // TController - на блоке приложен не допустимый ключ
                        return "";
                    break;
                case "TOut": // метод tireset в КПДС
                    switch (AParent.GetType().Name)
                    {
                        case "TMV": // RelayOn, RelayOff
                            switch (ABastionCommand)
                            {
                                case TCommandType.RelayOn:
                                    return result + ",\"action\":5,\"item_addr\":" + AParent.Addr + "}";
                                case TCommandType.RelayOff:
                                    return result + ",\"action\":6,\"item_addr\":" + AParent.Addr + "}";
                            }
                            break;
                        case "TRM": // RelayOn, RelayOff, RelayFormula
                            LongIP = THelpers.GetLongIPFromString(((TRM) AParent).IP);
                            // A TRM relay is addressed by the module IP as a number, with the
                            // output address as child_addr.
                            String address = ",\"item_addr\":" + LongIP.ToString() + ",\"child_addr\":" + AObject.Addr;
                            switch (ABastionCommand)
                            {
                                case TCommandType.RelayOn:
                                    return result + ",\"action\":10" + address + "}";
                                case TCommandType.RelayOff:
                                    return result + ",\"action\":11" + address + "}";
                                case TCommandType.RelayFormula:
                                    // The count field carries ARelayFormulaNo. Its default here is
                                    // 1, but the public constructor passes 0 when the caller omits
                                    // it.
                                    return result + ",\"action\":12" + address + ",\"count\":" + ARelayFormulaNo +
                                           "}";
                            }
                            break;
                        default: // TController - не допустимый тип взятия(снятия) шлейфа под охрану 
                            return "";
                    }
                    break;
                case "TSensor": // arm, unarm    
                    switch (ABastionCommand)
                    {
                        case TCommandType.Arm:
                            return result + ",\"action\":1,\"item_addr\":" + AObject.Addr + "}";
                        case TCommandType.Unarm:
                            return result + ",\"action\":2,\"item_addr\":" + AObject.Addr + "}";
                    }
                    break;
                case "TKZ":
                    switch (ABastionCommand)
                    {
                        case TCommandType.KZAuto:
                            return result + ",\"action\":7,\"item_addr\":" + AObject.Addr + "}";
                        case TCommandType.KZManual:
                            return result + ",\"action\":8,\"item_addr\":" + AObject.Addr + "}";
                    }
                    break;
            }
            return ""; // TCommandType вне набора
        }
    }

    /// <summary>
    /// Класс типа (вида) команды JSON
    /// </summary>
    public class TJSONCommandType
    {
        /// <summary>
        /// Тестовый запрос, возвращает строку "ok"
        /// </summary>
        public const string test = "/test.cgi";
        /// <summary>
        /// Запрос GUID устройства
        /// </summary>
        public const string guid = "/guid.cgi";
        /// <summary>
        /// Запрос актуальности конфигурации. Так же запросы с этим типом команд проверяют связь драйвера с КПДС
        /// </summary>  
        public const string config = "/config.cgi";
        /// <summary>
        /// Запрос актуальных состояний
        /// </summary>
        public const string status = "/status.cgi";
        /// <summary>
        /// Запрос документов типа "Задача"
        /// </summary>
        public const string actions = "/actions.cgi";
    }
}
