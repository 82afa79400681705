/*
 * Tests SerialManager end to end against a Python stub board, and tests CsvDataParser and
 * ProgressTracker directly. Board starts the stub with a temp file holding the stream and a fresh
 * port path, then waits for the stub's ready line. Transfer sends one command and blocks until
 * OnStreamEnd, so each call uses up one replay of the stream. Capture chains these into a single
 * save and returns the lines of the CSV written to a new temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace find_data.Util.Tests
{
    // Runs stubs/board.py on a pseudo-terminal that streams the given text for each command.
    sealed class Board : IDisposable
    {
        /// <summary>
        /// A new Guid per instance gives each board its own port path, and the path is passed to
        /// the stub as its last argument.
        /// </summary>
        public readonly string Port = Path.Combine(Path.GetTempPath(), "ttyBOARD" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time, so board.py is found
        /// relative to the tests folder whatever the working directory is.
        /// </summary>
        public Board(string stream, [CallerFilePath] string source = "")
        {
            string streamFile = Path.GetTempFileName();
            File.WriteAllText(streamFile, stream);
            string board = Path.Combine(Path.GetDirectoryName(source), "..", "stubs", "board.py");
            process = Process.Start(new ProcessStartInfo("python3", new[] { board, streamFile, Port }) { RedirectStandardOutput = true });
            // This waits for the stub's first line before returning, so the port exists before
            // SerialManager opens it; any other first line fails the test.
            Assert.Equal("ready", process.StandardOutput.ReadLine());
        }

        /// <summary>
        /// The stub prints each command it receives as a Python bytes literal, for example
        /// b'START\n'.
        /// </summary>
        public string ReadCommand() => process.StandardOutput.ReadLine();

        public void Dispose()
        {
            // Waiting for exit after Kill ensures the stub is gone before the next test starts its
            // own.
            process.Kill();
            process.WaitForExit();
        }
    }

    public class SerialManagerTests
    {
        /// <summary>
        /// With range 3..4 this gives rows 2, 3 and 4: both data lines under SD_block 3, plus the
        /// line under the plain "block 4" header. Block 2's row, block 5's row and the "----" line
        /// are left out.
        /// </summary>
        private const string Stream =
            "Start!\nID 7\nTIME 09:00\nSD_block 2\nsdata 1 1 1 1 1 1 1 1 1\n" +
            "SD_block 3\nsdata 2 2 2 2 2 2 2 2 2\nsdata 3 3 3 3 3 3 3 3 3\n" +
            "block 4\nsdata 4 4 4 4 4 4 4 4 4\nSD_block 5\nsdata 5 5 5 5 5 5 5 5 5\n----\nSTREAM_END\nEND\n";

        // Sends a command and waits for the board's END.
        private static void Transfer(SerialManager serial)
        {
            var ended = new ManualResetEventSlim();
            // The handler is removed after the wait, so repeated Transfer calls on one
            // SerialManager don't pile up subscriptions.
            serial.OnStreamEnd += ended.Set;
            serial.Send("go\n");
            Assert.True(ended.Wait(5000), "no END");
            serial.OnStreamEnd -= ended.Set;
        }

        private static string[] Capture(string stream, int start, int end, string expectedFile)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            using var board = new Board(stream);
            // The stub does nothing until Transfer sends its command.
            var serial = new SerialManager(board.Port) { StartPoint = start, EndPoint = end, SavePath = dir };
            serial.Open();
            Transfer(serial);
            serial.Close();
            // The file name comes from the blocks saved, in the form block_FIRST_LAST.csv.
            return File.ReadAllLines(Path.Combine(dir, expectedFile));
        }

        [Fact]
        public void OpenAndClose()
        {
            using var board = new Board("");
            var serial = new SerialManager(board.Port, 9600);
            serial.Open();
            Assert.True(serial.IsOpen);
            serial.Close();
            Assert.False(serial.IsOpen);
        }

        [Fact]
        public void Send_ReachesBoard()
        {
            using var board = new Board("");
            var serial = new SerialManager(board.Port);
            serial.Open();
            serial.DiscardInBuffer();
            serial.Send("START\n");
            // Text is sent unchanged, newline included.
            Assert.Equal(@"b'START\n'", board.ReadCommand());
            serial.Send(new byte[] { 0x01, 0x7f });
            // Byte arrays reach the board exactly as given.
            Assert.Equal(@"b'\x01\x7f'", board.ReadCommand());
            serial.Close();
        }

        [Fact]
        public void OnSensorLine_GetsEachNonEmptyLineWholeAcrossReads()
        {
            // The stream ends mid-line, so its tail is finished by the next transfer.
            using var board = new Board("ID 7\r\n\n  \nsdata 1\nEND\nsda");
            var serial = new SerialManager(board.Port);
            var lines = new List<string>();
            serial.OnSensorLine += lines.Add;
            serial.Open();
            Transfer(serial);
            Transfer(serial);
            serial.Close();
            // "ID 7\r\n" loses its CR, the empty and blank lines are skipped, and the unterminated
            // "sda" waits for the second replay, which joins it onto "ID 7".
            Assert.Equal(new[] { "ID 7", "sdata 1", "END", "sdaID 7", "sdata 1", "END" }, lines);
        }

        [Fact]
        public void StreamEnd_SavesBlocksInRange()
        {
            // The lines before the first block header come first, then a star line and the column
            // header, then one row per data line in range.
            Assert.Equal(new[]
            {
                "Start!", "ID 7", "TIME 09:00",
                "**************************************************************",
                "seq,accX,accY,accZ,gyroX,gyroY,gyroZ,G,Gyro_avg",
                "2,2,2,2,2,2,2,2,2", "3,3,3,3,3,3,3,3,3", "4,4,4,4,4,4,4,4,4"
            }, Capture(Stream, 3, 4, "block_3_4.csv"));
        }

        [Fact]
        public void StreamEnd_SkipsHeaderWithoutNumberAndDataBeforeAnyBlock()
        {
            // The data line before any header is dropped. "SD_block end" has no number, so the row
            // after it stays in block 3. With range 0..3, only block 3 is saved, so the file is
            // block_3_3.csv.
            string[] rows = Capture("sdata 0 0 0 0 0 0 0 0 0\nSD_block 3\nsdata 1 1 1 1 1 1 1 1 1\n" +
                "SD_block end\nsdata 2 2 2 2 2 2 2 2 2\nSTREAM_END\nEND\n", 0, 3, "block_3_3.csv");
            // Without Start!/ID/TIME lines, only the star line and the column header come before
            // the rows.
            Assert.Equal(new[] { "1,1,1,1,1,1,1,1,1", "2,2,2,2,2,2,2,2,2" }, rows[2..]);
        }

        [Fact]
        public void StreamEnd_FailedSaveKeepsLaterLinesAndDropsTheGroup()
        {
            // The folder doesn't exist yet, so the first save fails.
            string dir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "missing");
            using var board = new Board(Stream);
            var serial = new SerialManager(board.Port) { StartPoint = 3, EndPoint = 4, SavePath = dir };
            serial.Open();
            Transfer(serial);
            Directory.CreateDirectory(dir);
            Transfer(serial);
            serial.Close();
            string[] rows = File.ReadAllLines(Path.Combine(dir, "block_3_4.csv"));
            // The data rows appear once, at the end, after eight header-type lines, so the failed
            // first group's rows are not written by the second save.
            Assert.Equal(new[] { "2,2,2,2,2,2,2,2,2", "3,3,3,3,3,3,3,3,3", "4,4,4,4,4,4,4,4,4" }, rows[8..]);
        }

        [Fact]
        public void Progress_ReportsBlocksInRangeAndPercentsWhileReceiving()
        {
            using var board = new Board(Stream);
            var serial = new SerialManager(board.Port) { StartPoint = 3, EndPoint = 4 };
            var blocks = new List<int>();
            var trackedBlocks = new List<int>();
            var percents = new List<int>();
            serial.OnBlockStart += blocks.Add;
            serial.RegisterProgressHandlers(trackedBlocks.Add, percents.Add);
            serial.Open();
            Transfer(serial);
            // Without IsReceivingData, block starts are still reported but no percents are.
            Assert.Empty(percents);
            serial.IsReceivingData = true;
            Transfer(serial);
            serial.Close();
            // Each replay reports blocks 3 and 4 only, because 2 and 5 fall outside the range.
            Assert.Equal(new[] { 3, 4, 3, 4 }, blocks);
            Assert.Equal(blocks, trackedBlocks);
            // One update per data line in range (two in block 3, one in block 4), and a single
            // line truncates to 0%.
            Assert.Equal(new[] { 0, 0, 0 }, percents);
        }

        [Fact]
        public void End_StopsReceivingAndRaisesOnStreamEnd()
        {
            using var board = new Board("sdata 1\nEND\n");
            var serial = new SerialManager(board.Port) { IsReceivingData = true };
            serial.Open();
            Transfer(serial);
            serial.Close();
            Assert.False(serial.IsReceivingData);
        }
    }

    public class RuleTests
    {
        [Fact]
        public void ParseLine_TurnsDataLineIntoRow()
        {
            Assert.Equal("12,0.01,-0.02,0.98,1.5,-0.3,0.2,0.98,0.47",
                CsvDataParser.ParseLine("sdata 12 0.01 -0.02 0.98 1.5 -0.3 0.2 0.98 0.47"));
            // A "----," prefix with comma separators is also accepted.
            Assert.Equal("5,1,2,3,4,5,6,7,8", CsvDataParser.ParseLine("----,5,1,2,3,4,5,6,7,8"));
        }

        [Theory]
        [InlineData("SD_block 3")]
        [InlineData("----")]
        [InlineData("sdata 12 0.01 -0.02 0.98 1.5 -0.3 0.2 0.98")]
        [InlineData("sdata 12 0.01 -0.02 0.98 1.5 -0.3 0.2 0.98 0.47 9")]
        public void ParseLine_RejectsLinesThatAreNotFullRows(string line)
        {
            // A row must be exactly nine values after the prefix; headers, bare separators, eight
            // values and ten values all give null.
            Assert.Null(CsvDataParser.ParseLine(line));
        }

        [Fact]
        public void ProgressTracker_TruncatesCapsAndRestartsPerBlock()
        {
            var tracker = new ProgressTracker();
            var blocks = new List<int>();
            var percents = new List<int>();
            tracker.OnBlockStart += blocks.Add;
            tracker.OnProgressUpdate += percents.Add;

            tracker.StartNewBlock(3);
            for (int i = 0; i < 2306; i++)
                tracker.Increment();
            // 2306 lines give 49%, because the percent is truncated rather than rounded.
            Assert.Equal(49, percents[^1]);
            for (int i = 0; i < 2400; i++)
                tracker.Increment();
            // After 4706 lines in all, the percent is capped at 100.
            Assert.Equal(100, percents[^1]);

            tracker.StartNewBlock(4);
            tracker.Increment();
            Assert.Equal(new[] { 3, 4 }, blocks);
            // A new block resets the line count, so one increment gives 1 line and 0%.
            Assert.Equal(1, tracker.LinesInCurrentBlock);
            Assert.Equal(0, percents[^1]);
        }
    }
}
