/*
 * Reads the scale.txt file beside the executable into a list of scale entries, and builds one
 * ScaleSerialReader per entry other than the "[global]" section. Each reader gets its own entry
 * and the whole list. When run interactively from a console, each reader is started and stopped in
 * turn through TestStartupAndStop. Otherwise all readers are handed together to the Windows
 * service host. Any unhandled exception ends the process with that exception's HRESULT as the exit
 * code.
 */
using ScaleSerialService.Functions;
using ScaleSerialService.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace ScaleSerialService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // This is registered before anything else, so a failure while reading or parsing the
            // scale file also ends the process through the handler below.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // The path is built from the assembly's own folder rather than the current directory,
            // so it does not depend on where the process was started from.
            string scaleFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\scale.txt";
            // Without the file the program returns at once, and nothing is tested or registered.
            if (!File.Exists(scaleFile))
                return;
            var scaleList = ScaleSerialController.GetScaleEntity(scaleFile);
            
            if (Environment.UserInteractive)
            {
                // Section names still carry their brackets, for example "[Scale1]". The comparison
                // is exact and case-sensitive, so only a section written as "[global]" is left
                // out.
                foreach (var sectionHeader in scaleList.Where(w => w.ServiceName != "[global]").Select(s => s.ServiceName))
                {
                    // For example, "[ Scale1 ]" becomes "Scale1". That gives the service name
                    // "braneTra Scale1" and the event log "Scale1Application".
                    var serviceName = sectionHeader.Replace("[", "").Replace("]", "").Trim();
                    var scaleReader = new ScaleSerialReader(args);
                    scaleReader.ServiceName = "braneTra " + serviceName;

                    scaleReader.EventLog.Log = serviceName + "Application";

                    scaleReader.CanHandlePowerEvent = true;
                    scaleReader.CanHandleSessionChangeEvent = true;
                    scaleReader.CanPauseAndContinue = true;
                    scaleReader.CanShutdown = true;
                    scaleReader.CanStop = true;

                    // The lookup uses the bracketed header taken from this same list, so a match
                    // always exists. If two sections share a header, both readers get the first
                    // entry.
                    scaleReader.scaleentity = scaleList.Where(w => w.ServiceName == sectionHeader).FirstOrDefault();
                    // Every reader also holds the full list, including the "[global]" entry.
                    scaleReader.scalelist = scaleList;

                    // The values go in this fixed order, so moving an element changes what the
                    // receiver finds at each position.
                    var startArgs = new string[]{
                    scaleReader.scaleentity.BaudRate.ToString(),
                    scaleReader.scaleentity.DatabaseName,
                    scaleReader.scaleentity.DataBit.ToString(),
                    scaleReader.scaleentity.FileName,
                    scaleReader.scaleentity.FilePath,
                    scaleReader.scaleentity.HandShake,
                    scaleReader.scaleentity.InterfaceType,
                    scaleReader.scaleentity.Parity,
                    scaleReader.scaleentity.PassWord,
                    scaleReader.scaleentity.PortName,
                    scaleReader.scaleentity.ScaleDevice.ToString(),
                    scaleReader.scaleentity.Server,
                    scaleReader.scaleentity.ServiceName,
                    scaleReader.scaleentity.StopBit,
                    scaleReader.scaleentity.UserName,
                    };

                    // This runs once per scale, in the order the sections appear in the file.
                    scaleReader.TestStartupAndStop(startArgs);
                }
            }

            else
            {
                // The list collects one service per scale so that a single ServiceBase.Run call
                // can host all of them in this process.
                var ServicesToRun = new List<ServiceBase>();
                foreach (var sectionHeader in scaleList.Where(w => w.ServiceName != "[global]").Select(s => s.ServiceName))
                {
                    var serviceName = sectionHeader.Replace("[", "").Replace("]", "").Trim();
                    var scaleReader = new ScaleSerialReader(args);
                    scaleReader.ServiceName = "braneTra " + serviceName;

                    scaleReader.EventLog.Log = serviceName + "Application";

                    scaleReader.CanHandlePowerEvent = true;
                    scaleReader.CanHandleSessionChangeEvent = true;
                    scaleReader.CanPauseAndContinue = true;
                    scaleReader.CanShutdown = true;
                    scaleReader.CanStop = true;

                    scaleReader.scaleentity = scaleList.Where(w => w.ServiceName == sectionHeader).FirstOrDefault();
                    scaleReader.scalelist = scaleList;

                    var startArgs = new string[]{
                    scaleReader.scaleentity.BaudRate.ToString(),
                    scaleReader.scaleentity.DatabaseName,
                    scaleReader.scaleentity.DataBit.ToString(),
                    scaleReader.scaleentity.FileName,
                    scaleReader.scaleentity.FilePath,
                    scaleReader.scaleentity.HandShake,
                    scaleReader.scaleentity.InterfaceType,
                    scaleReader.scaleentity.Parity,
                    scaleReader.scaleentity.PassWord,
                    scaleReader.scaleentity.PortName,
                    scaleReader.scaleentity.ScaleDevice.ToString(),
                    scaleReader.scaleentity.Server,
                    scaleReader.scaleentity.ServiceName,
                    scaleReader.scaleentity.StopBit,
                    scaleReader.scaleentity.UserName,
                    };

                    ServicesToRun.Add(scaleReader);
                }
                // Every scale's service is handed to the one ServiceBase.Run call, which blocks
                // until they have all stopped.
                ServiceBase.Run(ServicesToRun.ToArray());
             
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The cast assumes the thrown object is an Exception.
            Exception ex =  (Exception)e.ExceptionObject;
            // The HRESULT comes from the exception itself, so different exception types give
            // different exit codes, and the code tells an observer what kind of failure stopped
            // the process.
            var hr = Marshal.GetHRForException(ex);
            Environment.Exit(hr);
        }
    }
}
