/*
 * Runs the built service against a simulated scale and checks what reaches the per-scale text
 * file, the HTTP host and the log, plus an in-process console-style test run. Global and Scale are
 * format strings: the first string.Format fills {0} and {1} (host address and Line value, or
 * ShowDateTime) and turns {{0}} into {0}, which ServiceRun or StartConsoleTestRun later fills with
 * the run's folder. ServiceRun.Wait gives up after about 15 seconds without failing, so the
 * asserts after each wait do the checking.
 */
using ScaleSerialService.Functions;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ScaleSerialService.Tests
{
    public class ScaleSerialReaderTests
    {
        /// <summary>
        /// Line is 100, 3 or 10 per test; i21Host is left empty in tests that run no host.
        /// </summary>
        const string Global = "[global]\nFilePath={{0}}\ni21Host={0}\nCompanyName=Demo\nTextLength=17\nLine={1}\n";
        /// <summary>
        /// ScaleDevice=7 comes back as intScaleDeviceId in the posted JSON.
        /// </summary>
        const string Scale = "[Line1]\nPortName={{0}}/tty\nBaudRate=9600\nDataBit=8\nParity=None\nStopBit=One\nHandShake=None\nFileName=Line1.txt\nScaleDevice=7\nShowDateTime={0}\n";

        [Fact]
        public void ReadingsReachTheTextFileAndTheHostWithoutBlanks()
        {
            // The "app/" path on the prefix shows up ahead of the fixed API path in every request
            // path checked at the end.
            string address = Host.FreeAddress() + "app/";
            using (var host = new Host(address, 200))
            // Lines end in CR alone, so no LF is left over to start the next read.
            using (var run = new ServiceRun("Line1", string.Format(Global, address, 100) + string.Format(Scale, "true"),
                "\x02 1   000120    00\r", "\x02                 \r", "\x02 1   000\r", "\x02 1   000250    00   \r"))
            {
                // Waits until each weight has been posted at least twice, so the blank frame and
                // the short "000" frame sent between them have each gone through too and must
                // appear nowhere.
                ServiceRun.Wait(() => host.Bodies.Count(b => b.Contains("000120")) > 1 && host.Bodies.Count(b => b.Contains("000250")) > 1);

                // With ShowDateTime=true each reading gets " DT=" and 14 digits appended, and the
                // frame's leading control character and trailing spaces are gone.
                var reading = new Regex("^ 1   000(120|250)    00 DT=[0-9]{14}$");
                var lines = File.ReadAllLines(Path.Combine(run.Folder, "Line1.txt"));
                Assert.All(lines, line => Assert.Matches(reading, line));
                Assert.Contains(lines, line => line.Contains("000120"));
                Assert.Contains(lines, line => line.Contains("000250"));
                // The whole JSON body must match, field order included.
                Assert.All(host.Bodies, body => Assert.Matches("^{\"intScaleDeviceId\":7,\"strDeviceData\":\" 1   000(120|250)    00 DT=[0-9]{14}\",\"ReturnValue\":0}$", body));
                Assert.Contains(host.Bodies, body => body.Contains("000120"));
                Assert.Contains(host.Bodies, body => body.Contains("000250"));
                Assert.All(host.Paths, path => Assert.Equal("/app/grain/api/scaledeviceinterfaceFile/sendscaleweight", path));
            }
        }

        [Fact]
        public void TextFileIsTrimmedAndHasNoDateTimeWithoutShowDateTime()
        {
            // Each line is followed by 700 ms of silence, longer than the read timeout.
            using (var run = new ServiceRun("Line1", string.Format(Global, "", 3) + string.Format(Scale, "false"), "\x02 1   000120    00\r\n", "", "", "", "", "", "", ""))
            {
                ServiceRun.Wait(() => run.Log.Contains("Serial Port open"));
                // Leaves three seconds for several frame-and-silence cycles to pass through the
                // reader.
                Thread.Sleep(3000);

                Assert.False(run.Service.HasExited);
                var lines = File.ReadAllLines(Path.Combine(run.Folder, "Line1.txt"));
                // One frame goes out every 800 ms (eight writes 100 ms apart, seven of them
                // empty), so three seconds give about three or four lines; the range allows for
                // timing.
                Assert.InRange(lines.Length, 2, 4);
                // Without ShowDateTime no DT suffix is added, and the CR LF is trimmed away.
                Assert.All(lines, line => Assert.Equal(" 1   000120    00", line));
            }
        }

        [Fact]
        public void UnreachableHostStopsTheService()
        {
            // FreeAddress gives a port nothing listens on, so posting a reading fails.
            using (var run = new ServiceRun("Line1", string.Format(Global, Host.FreeAddress(), 10) + string.Format(Scale, "true"), "\x02 1   000120    00\r\n"))
            {
                // Under mono-service, Stop runs OnStop and the process goes on; reading has ended.
                ServiceRun.Wait(() => run.Log.Contains("Service stop"));
                // The file is read twice, a second apart, while frames keep arriving; equal
                // contents show nothing more is written after the stop.
                Thread.Sleep(1000);
                string text = File.ReadAllText(Path.Combine(run.Folder, "Line1.txt"));
                Thread.Sleep(1000);

                Assert.Equal(text, File.ReadAllText(Path.Combine(run.Folder, "Line1.txt")));
                Assert.Contains("Error : ", run.Log);
                Assert.Contains("Service stop", run.Log);
            }
        }

        [Fact]
        public void EachScaleSectionCanRunAsItsService()
        {
            // Both sections point at the same pty; the service started as Line2 must write to
            // Line2.txt.
            using (var run = new ServiceRun("Line2", string.Format(Global, "", 100) + string.Format(Scale, "false") + string.Format(Scale, "false").Replace("Line1", "Line2"), "\x02 1   000120    00\r\n"))
            {
                string file = Path.Combine(run.Folder, "Line2.txt");
                ServiceRun.Wait(() => run.Log.Contains("Serial Port open") && File.Exists(file) && File.ReadAllText(file).Contains("000120"));

                Assert.Contains("Serial Port open", run.Log);
                Assert.Contains(" 1   000120    00", File.ReadAllText(file));
            }
        }

        [Fact]
        public void ConsoleTestRunPostsCountedReadings()
        {
            string address = Host.FreeAddress();
            using (var host = new Host(address, 200))
            {
                // No pty exists here, yet the test run posts weights 000001 and 000000, which the
                // asserts below look for.
                var log = StartConsoleTestRun(string.Format(Global, address, 10)).Item2;
                ServiceRun.Wait(() => host.Bodies.Any(b => b.Contains("\" 1   000001    00 DT=")));

                Assert.Contains(host.Bodies, body => body.Contains("\" 1   000001    00 DT="));
                Assert.Contains(host.Bodies, body => body.Contains("\" 1   000000    00 DT="));
                Assert.StartsWith("Service Started", File.ReadAllLines(log)[0]);
                // The log's second line starts with "Error : ".
                Assert.StartsWith("Error : ", File.ReadAllLines(log)[1]);
            }
        }

        [Fact]
        public void HostRefusalStopsTheServiceWithExitCode()
        {
            string address = Host.FreeAddress();
            using (var host = new Host(address, 401))
            {
                var run = StartConsoleTestRun(string.Format(Global, address, 10));
                ServiceRun.Wait(() => File.ReadAllText(run.Item2).Contains("Service stop"));

                // The exit code is read from the reader object itself, not from a process.
                Assert.Equal(13816, run.Item1.ExitCode);
                // A 401 answer from the host shows up in the log as "Unauthorized".
                Assert.Contains("Unauthorized", File.ReadAllText(run.Item2));
                Assert.Contains("Service stop", File.ReadAllText(run.Item2));
            }
        }

        /// <summary>
        /// Joins a reader as Program's console branch does and runs TestStartupAndStop on a
        /// background thread, for a scale whose port doesn't exist. Gives the reader and its log.
        /// </summary>
        static Tuple<ScaleSerialReader, string> StartConsoleTestRun(string global)
        {
            // Nothing creates this folder or a tty in it; the settings file sits beside it, and
            // FilePath and PortName are built from it.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string settings = folder + ".txt";
            string log = folder + "\\ Line1Log.txt";
            // Formats twice: Scale gets ShowDateTime=true, then every {0} in the combined text
            // (FilePath, PortName) gets the folder.
            File.WriteAllText(settings, string.Format(global + string.Format(Scale, "true"), folder));
            var scaleList = ScaleSerialController.GetScaleEntity(settings);
            var scaleReader = new ScaleSerialReader(new string[0]);
            // Same name form as the -n argument ServiceRun passes to mono-service.
            scaleReader.ServiceName = "braneTra Line1";
            // Picks the entry by its bracketed header, as GetScaleEntity stores it.
            scaleReader.scaleentity = scaleList.Where(w => w.ServiceName == "[Line1]").FirstOrDefault();
            scaleReader.scalelist = scaleList;
            // Runs on a background thread so the test can keep waiting, and the thread ends with
            // the test process.
            new Thread(() => scaleReader.TestStartupAndStop(new string[0])) { IsBackground = true }.Start();
            ServiceRun.Wait(() => File.Exists(log));
            return Tuple.Create(scaleReader, log);
        }
    }
}
