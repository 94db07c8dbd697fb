/*
 * Copies the test build into a new temp folder and writes scale.txt there with {0} set to that
 * folder. It then starts socat to make a pty at folder/tty fed from socat's standard input, and
 * starts mono-service on the copied ScaleSerialService.exe only once that link exists. A
 * background thread writes the frames in a loop, where an empty frame writes nothing and so stands
 * for 100 ms of silence. Log reads the service's log file, and Dispose stops both processes and
 * removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ScaleSerialService.Tests
{
    /// <summary>
    /// The built service in a folder of its own, started by mono-service with the given settings as
    /// the service of the given scale section, and a scale on a socat pty that sends the given
    /// frames in turn, ten a second.
    /// </summary>
    class ServiceRun : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly Process Service;
        readonly Process scale;
        readonly string service;

        public ServiceRun(string service, string settings, params string[] frames)
        {
            this.service = service;
            string build = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Folder);
            foreach (var file in Directory.GetFiles(build))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(Folder, "scale.txt"), string.Format(settings, Folder));

            scale = Process.Start(new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0}/tty,wait-slave STDIN", Folder))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
            });
            new Thread(() =>
            {
                try
                {
                    // Loops until a write throws, as once socat is killed in Dispose; the
                    // exception is swallowed.
                    for (int i = 0; ; i++)
                    {
                        scale.StandardInput.Write(frames[i % frames.Length]);
                        scale.StandardInput.Flush();
                        Thread.Sleep(100);
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            // The service must not try to open the port before the pty link exists.
            Wait(() => File.Exists(Folder + "/tty"));

            // -l puts the lock file in the folder; the -n name ends with the section name, which
            // picks the scale the service runs as.
            var start = new ProcessStartInfo("mono", string.Format("/usr/lib/mono/4.5/mono-service.exe -l:{0}/lock \"-n:braneTra {1}\" {0}/ScaleSerialService.exe", Folder, service))
            {
                UseShellExecute = false,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_THREADS_PER_CPU"] = "8";
            // Preloads ptymodem.so from the copied build into the service process.
            start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Folder, "ptymodem.so");
            Service = Process.Start(start);
        }

        public string Log
        {
            get
            {
                // The log name is a space, the section name and "Log.txt", e.g. " Line1Log.txt";
                // an empty string is returned until it exists.
                string path = Path.Combine(Folder, " " + service + "Log.txt");
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
        }

        public static void Wait(Func<bool> done)
        {
            // Polls every 100 ms at most 150 times (about 15 s) and returns either way.
            for (int i = 0; i < 150 && !done(); i++)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            if (!Service.HasExited)
            {
                // Sends SIGTERM, then waits up to 10 s for the service to end before socat is
                // killed and the folder deleted.
                Process.Start("kill", "-TERM " + Service.Id).WaitForExit();
                Service.WaitForExit(10000);
            }
            scale.Kill();
            Directory.Delete(Folder, true);
        }
    }
}
