/*
 * Runs one capture from the command line. It opens PORT, saves blocks START through END under DIR,
 * prints each sensor line and progress event, sends COMMAND, then waits for the stream-end event.
 */
using System;
using System.Threading;
using find_data.Util;

// Captures blocks START..END from the board: dotnet run --project example -- PORT START END DIR COMMAND
var serial = new SerialManager(args[0])
{
    StartPoint = int.Parse(args[1]),
    EndPoint = int.Parse(args[2]),
    SavePath = args[3]
};
var ended = new ManualResetEventSlim();
serial.OnSensorLine += line => Console.WriteLine(line);
serial.OnBlockStart += block => Console.WriteLine($"[block {block}]");
serial.RegisterProgressHandlers(
    block => Console.WriteLine($"[progress] block {block}"),
    percent => Console.WriteLine($"[progress] {percent}%"));
serial.OnStreamEnd += ended.Set;

serial.Open();
serial.DiscardInBuffer();
// Percent progress is only reported while this is set, and the board's END clears it again.
serial.IsReceivingData = true;
serial.Send(args[4] + "\n");
bool done = ended.Wait(TimeSpan.FromSeconds(5));
serial.Close();
if (!done)
{
    Console.WriteLine("No END from the board within 5 seconds.");
    return 1;
}
return 0;
