/*
 * Drives a USB CAN adapter through CanApi: Init picks the adapter type number and baud rate and
 * loads the library, Open resets and starts one channel, and LoadSerialNumberList probes device
 * indices for serial numbers. Before each action, ClearBuffer empties the two frame collections.
 * After a command, SendCanFrameList holds the command frames that were sent and CanResultList
 * holds the decoded replies. DecodeResultData resends command frames until remote replies arrive.
 * It then polls and sends remote frames until every requested pipette id reports a finished frame
 * or the timeout passes, and returns each id's reply text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriRix.IoTDevice.Model.CAN;
using ObriRix.Logger;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices.CanDevice
{
    public class CanService
    {
        /// <summary>
        /// CAN卡类型
        /// </summary>
        private uint _canDeviceTypeNum;
        /// <summary>
        ///  CAN卡波特率
        /// </summary>
        private int _baudRate;
        /// <summary>
        /// Device index used by Open, Close and ClearBuffer. The parameterless constructor leaves
        /// it at 100; the other constructor replaces it before Init runs.
        /// </summary>
        private readonly uint _deviceIndex = 100;
        private uint _canPortIndex;
        private VCI_BOARD_INFO _deviceInfo = new();
        private VCI_CAN_OBJ[] _receivedDataBuff;
        private VCI_ERR_INFO[] _errInfo;
        public ILogger Logger { get; set; }
        private readonly CanApi _canApi = new();
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);
        /// <summary>
        /// DecodeResultData reads this collection for Remote, Kick and finished frames. On timeout
        /// it rebuilds it with a "Timeout" frame for each id that did not finish.
        /// </summary>
        internal BlockingCollection<CanFrame> CanResultList = new(); // 解码出的结果帧
        /// <summary>
        /// A non-empty collection makes DecodeResultData resend frames and raises a timeout of 3000
        /// ms or less to 5000 ms.
        /// </summary>
        internal BlockingCollection<CanFrame> SendCanFrameList = new(); // 当次发送的命令帧,用于确定是否需要补发远帧和去除防止干扰

        public CanService()
        {
            // Uses Init's defaults, USBCAN2 at 500, so the adapter type and library are set before
            // any Open.
            Init();
        }
        public CanService(uint deviceIndex)
        {
            _deviceIndex = deviceIndex;
            Init();
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="canType">Can卡类型 USBCAN2 MCAN</param>
        /// <param name="baudRate"></param>
        public void Init(string canType = "USBCAN2", int baudRate = 500)
        {
            // An unlisted type string leaves _canDeviceTypeNum unchanged, which is 0 on the first
            // call, but the string is still passed to LoadDll.
            switch (canType)
            {
                case "MRH-U":
                case "USBCAN2": _canDeviceTypeNum = 4; break;
                case "MRH-E": _canDeviceTypeNum = 6; break;
                case "MRH-T": _canDeviceTypeNum = 8; break;
            }
            this._baudRate = baudRate;
            _canApi.LoadDll(canType);
        }
        /// <summary>
        /// 打开某个CAN通道
        /// </summary>
        /// <param name="canPortIndex"></param>
        /// <returns></returns>
        internal (bool, string) Open(uint canPortIndex = 0)
        {
            // Releases the configured device first, so calling Open again reopens it from a closed
            // state. Channel selection, init and start follow in that order.
            Close();
            // 打开CAN所来的USB接口
            if (_canApi.VCI_OpenDevice(_canDeviceTypeNum, _deviceIndex, 0) != 1u)
                return (false, $"打开Can Index{_deviceIndex} 失败");
            // 设置CAN通讯的波特率及一些参数
            var canInitConfig = GetCanInitConfig(_baudRate);
            // Drops frames already queued on the channel before it is configured.
            _canApi.VCI_ClearBuffer(_canDeviceTypeNum, _deviceIndex, canPortIndex);
            if (_canApi.VCI_InitCAN(_canDeviceTypeNum, _deviceIndex, canPortIndex, ref canInitConfig) != 1u)
            {
                // A device that opened but failed InitCAN is closed again, so the returned failure
                // leaves nothing open.
                _canApi.VCI_CloseDevice(_canDeviceTypeNum, _deviceIndex);
                return (false, $"初始化Can Index{_deviceIndex} 失败");
            }

            // 启动CAN通讯
            _canApi.VCI_StartCAN(_canDeviceTypeNum, _deviceIndex, canPortIndex);
            // Stored only after a successful start, because ClearBuffer clears this channel later.
            _canPortIndex = canPortIndex;
            // The receive and error arrays are reallocated on every successful Open.
            _receivedDataBuff = new VCI_CAN_OBJ[500];
            _errInfo = new VCI_ERR_INFO[10];
            return (true, null);
        }


        /// <summary>
        /// 根据速率获取设置Can参数
        /// </summary>
        /// <param name="baudRate"></param>
        /// <returns></returns>
        private VCI_INIT_CONFIG GetCanInitConfig(int baudRate = 500)
        {
            // 配置初始化结构体
            VCI_INIT_CONFIG pInitConfig;
            // Only 1000 and 125 have their own settings. Any other rate falls back to the 500
            // case, so for example 250 configures Baud = 500000. AccMask of all ones with AccCode
            // 0 is used in every case.
            switch (baudRate)
            {
                case 1000:
                    pInitConfig = new VCI_INIT_CONFIG
                    {
                        AccCode = 0,
                        AccMask = 0xFFFFFFFF,
                        Timing0 = 0x00,
                        Timing1 = 0x14,
                        Filter = 0,
                        Mode = 0,
                        Baud = 1000000
                    };
                    break;
                case 125:
                    pInitConfig = new VCI_INIT_CONFIG
                    {
                        AccCode = 0,
                        AccMask = 0xFFFFFFFF,
                        Timing0 = 3,
                        Timing1 = 28,
                        Filter = 0,
                        Mode = 0,
                        Baud = 125000
                    };
                    break;
                case 500:
                default:
                    pInitConfig = new VCI_INIT_CONFIG
                    {
                        AccCode = 0,
                        AccMask = 0xFFFFFFFF,
                        Timing0 = 0x00,
                        Timing1 = 0x1C,
                        Filter = 0,
                        Mode = 0,
                        Baud = 500000
                    };
                    break;
            }
            return pInitConfig;
        }
        /// <summary>
        /// 获取CAN
        /// </summary>
        /// <returns></returns>
        public IDictionary<uint, string> LoadSerialNumberList()
        {
            IDictionary<uint, string> result = new Dictionary<uint, string>();
            // Probes indices 0 to 9 and keys the result by index. An index whose device does not
            // open is skipped rather than reported.
            for (uint deviceIndex = 0; deviceIndex < 10; deviceIndex++)
            {
                // Each probe opens and closes its own index and does not touch _deviceIndex.
                var (isSuccess, sn) = ReadSerialNumber(deviceIndex);
                if (!isSuccess) continue;
                result.Add(deviceIndex, sn);
                Console.WriteLine("SN:" + sn);
            }

            return result;
        }
        /// <summary>
        /// 获取SN
        /// </summary>
        /// <param name="deviceIndex"></param>
        /// <returns></returns>
        private (bool isSuccess, string msg) ReadSerialNumber(uint deviceIndex)
        {
            // 打开CAN所来的USB接口
            if (_canApi.VCI_OpenDevice(_canDeviceTypeNum, deviceIndex, 0) != 1u)
                return (false, $"打开Can Index{deviceIndex} 失败");
            try
            {
                _canApi.VCI_ReadBoardInfo(_canDeviceTypeNum, deviceIndex, ref _deviceInfo);
                // Each byte of the serial field becomes one char. Padding NULs and then whitespace
                // are trimmed before returning.
                string serialNumber = string.Join("", _deviceInfo.str_Serial_Num.Select(x => (char)x));
                // Passes the probed index, so Close shuts this device and not _deviceIndex.
                Close((int)deviceIndex);
                return (true, serialNumber.Trim('\0').Trim());
            }
            catch (Exception ex)
            {
                return (false, "异常" + ex.Message);
            }
        }
        /// <summary>
        /// 执行动作前必须调一次 用于清除遗留数据
        /// </summary>
        public void ClearBuffer()
        {
            // New collections are created instead of emptied, so frames from an earlier action
            // can't be counted against ids in the next decode.
            SendCanFrameList = new BlockingCollection<CanFrame>();
            CanResultList = new BlockingCollection<CanFrame>();
            _canApi.VCI_ClearBuffer(_canDeviceTypeNum, _deviceIndex, _canPortIndex);
            Thread.Sleep(1);
        }
        public IDictionary<uint, string> DecodeResultData(IEnumerable<uint> idList, bool isAllResult = true,
            bool isKeepReceive = false, double millisecondsTimeout = -1)
        {
            // A value of 0 or less means use Timeout, 15 s by default. Example: 2000 with frames
            // pending becomes 5000.
            if (millisecondsTimeout <= 0)
                millisecondsTimeout = Timeout.TotalMilliseconds;
            if (millisecondsTimeout <= 3000 && SendCanFrameList.Count > 0)
                millisecondsTimeout = 5000;// 至少5s

            Stopwatch stopwatchTimeout = Stopwatch.StartNew();
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Phase one steps through the distinct Index values of the sent frames in ascending
            // order, until the timeout has passed.
            if (SendCanFrameList.Any())
            {
                var resendCount = 0;
                var sendIndexs = SendCanFrameList.Select(x => x.Index).Distinct().OrderBy(x => x).ToList();
                var i = 0;
                while (i < sendIndexs.Count && stopwatchTimeout.ElapsedMilliseconds < millisecondsTimeout)
                {
                    // Keeps the frames at this step whose Remote-reply count for their Id equals
                    // their Index, meaning they are still one reply short. If none qualify, the
                    // step is skipped.
                    List<CanFrame> stepFrames = SendCanFrameList
                        .Where(x => x.Index == sendIndexs[i] && CanResultList.Count(t => t.Id == x.Id && t.Mode == PackageType.Remote) == x.Index).ToList();
                    if (stepFrames.Count == 0)
                    {
                        i++;
                        continue;
                    }
                    foreach (var canFrame in stepFrames)
                    {
                        // Kick frames go out on Id + 1024; other modes go out on their own Id.
                        var sendId = canFrame.Mode == PackageType.Kick ? canFrame.Id + 1024 : canFrame.Id;
                        SendData(sendId, 0, canFrame.Data);
                    }
                    // On the last step the frames are sent a second time on their plain Id and
                    // phase one ends without waiting for replies.
                    if (i == sendIndexs.Count - 1)
                    {
                        foreach (var canFrame in stepFrames)//补发（exe）
                            SendData(canFrame.Id, 0, canFrame.Data);
                        break;
                    }
                    stopwatch.Restart();

                    // Kick frames get 1000 ms for replies and other modes get 200 ms. The mode of
                    // the first frame decides for the whole step.
                    while (stopwatch.ElapsedMilliseconds <= (stepFrames.FirstOrDefault()?.Mode == PackageType.Kick ? 1000 : 200))
                    {
                        var receiveResult = ReceiveCanData();
                        if (!receiveResult)
                        {
                            Thread.Sleep(1);
                            continue;
                        }
                        else
                        {
                            // The step is done once each frame has more Remote replies than its
                            // Index. Example: Index 0 needs one reply.
                            var isSendFinish = stepFrames.All(x => CanResultList.Count(t => t.Id == x.Id && t.Mode == PackageType.Remote) > x.Index);
                            if (isSendFinish)
                            {
                                i++;
                                break;//至少收完一枪进入下一条指令的解码
                            }
                        }
                    }
                    //补发逻辑
                    //补发mix指令涉及2把枪起始下标为0,1时循环四次
                    if (sendIndexs.Count == 2 && resendCount++ >= 3)
                    {
                        // resendCount reads 0, 1, 2, 3 on successive passes and the check is true
                        // at 3. With two indices, a step that still lacks replies is abandoned
                        // after four passes.
                        resendCount = 0;
                        i++;
                    }
                }
            }
            else
            {
                // With nothing sent, it reads at least 20 times and keeps reading while data
                // arrives, sleeping 1 ms every fourth pass. It returns null instead of a
                // dictionary.
                var receiveResult = true;
                for (var i = 0; i < 20 || receiveResult; i++)
                {
                    receiveResult = ReceiveCanData();
                    if (i % 4 == 0)
                        Thread.Sleep(1);
                }
                return null;
            }
            // Cleared so the idle timer starts again on the first poll of phase two.
            stopwatch = null;

            // Ids that already have a finished frame drop out before waiting begins. An empty
            // idList skips waiting entirely.
            var waitFinishIds =
                idList.ToList().Where(x => !CanResultList.Any(t => t.Id == x && t.IsFinish)).ToList();
            while (waitFinishIds.Any())
            {
                // The timeout is measured from the start of the call, so time spent in phase one
                // counts against it.
                if (stopwatchTimeout.ElapsedMilliseconds >= millisecondsTimeout)
                {
                    stopwatchTimeout.Stop();
                    foreach (var waitFinishId in waitFinishIds)
                    {
                        var receivedBytes = CanResultList
                            .Where(x => x.Id == waitFinishId && x.Mode == PackageType.Data)
                            .SelectMany(x => x.Data).ToArray();
                        // Logs the partial text received for the id. An id with no frames is
                        // logged only when the timeout exceeds 200 ms.
                        if (receivedBytes.Any())
                        {
                            Logger?.LogError($"移液枪#{waitFinishId}收取执行动作返回帧超时Timeout,已收取此枪数据:{Encoding.ASCII.GetString(receivedBytes)}", LogEvent.Error);
                        }
                        else if (millisecondsTimeout > 200)
                        {
                            Logger?.LogError($"移液枪#{waitFinishId}收取执行动作返回帧超时Timeout,此枪未收取任何返回帧", LogEvent.Error);
                        }
                    }

                    // Removes the unfinished ids' frames and puts a single "Timeout" frame for
                    // each of them in their place.
                    var keptFrames = CanResultList.Where(x => !waitFinishIds.Contains(x.Id)).ToList();
                    CanResultList = new BlockingCollection<CanFrame>();
                    foreach (var frame in keptFrames) CanResultList.TryAdd(frame);
                    waitFinishIds.ToList().ForEach(x => CanResultList.Add(new CanFrame { Id = x, Data = Encoding.ASCII.GetBytes("Timeout") }));
                    break;
                }

                if (stopwatch == null) stopwatch = Stopwatch.StartNew();
                var receiveResult = ReceiveCanData();
                if (!receiveResult)
                {
                    // In the last second before the timeout, every idle poll sends remote frames
                    // to all ids that are still waiting.
                    if (stopwatchTimeout.ElapsedMilliseconds >= millisecondsTimeout - 1000)
                    {
                        SendRemoteFrame(waitFinishIds.ToArray());
                    }
                    else if (stopwatch?.ElapsedMilliseconds > 100)
                    {
                        // Earlier than that, after 100 ms without progress, remote frames go only
                        // to ids that have a Kick frame but no finished frame.
                        var kickedIds = CanResultList.Where(x => x.Mode == PackageType.Kick).Select(x => x.Id)
                            .ToList(); //发远帧的Id
                        var finishedIds = CanResultList.Where(x => x.IsFinish).Select(x => x.Id).ToList(); // 已经执行完成的Id
                        var resendIds = kickedIds.Where(x => !finishedIds.Contains(x))
                            .ToArray(); // 需要补发等待这些Ip执行完成的发才发Id
                        if (resendIds.Any())
                        {
                            Logger?.LogDebug($"补发远程帧:{stopwatch.ElapsedMilliseconds}ms", LogEvent.Debug);
                            SendRemoteFrame(resendIds);
                        }
                    }
                    Thread.Sleep(2);
                }
                else
                {
                    // Any received data re-checks which ids are still waiting and restarts the
                    // idle timer while some remain.
                    waitFinishIds = waitFinishIds.Where(x => !CanResultList.Any(t => t.Id == x && t.IsFinish))
                        .ToList();
                    if (waitFinishIds.Any())
                        stopwatch.Restart();
                }
            }

            // Joins each id's Data frames in list order. Example: "AB" then "CD" gives "AB" + "CD"
            // = "ABCD". With isAllResult false, only frames flagged IsFinish count.
            return CanResultList.Where(x => x.Mode == PackageType.Data && (x.IsFinish || isAllResult)).GroupBy(x => x.Id)
                .OrderBy(x => x.Key).ToDictionary(k => k.Key,
                    v => Encoding.ASCII.GetString(v.SelectMany(x => x.Data).ToArray()));
        }

        public async Task<IDictionary<uint, string>> DecodeResultDataAsync(IEnumerable<uint> idList, bool isAllResult = true,
            bool isKeepReceive = false, double millisecondsTimeout = -1)
        {
            if (millisecondsTimeout <= 0)
                millisecondsTimeout = Timeout.TotalMilliseconds;
            // The default timeout is resolved here before the synchronous decode runs on the
            // thread pool.
            return await Task.Run(() => DecodeResultData(idList, isAllResult, isKeepReceive, millisecondsTimeout));
        }

        private void SendRemoteFrame(params uint[] pipetteIds)
        {
            // The id is shifted left by 5 bits and sent with eight zero bytes. Example: id 3 gives
            // 96.
            foreach (var pipetteId in pipetteIds)
                SendData(pipetteId << 5, 1, new byte[8]);
        }
        public bool Close(int index = -1)
        {
            try
            {
                uint deviceIndex = default;
                // -1 selects the configured device; other values close that index, as
                // ReadSerialNumber does.
                if (index == -1)
                    deviceIndex = _deviceIndex;
                else
                    deviceIndex = (uint)index;
                _canApi.VCI_CloseDevice(_canDeviceTypeNum, deviceIndex);
            }
            catch (SEHException ex)
            {
                // Errors, including SEHException from the native call, are printed and reported as
                // false rather than thrown.
                Console.WriteLine(ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
            return true;
        }
        private static readonly object LockThread = new object();

        /// <summary>
        /// 发送一帧：canId 为帧ID，remoteFlag 1 为远程帧
        /// </summary>
        public void SendData(uint canId, int remoteFlag, byte[] data)
        {
            _canApi.Transmit(_canDeviceTypeNum, _deviceIndex, _canPortIndex, canId, remoteFlag, data);
        }

        /// <summary>
        /// 读取适配器收到的帧加入 CanResultList，有数据时返回 true
        /// </summary>
        public bool ReceiveCanData()
        {
            var frames = _canApi.Receive(_canDeviceTypeNum, _deviceIndex, _canPortIndex, _receivedDataBuff);
            foreach (var (id, mode, data, isFinish) in frames)
                CanResultList.Add(new CanFrame { Id = id, Mode = (PackageType)mode, Data = data, IsFinish = isFinish });
            return frames.Count > 0;
        }
    }
}
