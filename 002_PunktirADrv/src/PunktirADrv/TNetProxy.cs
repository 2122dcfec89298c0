using Fors.Bastion.Com;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace PunktirADrv
{
    // Вспомогательный класс для сетевого взаимодействия для класса драйвера (к сетевому драйверу) и сетевого драйвера (к драйверу класса)
    public class TNetProxy
    {
        /// <summary>
        /// Shared by all proxies in the process, and taken with Interlocked.Increment.
        /// </summary>
        private volatile static int FNetMsgID = 0;  // Идентификатор сообщения одного драйвера
        /// <summary>
        /// Keyed by message ID, and an entry is removed when its reply arrives or its wait ends.
        /// </summary>
        private volatile static ConcurrentDictionary<long, TaskCompletionSource<string>> FMsgAwaitersTasks = new ConcurrentDictionary<long, TaskCompletionSource<string>>(); // Словарь ожидающий ответ запрос -> таск
        private IBNetManager FNetManager;
        private Guid FHostGUID;
        public TNetProxy(IBNetManager ANetManager)
        {
            FNetManager = ANetManager;
            // A fresh GUID per proxy lets a client ignore replies meant for other instances.
            FHostGUID = Guid.NewGuid();
        }

        public void ProcessServerResponse(string AMsg)
        {
            TNetMessage Response = JsonConvert.DeserializeObject<TNetMessage>(AMsg);
            if (Response.HostGUID != FHostGUID) return;
            // Если запись есть - вернется true
            if (FMsgAwaitersTasks.TryRemove(Response.MsgID, out TaskCompletionSource<string> ResultTask))
                ResultTask.SetResult(AMsg); // Back to GetResponseAsync()
        }

        private async Task<string> GetResponseAsync(int ARequest, int ADuration)
        {
            var TaskSource = new TaskCompletionSource<string>();
            // Registered before the first await, and so before SendNetRequest sends the request.
            FMsgAwaitersTasks[ARequest] = TaskSource;
            await Task.WhenAny(
                Task.Delay(ADuration),                         // Timeout
                TaskSource.Task)                               // Result
                .ConfigureAwait(false);
            FMsgAwaitersTasks.TryRemove(ARequest, out _);
            // On a timeout this returns null; a reply that arrives later still completes the
            // source but is not read.
            return TaskSource.Task.IsCompleted ? TaskSource.Task.Result : null;
        }

        /// <summary>
        /// Запрос локального драйвера
        /// </summary>
        public string SendNetRequest(int ASocket, int APort, TNetRequestType AMsgType, string AData = "", int AResponseTimeout = 5000)
        {
            int MsgId = Interlocked.Increment(ref FNetMsgID);
            var Data = new TNetMessage() { IsQuery = true, MsgID = MsgId, DataType = AMsgType, HostGUID = FHostGUID, Data = AData };

            // The awaiter is registered before the request goes out, so a fast reply finds it.
            var ResponseTask = GetResponseAsync(MsgId, AResponseTimeout);
            FNetManager.SendMessage(JsonConvert.SerializeObject(Data), ASocket, TParameters.DriverID, APort);
            // Blocks the calling thread for up to AResponseTimeout ms, 5000 by default.
            return ResponseTask.GetAwaiter().GetResult();
        }

        /// <summary>
        /// BroadCast локального драйвера для Обновления состояний школт 
        /// </summary>
        public void SendNetCommandWOAnswer(TNetRequestType AMsgType)
        {
            int MsgId = Interlocked.Increment(ref FNetMsgID);
            var Data = new TNetMessage() {IsQuery = true, MsgID = MsgId, DataType = AMsgType, HostGUID = FHostGUID, Data = "" };
            FNetManager.BroadcastMessage(JsonConvert.SerializeObject(Data), TParameters.DriverID, -1, false);
        }
    }

    // Информация для запросов по сети между локальным драйвером и сетевыми драйверами
    public class TNetMessage
    {
        /// <summary>
        /// Идентификатор сообщения драйвера-источника
        /// </summary>
        public long MsgID { get; set; }
        /// <summary>
        /// Идентификатор экземпляра драйвера-источника
        /// </summary>
        public Guid HostGUID { get; set; }
        /// <summary>
        /// Данные JSON
        /// </summary>
        public string Data { get; set; }
        /// <summary>
        /// Тип сообщения: Запрос/Ответ
        /// </summary>
        public bool IsQuery { get; set; }
        /// <summary>
        /// A field, not a property, but Json.NET still serializes it because it is public.
        /// </summary>
        public bool IsSDKOnline;
        /// <summary>
        /// Тип реквеста из перечисления (что и как сообщение обработать)
        /// </summary>
        public TNetRequestType DataType { get; set; }
    }
}
