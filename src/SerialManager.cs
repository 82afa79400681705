/*
 * Reads newline-terminated text from a serial port, carries any unfinished line over to the next
 * DataReceived event, and sorts each complete line by its prefix or content. Header lines are
 * collected and written at the top of every saved file. A block header sets the current block
 * number and, when that number lies between StartPoint and EndPoint, adds it to the current group
 * and restarts progress. Data lines from an in-range block accumulate until a STREAM_END line
 * writes the group to a CSV file under SavePath and empties it. Any other line containing END
 * clears IsReceivingData and raises OnStreamEnd.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace find_data.Util
{
    public class SerialManager
    {
        private SerialPort serialPort;
        private string buffer = "";

        // 블록-라인 그룹화
        private List<string> currentGroupLines = new List<string>();
        /// <summary>
        /// Holds the in-range block numbers seen since the last STREAM_END. A group is saved only
        /// when this list is nonempty, and its first and last entries name the file.
        /// </summary>
        private List<int> currentGroupBlockNums = new List<int>();
        /// <summary>
        /// Stays -1 until a block header is parsed, so data lines that arrive before any header
        /// fall outside a nonnegative StartPoint and are dropped.
        /// </summary>
        private int currentBlockNum = -1;

        public int StartPoint { get; set; } = 0;
        public int EndPoint { get; set; } = 0;
        public string SavePath { get; set; } = "";
        public bool IsReceivingData { get; set; } = false;

        // ✅ 이벤트
        public event Action<int> OnBlockStart;
        public event Action OnStreamEnd;
        public event Action<string> OnSensorLine;
        public bool IsOpen => serialPort?.IsOpen ?? false;


        // ✅ 시작 헤더 전용 리스트
        private List<string> initialHeaderLines = new List<string>();

        // ✅ 진행률 추적
        private ProgressTracker progressTracker = new ProgressTracker();

        /// <summary>
        /// Sets 8 data bits, no parity and one stop bit, and attaches the receive handler before
        /// the port is opened.
        /// </summary>
        public SerialManager(string portName, int baudRate = 115200)
        {
            serialPort = new SerialPort(portName, baudRate);
            serialPort.DataBits = 8;
            serialPort.Parity = Parity.None;
            serialPort.StopBits = StopBits.One;
            serialPort.DataReceived += SerialPort_DataReceived;
        }

        // ✅ 이벤트 핸들러 등록 메서드
        public void RegisterProgressHandlers(Action<int> onBlockStart, Action<int> onProgressUpdate)
        {
            // Handlers are added rather than replaced, so calling this twice invokes each callback
            // twice per event.
            progressTracker.OnBlockStart += onBlockStart;
            progressTracker.OnProgressUpdate += onProgressUpdate;
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // SerialPort raises this event on a thread-pool thread. The last piece of the
                // split is any text after the final newline, so the loop skips it and it becomes
                // the new buffer.
                buffer += serialPort.ReadExisting();
                string[] lines = buffer.Split('\n');

                for (int i = 0; i < lines.Length - 1; i++)
                {
                    // Trim also removes the carriage return left by CRLF line endings.
                    string line = lines[i].Trim();
                    System.Diagnostics.Debug.Print(line);

                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    OnSensorLine?.Invoke(line);

                    // ✅ 1) 헤더 줄 수집
                    if (IsHeaderLine(line))
                    {
                        initialHeaderLines.Add(line);
                        continue;
                    }

                    // ✅ 2) block 번호 포함된 시작 헤더
                    if (line.StartsWith("SD_block") || line.StartsWith("block"))
                    {
                        // The block number is the last space-separated token, so "SD_block 12"
                        // gives 12. A non-numeric last token leaves currentBlockNum unchanged.
                        string[] parts = line.Split(' ');
                        if (parts.Length >= 2 && int.TryParse(parts[parts.Length - 1], out int num))
                        {
                            currentBlockNum = num;

                            System.Diagnostics.Debug.Print($"[DEBUG] currentBlockNum: {currentBlockNum}");
                            System.Diagnostics.Debug.Print($"[DEBUG] StartPoint: {StartPoint}");
                            System.Diagnostics.Debug.Print($"[DEBUG] EndPoint: {EndPoint}");


                            // Out-of-range headers still update currentBlockNum, and that keeps
                            // their data lines out of the group.
                            if (num >= StartPoint && num <= EndPoint)
                            {
                                currentGroupBlockNums.Add(num);
                                currentGroupLines.Add(line);

                                progressTracker.StartNewBlock(num); // ✅ 진행률 추적 시작
                                OnBlockStart?.Invoke(num);
                            }
                        }
                    }
                    else if (line.Contains("STREAM_END"))
                    {
                        if (currentGroupBlockNums.Count > 0)
                        {
                            // A failed save is logged and the group dropped, so the lines after it
                            // are still handled and none is parsed twice.
                            try
                            {
                                SaveGroupToCsv(currentGroupLines, currentGroupBlockNums);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("[Save Error] " + ex.Message);
                            }
                        }
                        // Clearing even when no block numbers were collected drops data lines
                        // gathered after an earlier STREAM_END while currentBlockNum was still in
                        // range.
                        currentGroupLines.Clear();
                        currentGroupBlockNums.Clear();
                    }
                    else if (line.Contains("END"))
                    {
                        // Only lines without STREAM_END reach this point, because that test comes
                        // first and STREAM_END also contains END.
                        IsReceivingData = false;
                        OnStreamEnd?.Invoke();
                    }
                    else if ((line.Contains("sdata") || line.Contains("----")) && !line.Contains("####"))
                    {
                        // Lines containing #### are never stored. Other lines are filed under the
                        // block named by the most recent header.
                        if (currentBlockNum >= StartPoint && currentBlockNum <= EndPoint)
                        {
                            currentGroupLines.Add(line);
                            // IsReceivingData is only ever set to false in this class, so progress
                            // counting depends on the caller setting it to true.
                            if (IsReceivingData)
                                progressTracker.Increment(); // ✅ 진행률 증가
                        }
                    }
                }

                buffer = lines[lines.Length - 1];
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Serial Error] " + ex.Message);
            }
        }


        private bool IsHeaderLine(string line)
        {
            return line.StartsWith("Start!") ||
                   line.StartsWith("<RST") ||
                   line.StartsWith("ID") ||
                   line.StartsWith("TIME") ||
                   line.StartsWith("C3-");
        }

       
        private void SaveGroupToCsv(List<string> lines, List<int> blocks)
        {
            // ✅ 파일 이름: block_START_END.csv
            string fileName = $"block_{blocks.First()}_{blocks.Last()}.csv";
            // For example, blocks 3, 4 and 5 give block_3_5.csv, and StreamWriter overwrites any
            // existing file with that name.
            string fullPath = Path.Combine(this.SavePath, fileName);

            using (StreamWriter writer = new StreamWriter(fullPath))
            {
                // ✅ 1) 시작 헤더 저장
                foreach (string header in initialHeaderLines)
                    writer.WriteLine(header);

                writer.WriteLine("**************************************************************");
                writer.WriteLine("seq,accX,accY,accZ,gyroX,gyroY,gyroZ,G,Gyro_avg");

                // ✅ 2) sdata 라인 저장
                foreach (string line in lines)
                {
                    // The group's block header lines also pass through the parser, and any line
                    // for which it returns null is left out of the file.
                    string parsed = CsvDataParser.ParseLine(line);
                    if (parsed != null)
                        writer.WriteLine(parsed);
                }
            }
        }
        public void Open() => serialPort.Open();
        public void Close() => serialPort.Close();   
        /// <summary>
        /// The command string is written as given, with no newline added.
        /// </summary>
        public void Send(string command) => serialPort.Write(command);
        public void Send(byte[] bytes) => serialPort.Write(bytes, 0, bytes.Length);
        public void DiscardInBuffer() => serialPort.DiscardInBuffer();

    }
}
