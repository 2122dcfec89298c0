using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PunktirADrv
{
    /// <summary>
    /// Класс для обмена с SDK по HTTP и TCP
    /// </summary>
    public class TExchange
    {
        private readonly TPunktirAInt FDrv;                 // Драйвер
        private readonly string FSDKIP;                     // IP-адрес SDK
        private readonly int FHTTPPort;                     // Порт для HTTP-запросов
        private readonly int FTCPPort;                      // Порт для TCP-подключения
        private readonly string FSDKCode;                   // Код SDK устройства
        private readonly string FPassword;                  // Пароль для HTTP-запросов
        private CancellationTokenSource FCancel;            // Токен остановки потоков
        private TcpClient FTCPClient;                       // Подключение TCP 
        private Task FTCPClientTask;                        // Задача для TCP-подключения
        private readonly string FConfigGUIDinDB;            // GUID конфигурации
        /// <summary>
        /// Licensed by default. SetLimit(false) stops the exchange, and every Add method then
        /// queues nothing.
        /// </summary>
        private bool FIsLicensed = true;                   // Признак валидности лицензии
        private TOnlineStatus FSDKOnline = TOnlineStatus.Unknown;    // Статус связи с устройством

        // Команды для отправки на SDK
        private readonly List<TCommand> FCommandList = new List<TCommand>();

        // Контроллер для HTTP-запросов
        private readonly HttpClient FHTTPConnect = new HttpClient() { Timeout = TimeSpan.FromMilliseconds(TParameters.MonWait) };

        public bool IsNeedTCPData;                          // Признак необходимости получения данных по TCP 
        public readonly bool IsLogging;                     // Признак необходимости логгирования


        /// <summary>
        /// Конструктор класса TExchange
        /// </summary>
        /// <param name="ADrv">Контроллер</param>
        /// <param name="AConfigGUIDinDB">GUID конфигурации SDK заархивированный </param>
        /// <param name="AIP">IP-адрес SDK устройства</param>
        /// <param name="AHTTPPort">порт HTTP</param>
        /// <param name="ATCPPort">   порт TCP</param>
        /// <param name="ASDKCode">Код SDK устройства</param>
        /// <param name="APassword">Пароль устройства</param>
        /// <param name="AIsLogging">Признак необходимости логгирования</param>
        public TExchange(TPunktirAInt ADrv, string AConfigGUIDinDB, string AIP, int AHTTPPort, int ATCPPort,
            string ASDKCode, string APassword, bool AIsLogging)
        {
            FDrv = ADrv;
            FConfigGUIDinDB = AConfigGUIDinDB;
            FSDKIP = AIP;
            FHTTPPort = AHTTPPort;
            FTCPPort = ATCPPort;
            FSDKCode = ASDKCode;
            FPassword = APassword;
            IsLogging = AIsLogging;
        }

        /// <summary>
        /// Деструктор класса TExchange, останавливает обмен
        /// </summary>
        ~TExchange()
        {
            // The finalizer swallows all errors from Stop, since an exception there cannot be
            // handled.
            try
            {
                Stop();
            }
            catch { }
        }

        /// <summary>
        /// Запуск обмена по HTTP и TCP
        /// </summary>
        public void Run()
        {
            if (!FIsLicensed)
                return;

            // A Run that follows another without Stop first ends the loops of the earlier one, so
            // one HTTP loop and one TCP loop serve the queue.
            Stop();

            // Инициализиция токена остановки
            FCancel = new CancellationTokenSource();

            // Создание и запуск отдельного потока для получения данных по TCP. The loop itself
            // checks the token, so the task always runs and Stop can wait for it.
            if (FTCPClientTask == null)
                FTCPClientTask = Task.Run(() => TCPThreadExecute(FDrv, FSDKIP, FTCPPort));

            // Запрос конфигурации SDK устройства
            lock (FCommandList)
            {
                // Clears pending test, config and GUID requests so a repeated Run leaves one GUID
                // check in the queue and no stale configuration requests.
                for (int i = FCommandList.Count - 1; i >= 0; i--)
                    if (FCommandList[i].Command == TJSONCommandType.test || FCommandList[i].Command == TJSONCommandType.config || FCommandList[i].Command == TJSONCommandType.guid)
                        FCommandList.RemoveAt(i);
            }
            lock (FCommandList)
                FCommandList.Add(new TCommand(TJSONCommandType.guid));

            // Запрос состояния устройства
            AddCommandUpdStates();

            // Создание отдельного потока для опроса состояния устройства
            HTTPThreadExecute();
        }

        /// <summary>
        /// Метод для остановки потоков и обмена с устройством
        /// </summary>
        public void Stop()
        {
            IsNeedTCPData = false;

            // The token is cancelled before waiting on the TCP task, because the task's loops run
            // until cancellation. The task stands for the whole TCP loop, so the client below is
            // dropped only after the loop has left it.
            FCancel?.Cancel();

            try
            {
                FHTTPConnect.CancelPendingRequests();
            }
            catch { }
            
            // Closing the client ends a connect in progress, so the wait does not last until the
            // connect times out.
            FTCPClient?.Close();
            if (FTCPClientTask != null)
                FTCPClientTask.Wait();
            if (FTCPClient != null)
            {
                FTCPClient.Close();
                FTCPClient.Dispose();
            }
            FTCPClientTask = null;
            FTCPClient = null;
        }

        /// <summary>
        /// Установка ограничений лицензии
        /// </summary>
        /// <param name="AIsLicensed">еще действует лицензия</param>
        public void SetLimit(bool AIsLicensed)
        {
            FIsLicensed = AIsLicensed;
            // Revoking the license stops both threads immediately. Granting it again does not
            // restart them until Run is called.
            if (!FIsLicensed)
                Stop();
        }

        /// <summary>
        /// Метод для добавления новой команды, поцедура потокозащищенная
        /// </summary>
        /// <param name="ACmdID">ID команды</param>
        /// <param name="ASegment">Сегмент</param>
        /// <param name="AParent">Родитель</param>
        /// <param name="ADevice">Устройство</param>
        /// <param name="ARelayFormulaNo">Состояние реле</param>
        public void AddCommand(TCommandType ACmdID, TSegment ASegment, TCommonObj AParent, TCommonObj ADevice,
                byte ARelayFormulaNo = 1)
        {
            if (!FIsLicensed)
                return;

            // A TIn or TOut sent directly under a TController is rejected with event 52, and no
            // command is queued.
            if (AParent != null && AParent.GetType().Name== "TController")
            {
                if (ADevice.GetType().Name == "TIn" || ADevice.GetType().Name == "TOut")
                {
                    FDrv.OnEvent(ADevice.SDN, TMessages.UnknownCommand, -1, -1, -1); //неверный номер объекта, пропущена подчиненная шлейфу или реле группа (зона).
                    return;
                }
            }
            lock (FCommandList)
                FCommandList.Add(new TCommand(ACmdID, ASegment, AParent, ADevice, ARelayFormulaNo));
        }

        /// <summary>
        /// Добавление команд для периметров
        /// </summary>
        /// <param name="ACmdID">ID команды</param>
        /// <param name="ASegment">Сегмент</param>
        /// <param name="APerimeter">Периметр</param>
        public void AddPerimeterCommand(TCommandType ACmdID, TSegment ASegment, TPerimeter APerimeter)
        {
            if (!FIsLicensed)
                return;

            // One command per sensor of the perimeter, with relay formula number 0.
            lock (FCommandList)
                foreach (TSensor LSensor in APerimeter)
                    FCommandList.Add(new TCommand(ACmdID, ASegment, null, LSensor, 0));
        }

        /// <summary>
        /// Добавление команды на обновление состояний КШС
        /// </summary>
        public void AddCommandUpdStates()
        {
            if (!FIsLicensed)
                return;

            lock (FCommandList)
                FCommandList.Add(new TCommand(TJSONCommandType.status));
        }

        #region "TCP" - обмен

        /// <summary>
        /// Метод для получения данных с SDK по TCP
        /// </summary>
        /// <param name="ADrv">Драйвер</param>
        /// <param name="AIP">IP-адрес</param>
        /// <param name="APort">порт</param>
        private async Task TCPThreadExecute(TPunktirAInt ADrv, string AIP, int APort)
        {
            // The loop keeps the token of the Run that started it, so a later Run cannot revive it.
            CancellationTokenSource LCancel = FCancel;
            // Makes event 203 and the log entry happen once per outage. The flag clears after a
            // successful connect.
            bool IsDisconnectedMessageSent = false;
            // The start of a document that the last read cut off; the next read continues it.
            string LTail = "";
            while (!LCancel.IsCancellationRequested)
            {
                try
                {
                    FTCPClient = new TcpClient { SendTimeout = 3000, ReceiveTimeout = 3000 };
                    FTCPClient.Connect(AIP, APort);
                    IsDisconnectedMessageSent = false;
                    LTail = "";
                }
                catch (Exception E)
                {
                    // A failed connect leaves no client, so the code below waits 1 s and then
                    // retries.
                    FTCPClient.Dispose();
                    FTCPClient = null;
                    if (!IsDisconnectedMessageSent)
                    {
                        ADrv.OnEvent(ADrv.SDKSDN, TMessages.ErrorIP, -1, -1, -1); //отсутствует связь с модулем SDK по протоколу TCP.
                        if (IsLogging)
                            THelpers.ToLog(TLogMessage.TCPOpenError + E.Message, FSDKIP);
                        IsDisconnectedMessageSent = true;
                    }
                }

                try
                {
                    if (FTCPClient != null)
                    {
                        using (NetworkStream Stream = FTCPClient.GetStream())
                        {
                            while (!LCancel.IsCancellationRequested)
                            {
                                try
                                {
                                    while (Stream.CanRead)
                                    {
                                        // A dropped peer disposes the client. The stream then
                                        // stops being readable, and the loop leaves to reconnect.
                                        if (!IsConnected)
                                        {
                                            FTCPClient.Dispose();
                                            FTCPClient = null;
                                        }

                                        if (FTCPClient != null && Stream.DataAvailable)
                                        {
                                            // One read takes at most 5000 bytes. A longer message
                                            // arrives over several reads; the cut-off end of one
                                            // read is kept in LTail for the next.
                                            byte[] Result = new byte[5000];
                                            int Cnt = await Stream.ReadAsync(Result, 0, Result.Length);
                                            Array.Resize(ref Result, Cnt);
                                            // Moves the bytes from the first '{' to the front of
                                            // the buffer, so anything received before the JSON
                                            // does not lead the decoded text. A read that continues
                                            // LTail is kept whole.
                                            for (int i = 0; LTail == "" && i < Result.Length; i++)
                                                if (Result[i] == '{')
                                                {
                                                    Array.Copy(Result, i, Result, 0, Result.Length - i);
                                                    Cnt -= i;
                                                    break;
                                                }
                                            // Decoded as UTF-8, so text in other scripts stays
                                            // whole, with NUL characters removed. The length used is
                                            // the byte count from the first '{'.
                                            string Answer = (LTail + Encoding.UTF8.GetString(Result, 0, Cnt).Replace("\0", "")).Trim();

                                            if (IsLogging)
                                                THelpers.ToLog("Пришли данные по TCP: " + Answer, FSDKIP);

                                            // Several messages can arrive in one read, separated
                                            // by '?'. Each piece is cut and dispatched on its own.
                                            string[] Commands = Answer.Split('?');
                                            // A last piece with more '{' than '}' is a document cut
                                            // off by the end of the read: it waits in LTail.
                                            LTail = Commands[Commands.Length - 1];
                                            if (LTail.Count(c => c == '{') > LTail.Count(c => c == '}'))
                                                Commands[Commands.Length - 1] = "";
                                            else
                                                LTail = "";
                                            foreach (string LOne in Commands)
                                            {
                                                // IndexOf returns -1 when "}]}" is absent, so Posit
                                                // becomes 2. A value of 3 or less means no closing
                                                // "}]}" was found past the start. Example: "}]}" at
                                                // index 10 gives Posit 13, and the JSON is cut to 13
                                                // characters.
                                                int Posit = LOne.IndexOf("}]}") + 3;
                                                // Without a "}]}", the object is cut after the first
                                                // "}". If there is no "}" either, Posit is 0, the
                                                // substring is empty, and the doc_type check skips
                                                // it.
                                                if (Posit <= 3)
                                                    Posit = LOne.IndexOf("}") + 1;
                                                var JSONOne = LOne.Substring(0, Posit);
                                                // Only pieces carrying doc_type are handled.
                                                // "changes" goes to the state parser and "notify" to
                                                // the message parser. Other pieces are dropped.
                                                if (JSONOne.Contains("doc_type"))
                                                {
                                                    if (JSONOne.Contains("changes"))
                                                        ADrv.ParseTCPStates(JSONOne);
                                                    else if (JSONOne.Contains("notify"))
                                                        ADrv.ParseTCPMessages(JSONOne);
                                                }
                                            }
                                        }
                                        // Polls for new data every 20 ms. Cancellation throws here
                                        // and ends the read loop.
                                        await Task.Delay(20, LCancel.Token);
                                    }

                                    // Reached when the stream is no longer readable. Leaving the
                                    // using block closes the stream before the outer loop
                                    // reconnects.
                                    break;
                                }
                                catch (Exception E)
                                {
                                    if (IsLogging)
                                        THelpers.ToLog(TLogMessage.TCPRunError + E.Message, FSDKIP);
                                }
                            }
                        }
                    }
                    else
                        await Task.Delay(1000, LCancel.Token);
                }
                catch (Exception E)
                {
                    if (IsLogging)
                        THelpers.ToLog(TLogMessage.TCPRunError + E.Message, FSDKIP);
                }
            }
        }


        /// <summary>
        /// Проверка открыто ли соединение TCP
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    if (FTCPClient != null && FTCPClient.Client != null && FTCPClient.Client.Connected)
                    {
                        // A readable socket whose peek returns 0 bytes means the peer closed the
                        // connection. A readable socket with data is still alive.
                        if (FTCPClient.Client.Poll(0, SelectMode.SelectRead))
                        {
                            byte[] buff = new byte[1];
                            if (FTCPClient.Client.Receive(buff, SocketFlags.Peek) == 0)
                                return false;
                            else
                                return true;
                        }
                        return true;
                    }

                    return false;
                }
                catch
                {
                    // Any socket error counts as disconnected.
                    return false;
                }
            }
        }
        #endregion

        #region "HTTP" - обмен

        /// <summary>
        /// Метод для обмена по HTTP
        /// </summary>
        private async void HTTPThreadExecute()
        {
            // The loop keeps the token of the Run that started it, so a later Run cannot revive it.
            CancellationTokenSource LCancel = FCancel;
            await Task.Run(() =>
            {
                int CntMonSend = 0;
                while (!LCancel.IsCancellationRequested)
                {
                    TCommand Comm = null;

                    // Если есть комнда на выполнение, то взять ее на исполнение
                    lock (FCommandList)
                    {
                        if (FCommandList.Count > 0)
                        {
                            Comm = FCommandList[0];
                        }
                        else
                        {
                            // After 40 idle passes of about 50 ms each, roughly 2 s with an empty
                            // queue, a default TCommand is queued as a periodic poll.
                            if (CntMonSend >= 40)
                                FCommandList.Add(Comm = new TCommand());
                        }
                    }

                    // Удаляем команду действий без данных
                    if (Comm?.Command == TJSONCommandType.actions && Comm?.Data == "")
                    {
                        lock (FCommandList)
                            FCommandList.Remove(Comm);
                        Comm = null;
                    }

                    // Удаляем команду, если более 4 раз неверные ответы
                    if (Comm != null && Comm.SendTriedCount > 4)
                    {
                        lock (FCommandList)
                            FCommandList.Remove(Comm);
                        Comm = null;
                    }

                    bool IsNeedDequeue = false;
                    if (Comm != null)
                    {
                        // Any command taken for sending resets the idle counter, so the periodic
                        // poll is only generated during quiet periods.
                        CntMonSend = 0;

                        if (LCancel.IsCancellationRequested)
                            return;

                        byte[] Content = new byte[0];
                        string Url = $"http://{FSDKIP}:{FHTTPPort}{Comm.Command}";
                        // The client's default headers are shared by every request. They are
                        // cleared each time so digest headers from one command do not go out with
                        // the next.
                        FHTTPConnect.DefaultRequestHeaders.Clear();
                        if (Comm.IsNeedDigest)
                        {
                            // The digest is built from the password, SDK code, method, body, path
                            // and a current timestamp. Element 0 goes into X-Created and element 1
                            // into X-Digest-Auth.
                            List<string> DigestItems = TDigest.CreateDigest(FPassword, FSDKCode, Comm.Method, Comm.Data, Comm.Command,
                                DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"));

                            FHTTPConnect.DefaultRequestHeaders.Add("X-Digest-Auth", DigestItems[1]);
                            FHTTPConnect.DefaultRequestHeaders.Add("X-Created", DigestItems[0]);
                        }

                        if (IsLogging)
                            THelpers.ToLog("Команда отправлена: " + Url + " | " + Comm.Method + ": " + Comm.Data, FSDKIP);

                        HttpResponseMessage HTTPAnswer;
                        try
                        {
                            // Only "POST" sends the body. Any other method is sent as GET without
                            // data.
                            if (Comm.Method == "POST")
                                HTTPAnswer = FHTTPConnect.PostAsync(Url, new StringContent(Comm.Data), LCancel.Token).Result;
                            else
                                HTTPAnswer = FHTTPConnect.GetAsync(Url, LCancel.Token).Result;
                        }
                        catch (Exception E)
                        {
                            HTTPAnswer = null;
                            // Each failed send lowers the status one step. GenSDKOnlineMessages
                            // ignores values below Unknown, so the offline event fires once, when
                            // the status first reaches Unknown from Online.
                            GenSDKOnlineMessages(FSDKOnline - 1);
                            if (IsLogging && FSDKOnline >= TOnlineStatus.Unknown)
                                THelpers.ToLog(TLogMessage.OfflineOrUnkErr + E.Message, FSDKIP);
                        }

                        if (!LCancel.IsCancellationRequested)
                        {
                            if (HTTPAnswer != null)
                            {
                                if (HTTPAnswer.IsSuccessStatusCode)
                                {
                                    Content = HTTPAnswer.Content.ReadAsByteArrayAsync().Result;
                                    IsNeedDequeue = true;
                                    // The first success after Unknown reports recovery and queues
                                    // a fresh status request, so states cleared by ResetStates are
                                    // filled again.
                                    if (FSDKOnline == TOnlineStatus.Unknown)
                                    {
                                        GenSDKOnlineMessages(TOnlineStatus.Online);
                                        AddCommandUpdStates();
                                    }

                                    if (IsLogging && Content.Length > 0)
                                        THelpers.ToLog("Команда выполнена успешно: " + Encoding.UTF8.GetString(Content).Replace("\0", "").Trim(), FSDKIP);
                                }
                                else
                                {
                                    switch (HTTPAnswer.StatusCode)
                                    {
                                        case HttpStatusCode.Forbidden:
                                            FDrv.OnEvent(FDrv.SDKSDN, TMessages.ErrorAuth, -1, -1, -1);    //ошибка авторизации при отправке владельцем или пользователем, доступ запрещен.
                                            if (IsLogging)
                                                THelpers.ToLog(TLogMessage.Err403, FSDKIP);
                                            // Forbidden ends the polling task at once. The command
                                            // stays at the head of the queue, and nothing is sent
                                            // until Run starts a new polling task.
                                            return;
                                        case HttpStatusCode.BadRequest:
                                            // Same retry rule for every non-success code: an event
                                            // on the attempt counted 4, then the counter rises,
                                            // with a 500 ms pause before the next attempt.
                                            if (Comm.SendTriedCount == 4)
                                                FDrv.OnEvent(FDrv.SDKSDN, TMessages.ErrorCommand, -1, -1, -1);    //неизвестная команда, ее формат не соответствует или параметры не верны.
                                            if (IsLogging)
                                                THelpers.ToLog(TLogMessage.Err400, FSDKIP);
                                            Comm.SendTriedCount += 1;
                                            try
                                            {
                                                Task.Delay(500, LCancel.Token)?.Wait(500, LCancel.Token);
                                            }
                                            catch { }
                                            break;
                                        case HttpStatusCode.MethodNotAllowed:
                                            if (Comm.SendTriedCount == 4)
                                                FDrv.OnEvent(FDrv.SDKSDN, TMessages.ErrorCommand, -1, -1, -1);    //неверный метод http - для этого запроса;
                                            if (IsLogging)
                                                THelpers.ToLog(TLogMessage.Err405, FSDKIP);
                                            Comm.SendTriedCount += 1;
                                            try
                                            {
                                                Task.Delay(500, LCancel.Token)?.Wait(500, LCancel.Token);
                                            }
                                            catch { }
                                            break;
                                        case HttpStatusCode.ServiceUnavailable:
                                            if (Comm.SendTriedCount == 4)
                                                FDrv.OnEvent(FDrv.SDKSDN, TMessages.SDKNotReady, -1, -1, -1);    //отсутствует модуль SDK-V.2. Неизвестная команда;
                                            if (IsLogging)
                                                THelpers.ToLog(TLogMessage.Err503, FSDKIP);
                                            Comm.SendTriedCount += 1;
                                            try
                                            {
                                                Task.Delay(500, LCancel.Token)?.Wait(500, LCancel.Token);
                                            }
                                            catch { }
                                            break;
                                        default:
                                            if (Comm.SendTriedCount == 4)
                                                FDrv.OnEvent(FDrv.SDKSDN, TMessages.ErrorCommand, -1, -1, -1);
                                            if (IsLogging)
                                                THelpers.ToLog(TLogMessage.WrongAnswer + HTTPAnswer.StatusCode, FSDKIP);
                                            Comm.SendTriedCount += 1;
                                            try
                                            {
                                                Task.Delay(500, LCancel.Token)?.Wait(500, LCancel.Token);
                                            }
                                            catch { }
                                            break;
                                    }
                                }

                                // Content is read only on a success status, so ReceiveAnswer is
                                // called only for successful replies that have a body.
                                if (Content.Length > 0)
                                    ReceiveAnswer(Content, Comm.Command, HTTPAnswer.IsSuccessStatusCode);
                            }
                            else
                            {
                                THelpers.ToLog("Команда не выполнена, повторяем...", FSDKIP);
                                try
                                {
                                    Task.Delay(500, LCancel.Token)?.Wait(500, LCancel.Token);
                                }
                                catch { }
                                Comm.SendTriedCount += 1;
                            }
                        }
                        HTTPAnswer?.Dispose();
                    }
                    else
                        CntMonSend += 1;

                    // The head is removed only after success. A failed command stays first and is
                    // resent on the next pass, which keeps the order of commands. It is removed as
                    // the command itself, since a Run meanwhile may have taken it out and queued
                    // others.
                    if (IsNeedDequeue)
                        lock (FCommandList)
                            FCommandList.Remove(Comm);

                    bool IsEmpty = false;
                    lock (FCommandList)
                        IsEmpty = FCommandList.Count == 0;

                    // Sleeps 50 ms only when the queue is empty. Queued commands are sent without
                    // delay.
                    if (IsEmpty)
                    {
                        try
                        {
                            Task.Delay(50, LCancel.Token)?.Wait(50, LCancel.Token);
                        }
                        catch { }
                    }
                }
            });
        }

        /// <summary>
        /// Обработка ответа на команду
        /// </summary>
        /// <param name="AAnswerArray">Полученные данные</param>
        /// <param name="AJSONCommandType">Тип команды</param>
        /// <param name="AIsSuccessCommand">Успешное выполнение команды</param>
        private void ReceiveAnswer(byte[] AAnswerArray, string AJSONCommandType, bool AIsSuccessCommand)
        {
            if (AIsSuccessCommand)
                GenSDKOnlineMessages(TOnlineStatus.Online);
            else
                GenSDKOnlineMessages(FSDKOnline - 1);

            if (AAnswerArray.Length > 0)
            {
                switch (AJSONCommandType)
                {
                    case TJSONCommandType.guid:
                        // The configuration is requested only when the device GUID differs from
                        // the stored one. Otherwise the status request from Run is enough.
                        if (Encoding.UTF8.GetString(AAnswerArray) != FConfigGUIDinDB)
                            lock (FCommandList)
                                FCommandList.Add(new TCommand(TJSONCommandType.config));
                        break;
                    // A new configuration is always followed by a status request, so states match
                    // the new object set.
                    case TJSONCommandType.config:
                        FDrv.SetConfigFromDevice(Encoding.UTF8.GetString(AAnswerArray));
                        lock (FCommandList)
                            FCommandList.Add(new TCommand(TJSONCommandType.status));
                        break;
                    case TJSONCommandType.status:
                        FDrv.ParseAllStates(Encoding.UTF8.GetString(AAnswerArray));
                        // TCP changes are wanted only after a full status snapshot has been
                        // applied.
                        IsNeedTCPData = true;
                        break;
                    case TJSONCommandType.actions:
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Проверка перевода в другой статус и генерация событий о подключении
        /// </summary>
        /// <param name="AOnlineStatus">статус подключения</param>
        private void GenSDKOnlineMessages(TOnlineStatus AOnlineStatus)
        {
            // Acts only on a real change to a value at or above Unknown. Lower values are ignored,
            // so repeated failures do not repeat event 201 or reset the states again.
            if (FSDKOnline != AOnlineStatus)
                if (AOnlineStatus >= TOnlineStatus.Unknown)
                {
                    if (AOnlineStatus == TOnlineStatus.Online)
                    {
                        FDrv.OnEvent(FDrv.SDKSDN, TMessages.OnSDK, -1, -1, -1); //выполнено восстановление связи к модулем SDK по протоколу HTTP.
                        FDrv.IsSDKOnline = true;
                        THelpers.ToLog("Связь с SDK установлена", FSDKIP);
                    }
                    else if (AOnlineStatus <= TOnlineStatus.Unknown)
                    {
                        THelpers.ToLog("Нет связи с SDK", FSDKIP);
                        FDrv.OnEvent(FDrv.SDKSDN, TMessages.OffSDK, -1, -1, -1); //отсутствует связь с модулем SDK по протоколу HTTP, повторная попытка подключения.
                        FDrv.IsSDKOnline = false;
                        FDrv.ResetStates();
                    }
                    FSDKOnline = AOnlineStatus;
                }
        }

        #endregion
    }
}
