namespace PunktirADrv
{
    /// <summary>
    /// Сообщения лога
    /// </summary>
    public static class TLogMessage
    {
        public static string   NoConfig       = "Не найдена библиотека DriverConfig.dll. Попробуйте переустановить драйвер.";
        public static string   CritError      = "Критическая ошибка драйвера. Попробуйте заново настроить конфигурацию.";
        // http
        public static string   WrongAnswer    = "Ошибка HTTP. Код ошибки: ";
        /// <summary>
        /// The HTTP texts map reply codes from the hardware to log lines; the trailing comments
        /// record the reason the hardware gives for each code.
        /// </summary>
        public static string   Err400         = "HTTP 400: некорректная структура запроса или данные"; //Запрос не соответствует требованиям: неверный формат, неверные значения параметров или отсутствие обязательных полей.
        public static string   Err403         = "HTTP 403: неверная авторизация";                      // Неверная авторизация. Отправлено digest с несоответствующим Password (КПДС), CreatedDT из-за неверного формата или неверная команда.
        public static string   Err405         = "HTTP 405: неверный HTTP метод";                       // Отправлен тип передачи отличный от GET, POST
        /// <summary>
        /// A 503 asks the next command to wait for the Retry-After header, which points to spacing
        /// out sends rather than retrying at once.
        /// </summary>
        public static string   Err503         = "HTTP 503: сервис не готов к приему команд управления"; // Слишком много команд отправлено подряд. Следующую команду следует отправить после значения продолжительности паузы в HTTP заголовке Retry-After (по умолчанию 4 с, но для команд, формирующих заявки продолжительность паузы больше). В случае, если в качестве CreatedDT для digest отправить значение равное дне/время последней заявки из состояний КПДС, то заявка не поставится на выполнение.
        /// <summary>
        /// Texts ending in "code: " are prefixes, and the caller appends the numeric code.
        /// </summary>
        public static string   OfflineOrUnkErr= "SDK не на связи. Код ошибки: ";
        // tcp
        public static string   TCPOpenError  = "Невозможно открыть TCP-соединение. Код ошибки: "; 
        public static string   TCPRunError   = "Ошибка TCP-соединения. Код ошибки: "; 
        public static string   TCPDataError  = "Ошибка данных по TCP-порту. Код ошибки: ";
    }
}
