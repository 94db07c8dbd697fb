/*
 * Runs as a Windows service that reads CR-terminated readings from one serial scale and forwards
 * each reading to a text file and to an HTTP endpoint. OnStart builds and opens the port from
 * scaleentity, then starts RunData. RunData is a self-re-arming asynchronous read loop: it
 * assembles one line per read, cleans it and, if the line is long enough, timestamps it and passes
 * it to WriteToTextFile and SendToUser. Shared settings such as the folder, host, minimum length,
 * line cap and company come from the scalelist item named "[global]", which most log calls look up
 * again. A failed send closes the port, which ends the loop, and stops the service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ScaleSerialService.Model;

namespace ScaleSerialService
{
    public class ScaleSerialReader : ServiceBase
    {
        /// <summary>
        /// Per-port settings: port name, speed and framing, data file name, ShowDateTime, LineLimit
        /// and the scale device id. OnStart dereferences this field and scalelist without null
        /// checks, so both must be assigned before the service starts.
        /// </summary>
        public ScaleEntity scaleentity;
        /// <summary>
        /// The item whose ServiceName is "[global]" supplies FilePath, i21Host, TextLength, Line
        /// and CompanyName. If no such item exists, the lookups return null and ScaleLog drops
        /// every message.
        /// </summary>
        public List<ScaleEntity> scalelist;
        protected SerialPort SerialPort;
        private int returnval = 0;
        SqlConnection sqlcon;
        SqlCommand sqlcom;

        /// <summary>
        /// Data file name inside the global FilePath, copied from scaleentity in OnStart and used
        /// by WriteToTextFile.
        /// </summary>
        string filename = "";
        /// <summary>
        /// Lines read since the last forwarded one. SerialPortOnDataReceived forwards only when
        /// this reaches its limit, and RunData sets it back to zero after each forwarded line.
        /// </summary>
        int recCount = 0;
        /// <summary>
        /// The arguments are not used.
        /// </summary>
        public ScaleSerialReader(string[] args)
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Service Started : " + DateTime.Now);

            try
            {
                // Enum names are parsed ignoring case, so "none" or "one" are accepted. An unknown
                // name, or a BaudRate or DataBit with no value, throws and lands in the catch
                // below. The 500 ms ReadTimeout bounds each ReadChar call in the read loop.
                SerialPort = new SerialPort
                {
                    PortName = scaleentity.PortName,
                    BaudRate = scaleentity.BaudRate.Value,
                    Handshake = (Handshake)Enum.Parse(typeof(Handshake), scaleentity.HandShake, true),
                    Parity = (Parity)Enum.Parse(typeof(Parity), scaleentity.Parity, true),
                    DataBits = scaleentity.DataBit.Value,
                    StopBits = (StopBits)Enum.Parse(typeof(StopBits), scaleentity.StopBit, true),
                    ReadTimeout = 500,
                    WriteTimeout = 500
                };
                filename = scaleentity.FileName;
                if (SerialPort != null && SerialPort.IsOpen)
                {
                    SerialPort.Close();
                    SerialPort.Dispose();
                }
                // The port must be open before RunData runs, because the loop only arms itself
                // while IsOpen is true.
                SerialPort.Open();
                RunData();
                SerialPort.ErrorReceived += SerialPortOnErrorReceived;
                if (SerialPort.IsOpen == false)
                {
                    ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Cannot open serial port");
                    RestartService(this.ServiceName, 5);
                }
                else
                {
                    ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Serial Port open : " + DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Error : " + ex.Message + " " + DateTime.Now);
                if (ex.InnerException != null && ex.InnerException.Message != "")
                    ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Error InnerException : " + ex.InnerException.Message + " " + DateTime.Now);
                // The 5 ms budget covers both the stop wait and the start wait inside
                // RestartService.
                RestartService(this.ServiceName, 5);
            }
        }

        protected override void OnStop()
        {
            if (SerialPort != null && SerialPort.IsOpen)
            {
                SerialPort.DataReceived -= SerialPortOnDataReceived;
                // Disposing closes the port. The pending BeginRead callback then finds IsOpen
                // false, skips processing, and kickoffRead stops re-arming.
                SerialPort.Dispose();
            }
        }

        /// <summary>
        /// Stops the named service and starts it again, sharing one millisecond budget across both
        /// waits. If the stop wait runs out, WaitForStatus throws, the error is logged, and Start
        /// is never reached. No exception leaves this method.
        /// </summary>
        private void RestartService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                int millisec1 = Environment.TickCount;
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                // count the rest of the timeout
                int millisec2 = Environment.TickCount;
                // Deducts the time spent stopping. For example, with a 5 ms budget and 3 ms used,
                // 2 ms remain; a slow stop leaves zero or less.
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (millisec2 - millisec1));

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ex)
            {
                ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), ex.Message + " " + DateTime.Now);
            }
        }

        private void SerialPortOnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Reads one line per event and forwards only every limit-th line. Only lines that reach
        /// the limit are passed on; the others are read and dropped.
        /// </summary>
        private void SerialPortOnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int limit = scaleentity.LineLimit == true ? 3 : 1;
            // Unhooked while reading so another DataReceived event cannot start a second read on
            // the same port. The finally block re-hooks it even after an error.
            SerialPort.DataReceived -= SerialPortOnDataReceived;
            SerialPort sp = (SerialPort)sender;
            string data = string.Empty;
            try
            {
                int com = 0;
                // Reads characters up to and including CR (13). An LF sent after the CR is left in
                // the port and is stripped from the start of the next line.
                while (com != 13 && sp.IsOpen)
                {
                    com = sp.ReadChar();
                    data = data + Convert.ToChar(com);
                };
                data = data.Replace(Convert.ToChar(13), '\0');
                data = data.Replace(Convert.ToChar(10), '\0');
                data = data.Replace("\0", string.Empty);
                recCount = recCount + 1;
                if (recCount == limit)
                {

                    ScaleEntity globalentity = scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault();
                    if (scaleentity.ShowDateTime)
                    {
                        data = data + string.Format(" DT={0}", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    }
                    if (globalentity.FilePath != null && globalentity.FilePath != "")
                    {
                        WriteToTextFile(globalentity, data);
                    }
                    returnval = 0;
                    if (globalentity.i21Host != null && globalentity.i21Host != "")
                    {
                        // The returned task is not awaited, so errors from the send do not reach
                        // the catch below.
                        SendToUser(scaleentity, globalentity, data);
                    }
                    recCount = 0;
                }
            }

            catch (Exception ex)
            {
                ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Error : " + ex.Message + " " + DateTime.Now);
                if (ex.InnerException != null && ex.InnerException.Message != "")
                    ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Error InnerException : " + ex.InnerException.Message + " " + DateTime.Now);
                RestartService(this.ServiceName, 5);
            }
            finally
            {
                SerialPort.DataReceived += SerialPortOnDataReceived;
            }
        }
        /// <summary>
        /// Starts the asynchronous read loop used by the service. The "[global]" settings are
        /// looked up once, when the loop starts, and the closure below keeps using them.
        /// </summary>
        private void RunData()
        {
            
            ScaleEntity globalentity = scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault();
                const int BytesToRead = 2000;
                // Only buffer[0] is used, since each BeginRead asks for one byte.
                byte[] buffer = new byte[BytesToRead];

                Action kickoffRead = null;
               
                kickoffRead = ()=>
                {
                    if (SerialPort.IsOpen)
                    {
                        // Each completed read re-arms itself by calling kickoffRead at the end, so
                        // reading goes on for as long as the port stays open. BeginRead takes one
                        // character, the first of a line, and ReadChar reads the rest below.
                        SerialPort.BaseStream.BeginRead(buffer, 0, 1,ar =>
                        {
                            try
                            {
                                if (SerialPort.IsOpen)
                                {
                                    SerialPort.BaseStream.EndRead(ar);
                                    // The first byte is turned into a char by its code alone. The
                                    // rest of the line comes through ReadChar, which decodes with
                                    // the port's Encoding.
                                    int com = buffer[0];
                                    string writeData = Convert.ToChar(com).ToString();
                                    // Each ReadChar waits at most ReadTimeout (500 ms). On a
                                    // timeout it throws, the catch logs it, and the partly read
                                    // line is lost.
                                    while (com != 13 && SerialPort.IsOpen)
                                    {
                                        com = SerialPort.ReadChar();
                                        writeData = writeData + Convert.ToChar(com);
                                    };
                                    writeData = writeData.Replace(Convert.ToChar(13), '\0');
                                    writeData = writeData.Replace(Convert.ToChar(10), '\0');
                                    writeData = writeData.Replace("\0", string.Empty);
                                    // Removes the character with code 2 wherever it appears in the
                                    // line.
                                    writeData = writeData.Replace("\x0002", string.Empty);
                                    // Only trailing whitespace goes. For example, code 2 followed
                                    // by " 1234 kg" and CR becomes " 1234 kg", length 8, with its
                                    // leading space kept.
                                    writeData = writeData.TrimEnd();
                                    int length = writeData.Length;
                                    // Shorter lines are dropped without logging. With TextLength
                                    // 8, " 1234 kg" passes but an empty line does not.
                                    if (length >= globalentity.TextLength)
                                    {
                                        if (scaleentity.ShowDateTime)
                                        {
                                            writeData = writeData + string.Format(" DT={0}", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                        }
                                        if (globalentity.FilePath != null && globalentity.FilePath != "")
                                        {
                                            WriteToTextFile(globalentity, writeData);
                                        }
                                        if (globalentity.i21Host != null && globalentity.i21Host != "")
                                        {
                                            // Fire-and-forget: the loop re-arms without waiting
                                            // for the HTTP call. An exception SendToUser rethrows
                                            // stays in task t and never reaches this catch.
                                            Task t = Task.Run(async () => {
                                                await SendToUser(scaleentity, globalentity, writeData);
                                            });
                                            t.ConfigureAwait(false);
                                        }
                                        recCount = 0;
                                    }
                                }
                            }
                            catch (Exception ioex)
                            {
                                // A read error or timeout is logged, and reading continues because
                                // kickoffRead is called next.
                                ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Error InnerException : " + (ioex.InnerException != null ? ioex.InnerException.Message : ioex.Message) + " " + DateTime.Now);

                            }
                            kickoffRead();
                        },null);
                    }
                };
                
                kickoffRead();
        }

        /// <summary>
        /// Writes one reading to the data file, creating the folder and file if needed. The file is
        /// capped by the Line setting of the entity passed in, which is the global one.
        /// </summary>
        private void WriteToTextFile(ScaleEntity entity, string str)
        {
            try
            {

                // compose file name
                string pathfilename = string.Format("{0}\\{1}", entity.FilePath, filename);
                if (!Directory.Exists(entity.FilePath))
                {
                    Directory.CreateDirectory(entity.FilePath);
                }
                if (!File.Exists(pathfilename))
                {
                    FileStream fs = File.Create(pathfilename);
                    fs.Close();
                }
                // check number, of lines
                StringBuilder txt = new StringBuilder();
                StreamReader file = new System.IO.StreamReader(pathfilename);
                string[] seperator = { Environment.NewLine };
                // Blank lines are dropped by the split, so they do not count toward the cap.
                string[] fileContent = file.ReadToEnd().Split(seperator, StringSplitOptions.RemoveEmptyEntries);

                if (fileContent.Count() > entity.Line)
                {
                    file.Dispose();

                    // Taken only when the file holds more than Line lines. txt then holds a single
                    // kept line; see deleteScaleText.
                    txt = deleteScaleText(entity.Line, fileContent);
                }
                file.Dispose();

                // txt is non-empty only after trimming. In that case StreamWriter(path) overwrites
                // the whole file with the kept line plus the new reading. Otherwise the reading is
                // appended.
                if (txt.Length > 0)
                {
                    txt.Append(str);
                    using (var writer = new StreamWriter(pathfilename))
                    {
                        writer.WriteLine(txt);
                        writer.Dispose();
                    }
                }
                else
                {
                    using (StreamWriter writer = File.AppendText(pathfilename))
                    {
                        writer.WriteLine(str);
                        writer.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                ScaleLog(entity, "Error : " + ex.Message + " " + DateTime.Now);
            }
        }
        private System.Text.StringBuilder deleteScaleText(int counter, string[] fileContent)
        {
            int count = 0;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (count = 0; count <= counter; count++)
            {
                if (count >= counter)
                {
                    string fileText = fileContent[count] + Environment.NewLine;
                    sb.Append(fileText);
                }
            }
            return sb;
        }
        System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
        }

        /// <summary>
        /// Error Logging in text
        /// </summary>
        /// <param name="entity">settings whose file path folder holds the log</param>
        /// <param name="str">text to log</param>
        private void ScaleLog(ScaleEntity entity, string str)
        {
            // Every exception is swallowed, so logging never breaks a caller. This includes a null
            // entity, which throws on entity.FilePath and makes the message disappear.
            try
            {
                // The log file name is the service name with "braneTra" removed, plus "Log.txt".
                // For example, service "Scale1" logs to "Scale1Log.txt" in the global FilePath.
                string pathfilename = string.Format("{0}\\{1}", entity.FilePath, this.ServiceName.Replace("braneTra", string.Empty) + "Log.txt");
                if (!Directory.Exists(entity.FilePath))
                {
                    Directory.CreateDirectory(entity.FilePath);
                }
                if (!File.Exists(pathfilename))
                {
                    FileStream fs = File.Create(pathfilename);
                    fs.Close();
                }
                using (StreamWriter writer = File.AppendText(pathfilename))
                {

                    writer.WriteLine(str);
                    writer.Dispose();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Posts one reading as JSON to the grain scale endpoint on i21Host. Any failure, whether a
        /// non-success status or an exception, closes the port and stops the service. An exception
        /// is also rethrown to the caller.
        /// </summary>
        async Task SendToUser(ScaleEntity entity, ScaleEntity globalentity, object strDeviceData = null)
        {

            // Builds "weighingScale:scale:" + CompanyName + ":1:0", sent Base64-encoded as HTTP
            // Basic credentials.
            var credentials = string.Format("{0}:scale:{1}:1:{2}", "weighingScale", globalentity.CompanyName,0);
            var authValue = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(credentials));

            using (HttpClient client = new HttpClient())
            {
                try
                {
                    client.BaseAddress = new Uri(string.Format("{0}://{1}", "http", globalentity.i21Host));
                    var apiPath = client.BaseAddress.AbsolutePath.Remove(client.BaseAddress.AbsolutePath.LastIndexOf("/"));
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authValue);
                    var scaleData = new System.Dynamic.ExpandoObject();
                    // The ExpandoObject is filled through its dictionary view, so the JSON object
                    // has exactly these three keys.
                    var o = scaleData as IDictionary<string, Object>;
                    o.Add("intScaleDeviceId", entity.ScaleDevice);
                    o.Add("strDeviceData", strDeviceData);
                    o.Add("ReturnValue", 0);
                    var response = await client.PostAsJsonAsync(string.Format("{0}/grain/api/scaledeviceinterfaceFile/sendscaleweight", apiPath), scaleData);
                    // Closing the port ends the RunData loop. Stop then ends the service, with
                    // ExitCode set before it so the value is reported.
                    if (!response.IsSuccessStatusCode)
                    {
                        ScaleLog(globalentity, response.ReasonPhrase + " " + DateTime.Now);
                        if (SerialPort != null && SerialPort.IsOpen)
                        {
                            SerialPort.Close();
                        }
                        ExitCode = 13816;
                        Stop();
                        ScaleLog(globalentity, "Service stop : " + DateTime.Now);
                    }
                }
                catch (Exception ex)
                {
                  
                    ScaleLog(globalentity, "Error : " + ex.Message + " " + DateTime.Now);
                    if (ex.InnerException != null && ex.InnerException.Message != "")
                        ScaleLog(globalentity, "Error InnerException : " + ex.InnerException.Message + " " + DateTime.Now);
                    if (SerialPort != null && SerialPort.IsOpen)
                    {
                        SerialPort.Close();
                    }
                    ExitCode = 13816;
                    Stop();
                    ScaleLog(globalentity, "Service stop : " + DateTime.Now);
                    // Rethrows after stopping. RunData and TestStartupAndStop do not await this
                    // task, so the exception stays inside it.
                    throw;
                }
            }

        }
        /// <summary>
        /// Runs the service outside the service host. It starts the port and loop, then posts one
        /// synthetic reading per second for counters 0 to 500000, then stops.
        /// </summary>
        internal void TestStartupAndStop(string[] args)
        {
            this.OnStart(args);
            int counter = 0;
            while (counter <= 500000)
            {
                bool sendZeroReading = false;
                Thread.Sleep(1000);
                Task t = Task.Run(() =>
                {
                    string txt = "";
                    // Pads the counter to six digits. For example, 42 becomes "000042", sent as "
                    // 1   000042    00 DT=" plus the timestamp. These readings bypass the serial
                    // port and the text file.
                    switch (counter.ToString().Length)
                    {
                        case 1:
                            sendZeroReading = true;
                            txt = "00000" + counter;
                            break;
                        case 2:
                            txt = "0000" + counter;
                            break;
                        case 3:
                            txt = "000" + counter;
                            break;
                        case 4:
                            txt = "00" + counter;
                            break;
                        case 5:
                            txt = "0" + counter;
                            break;
                        case 6:
                            txt = counter.ToString();
                            break;
                    }
                    SendToUser(scaleentity, scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), " 1   " + txt + "    00 DT=" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                    // Set only for one-digit counters 0 to 9, which also send an all-zero reading.
                    if (sendZeroReading)
                    {
                        SendToUser(scaleentity, scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), " 1   000000    00 DT=" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                    }
                });
                // Waits only for the synchronous part of the lambda. The SendToUser tasks inside
                // are not awaited, so posts may still be in flight when counter advances.
                t.Wait();                
                if (t.IsCompleted)
                {
                    counter = counter + 1;
                }
            }
            this.OnStop();
        }

    }
}
