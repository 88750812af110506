/*
 * Drives a CAN adapter through CanApi's VCI calls to send queued frames to pipetting devices and
 * collect their replies. The constructors call Init, which picks the device type number and loads
 * the library; Open then opens the device index CanId, starts the chosen port and allocates the
 * receive buffers. Callers fill PendingCanFrameList, and DecodeResultData sends those frames in
 * steps by Index. It then polls until every requested id has a finishing frame in CanResultList or
 * the timeout passes, and returns each id's data joined as ASCII text.
 */
using ObriRix.IoTDevice.Enums.CAN;
using ObriRix.IoTDevice.Model.CAN;
using ObriRix.IoTDevice.Model.Paramter;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObriRix.IoTDevice.Client.Hamilton
{
    public partial class HamiltonCanClient
    {
        private readonly CanApi _canApi = new CanApi();
        private readonly ILogger _logger;

        /// <summary>
        /// Used as the device index in every open, clear and close call.
        /// </summary>
        public uint CanId { get; private set; }

        public string CanSerialNumber { get; private set; }

        /// <summary>
        /// Channel on the device; Open overwrites it with the port it actually started.
        /// </summary>
        public uint CanPortId { get; private set; }

        public uint CanDeviceTypeNum { get; private set; }

        /// <summary>
        /// Kilobits per second; GetCanInitConfig only distinguishes 1000 and 125, and anything else
        /// runs at 500.
        /// </summary>
        public int BaudRate { get; private set; }

        private VCI_BOARD_INFO _deviceInfo;

        /// <summary>
        /// Received frames; DecodeResultData replaces this instance on timeout, so callers must not
        /// keep a reference to an older one.
        /// </summary>
        public BlockingCollection<CanFrame> CanResultList = new BlockingCollection<CanFrame>();

        private VCI_CAN_OBJ[] _receivedDataBuff;

        private VCI_ERR_INFO[] _errInfo;

        /// <summary>
        /// Frames waiting to be sent; their Index groups them into send steps, lowest first.
        /// </summary>
        public BlockingCollection<CanFrame> PendingCanFrameList = new BlockingCollection<CanFrame>();

        /// <summary>
        /// Used by DecodeResultData whenever no positive timeout is given.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);

        public HamiltonCanClient(PipettorCanBoxConfig config, ILogger? logger = null) : this(config.CanId, config.CanBoxPortId, config.CanSerialNumber, logger)
        {

        }

        /// <summary>
        /// Runs Init with its defaults, so every instance starts as type 4 at 500 kbit/s until Init
        /// is called again.
        /// </summary>
        private HamiltonCanClient()
        {
            Init();
        }

        public HamiltonCanClient(uint canId, uint canPortId, string canSerialNumber, ILogger? logger = null) : this()
        {
            CanId = canId;
            CanPortId = canPortId;
            CanSerialNumber = canSerialNumber;
            _logger = logger;
        }

        public void Init(string canType = "USBCAN2", int baudRate = 500)
        {
            // Unknown type names fall back to 4, the same as USBCAN2.
            CanDeviceTypeNum = canType switch
            {
                "MRH-U" or "USBCAN2" => 4, //高速USB2.0接口
                "MRH-E" => 6, //E类CAN，带隔离带数字I/O
                "MRH-T" => 8,
                _ => 4
            };

            BaudRate = baudRate;

            _canApi.LoadDll(canType);
        }

        internal (bool success, string errorMessage) Open(uint? canPortIndex = null)
        {
            var canPindex = canPortIndex ?? CanPortId;
            // Closes first so that calling Open twice reopens the device instead of failing on a
            // device that is already open.
            Close();
            if (_canApi.VCI_OpenDevice(CanDeviceTypeNum, CanId, 0) != 1)
                return (false, $"无法打开CAN设备，设备索引 {CanId}");

            var init_config = GetCanInitConfig(BaudRate);
            _canApi.VCI_ClearBuffer(CanDeviceTypeNum, CanId, canPindex);
            if (_canApi.VCI_InitCAN(CanDeviceTypeNum, CanId, canPindex, ref init_config) != 1)
            {
                // The device is closed again if port setup fails, so a failed Open leaves nothing
                // open.
                _canApi.VCI_CloseDevice(CanDeviceTypeNum, CanId);
                return (false, $"初始化CAN设备失败，设备索引 {CanId}");
            }

            _canApi.VCI_StartCAN(CanDeviceTypeNum, CanId, canPindex);
            // The port is stored only after setup succeeds, so a failed Open with an override
            // keeps the previous CanPortId.
            CanPortId = canPindex;

            _receivedDataBuff = new VCI_CAN_OBJ[500];
            _errInfo = new VCI_ERR_INFO[10];

            return (true, null);
        }

        private VCI_INIT_CONFIG GetCanInitConfig(int baudRate = 500)
        {
            // Example: 250 matches no case and gets the 500000 baud settings.
            return baudRate switch
            {
                1000 => new VCI_INIT_CONFIG()
                {
                    Baud = 1000000,
                    Timing0 = 0,
                    Timing1 = 0x14
                },
                125 => new VCI_INIT_CONFIG()
                {
                    Baud = 125000,
                    Timing0 = 0x03,
                    Timing1 = 0x1C
                },
                _ => new VCI_INIT_CONFIG()
                {
                    Baud = 500000,
                    Timing0 = 0,
                    Timing1 = 0x1C
                }
            };
        }

        /// <summary>
        /// Uses a throwaway default client to probe device indices 0 to 9 and returns only those
        /// that opened, keyed by index.
        /// </summary>
        public static IDictionary<uint, string> LoadSerialNumberList()
        {
            var serialNumbers = new Dictionary<uint, string>();
            var client = new HamiltonCanClient();
            for (uint i = 0; i < 10; i++)
            {
                var (state, SN) = client.ReadSerialNumber(i);
                if (state)
                {
                    serialNumbers.Add(i, SN);
                    Console.WriteLine("SN: " + SN);
                }
            }

            return serialNumbers;
        }

        private (bool success, string SNCode) ReadSerialNumber(uint deviceIndex)
        {
            if (_canApi.VCI_OpenDevice(CanDeviceTypeNum, deviceIndex, 0) != 1)
                return (false, $"无法打开CAN设备，设备索引 {deviceIndex}");
            try
            {
                _canApi.VCI_ReadBoardInfo(CanDeviceTypeNum, deviceIndex, ref _deviceInfo);
                // The serial field is read byte by byte as characters, and trailing NULs and
                // spaces are removed.
                string serialNumber = string.Join("", _deviceInfo.str_Serial_Num.Select(x => (char)x)).Trim('\0').Trim();
                Close((int)deviceIndex);
                return (true, serialNumber);
            }
            catch (Exception ex)
            {
                // On failure the error text is returned in the serial-number slot, and the caller
                // discards it because success is false.
                return (false, "错误：" + ex.Message);
            }
        }

        static readonly object _lockThread = new object();

        /// <summary>
        /// Empties both frame collections and the adapter's receive buffer for the current port.
        /// </summary>
        public void ClearBuffer()
        {
            while (PendingCanFrameList.TryTake(out _))
            {
            }

            while (CanResultList.TryTake(out _))
            {
            }

            _canApi.VCI_ClearBuffer(CanDeviceTypeNum, CanId, CanPortId);
            Thread.Sleep(1);
        }

        public IDictionary<uint, string> DecodeResultData(IEnumerable<uint> idList, bool isAllResult = true, bool isKeepReceive = false, double? millisecondsTimeout = -1, CancellationToken cancellationToken = default)
        {
            // Example: null, 0 or -1 become Timeout, which is 60000 ms by default.
            millisecondsTimeout = millisecondsTimeout is null or <= 0 ? Timeout.TotalMilliseconds : millisecondsTimeout;
            // With frames to send, a timeout of 3000 ms or less is raised to 5000; for example,
            // 2000 becomes 5000 while 4000 is kept.
            millisecondsTimeout = (millisecondsTimeout <= 3000 && PendingCanFrameList.Count > 0) ? 5000 : millisecondsTimeout;

            var stopwatch = Stopwatch.StartNew();
            var stepStopwatch = Stopwatch.StartNew();

            if (PendingCanFrameList.Any())
            {
                #region 发送数据
                int resendCount = 0;
                // Each distinct Index is one send step, taken in ascending order.
                var sendIndexs = PendingCanFrameList.Select(x => x.Index).Distinct().OrderBy(x => x).ToList();
                for (int i = 0; i < sendIndexs.Count && stopwatch.ElapsedMilliseconds < millisecondsTimeout && !cancellationToken.IsCancellationRequested;)
                {
                    // A frame with Index n is due only when exactly n remote replies for its Id
                    // are recorded. For example, Index 0 goes out before any reply and Index 1
                    // after the first; a step with nothing due is skipped.
                    var stepFrames = PendingCanFrameList.Where(x => x.Index == sendIndexs[i] && CanResultList.Count(t => t.Id == x.Id && t.Mode == CanFrameType.Remote) == x.Index).ToList();
                    if (stepFrames.Count == 0)
                    {
                        i++;
                        continue;
                    }

                    foreach (var cf in stepFrames)
                    {
                        // Kick frames go out on their Id plus 0x400.
                        var id = cf.Mode == CanFrameType.Kick ? cf.Id + 0x400 : cf.Id;
                        SendData(id, 0, cf.Data);
                    }

                    // The last step is sent a second time on the plain Id, and sending ends
                    // without waiting for replies.
                    if (i == sendIndexs.Count - 1)
                    {
                        foreach (var cf in stepFrames)
                            SendData(cf.Id, 0, cf.Data);
                        break;
                    }

                    stepStopwatch.Restart();
                    // A step waits 1000 ms when its first frame is a Kick and 200 ms otherwise,
                    // and advances once every frame has more than Index remote replies.
                    while (stepStopwatch.ElapsedMilliseconds <= (stepFrames.FirstOrDefault()?.Mode == CanFrameType.Kick ? 1000 : 200))
                    {
                        if (!ReceiveCanData())
                        {
                            Thread.Sleep(1);
                            continue;
                        }

                        var allAnswered = stepFrames.All(x => CanResultList.Count(t => t.Id == x.Id && t.Mode == CanFrameType.Remote) > x.Index);
                        if (allAnswered)
                        {
                            i++;
                            break;
                        }
                    }

                    // With exactly two steps, the counter forces the step forward on the fourth
                    // pass, after three retries. Other step counts keep retrying until timeout or
                    // cancellation.
                    if (sendIndexs.Count == 2 && !(resendCount++ < 3))
                    {
                        resendCount = 0;
                        i++;
                    }
                }
                #endregion

            }
            else
            {
                var flag = true;
                // The single | keeps the loop running past 20 passes for as long as the last
                // receive returned true. This branch drains input only and returns null.
                for (var i = 0; i < 20 | flag; i++)
                {
                    flag = ReceiveCanData();
                    if (i % 4 == 0)
                        Thread.Sleep(1);
                }
                return null;
            }

            stepStopwatch = null;
            // These ids still lack a finishing frame.
            var waitFinishIds = idList.ToList().Where(x => !CanResultList.Any(t => t.Id == x && t.IsFinish)).ToList();
            while (waitFinishIds.Any())
            {
                if (stopwatch.ElapsedMilliseconds >= millisecondsTimeout || cancellationToken.IsCancellationRequested)
                {
                    stopwatch.Stop();

                    // Every frame of an unfinished id is dropped, and a "Timeout" frame is added
                    // in its place, so partial data is not returned for that id.
                    var keptResults = CanResultList.Where(x => !waitFinishIds.Contains(x.Id)).ToList();
                    CanResultList = new BlockingCollection<CanFrame>();
                    foreach (var item in keptResults)
                        CanResultList.TryAdd(item);

                    waitFinishIds.ToList().ForEach(x => CanResultList.Add(new CanFrame { Id = x, Data = Encoding.ASCII.GetBytes("Timeout") }));

                    break;
                }
                // Measures idle time since the last useful receive.
                stepStopwatch ??= Stopwatch.StartNew();

                if (!ReceiveCanData())
                {
                    // In the final second before the timeout, every waiting id is polled with a
                    // remote frame on each idle pass.
                    if (stopwatch.ElapsedMilliseconds >= (millisecondsTimeout - 1000))
                    {
                        SendRemoteFrame(waitFinishIds.ToArray());
                    }
                    else if (stepStopwatch?.ElapsedMilliseconds > 100)
                    {
                        // Otherwise, after 100 ms without progress, only ids that were kicked but
                        // have not finished are polled.
                        var kickedIds = CanResultList.Where(x => x.Mode == CanFrameType.Kick).Select(x => x.Id).ToList();
                        var finishedIds = CanResultList.Where(x => x.IsFinish).Select(x => x.Id).ToList();
                        var unfinishedKickIds = kickedIds.Where(x => !finishedIds.Contains(x)).ToArray();
                        if (unfinishedKickIds.Any())
                        {
                            SendRemoteFrame(unfinishedKickIds);
                        }
                    }

                    Thread.Sleep(2);
                }
                else
                {
                    // The idle timer restarts only while ids remain, because the loop ends once
                    // none are left.
                    waitFinishIds = waitFinishIds.Where(x => !CanResultList.Any(t => t.Id == x && t.IsFinish)).ToList();

                    if (waitFinishIds.Any())
                        stepStopwatch.Restart();
                }
            }

            // Because | binds tighter than &&, this keeps Mode 0 frames that are finished or, when
            // isAllResult is set, all of them. For example, id 3 frames "OK" and "12" become
            // "OK12".
            return CanResultList.Where(x => x.Mode == 0 && x.IsFinish | isAllResult)
                .GroupBy(x => x.Id)
                .OrderBy(x => x.Key)
                .ToDictionary(k => k.Key, v => Encoding.ASCII.GetString(v.SelectMany(x => x.Data).ToArray()));
        }

        public Task<IDictionary<uint, string>> DecodeResultDataAsync(IEnumerable<uint> idList, bool isAllResult = true, bool isKeepReceive = false, double? millisecondsTimeout = null, CancellationToken cancellationToken = default)
        {
            // Runs the blocking decode on the thread pool; a token that is already cancelled stops
            // it before it starts.
            return Task.Run(() => DecodeResultData(idList, isAllResult, isKeepReceive, millisecondsTimeout, cancellationToken), cancellationToken);
        }


        private void SendRemoteFrame(params uint[] pipetteIds)
        {
            foreach (var pipetteId in pipetteIds)
            {
                // The pipette id is shifted left by five bits; for example, 3 becomes 0x60. It is
                // sent with flag 1 and eight zero bytes.
                var id = pipetteId << 0x05;
                SendData(id, 1, new byte[8]);
            }
        }

        /// <summary>
        /// 关闭设备，可以传入索引用于关闭指定设备
        /// </summary>
        public bool Close(int index = -1)
        {
            try
            {
                // -1 means the client's own CanId; ReadSerialNumber passes a probed index instead.
                var i = index == -1 ? CanId : (uint)index;
                // The close result is discarded, so true means only that no exception was thrown.
                _ = _canApi.VCI_CloseDevice(CanDeviceTypeNum, i);
            }
            catch (Exception ex)
            {
                Console.WriteLine("关闭设备时发生错误: " + ex.Message);
                return false;
            }
            return true;
        }

    }
}
