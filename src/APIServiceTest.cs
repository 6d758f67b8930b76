/*
 * Runs as a Windows service that hosts the HTTP API and launches a set of helper programs on a
 * schedule. OnStart reads the install directory from the registry, works out the listen address
 * from two parameter files and launches the helper executables. It then starts the OWIN host with
 * Startup as its configuration class. A timer relaunches the same five executables every minute
 * until OnStop disables it. The static installDirectory, ip and port fields are filled in that
 * order and read by later steps, and caught failures are appended with a timestamp to Log.txt in
 * the install directory.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.IO;

using Microsoft.Owin.Hosting;

using System.Timers;

namespace SyvoRio
{
    public class APIServiceTest : ServiceBase
    {
        /// <summary>
        /// Raises Timer1_Tick once a minute once OnStart has created it; it stays null before that.
        /// </summary>
        private System.Timers.Timer Timer1 = null;
        /// <summary>
        /// Filled by ReadInstallDirectory with forward slashes; every other path in the service is
        /// built by appending to it.
        /// </summary>
        public static string installDirectory;
        public static string port;
        public static string ip;
        /// <summary>
        /// Default listen address, kept when neither parameter file supplies a value; ReadAddress
        /// may overwrite it before OnStart passes it to WebApp.Start.
        /// </summary>
        public string baseAddress = "http://localhost:9000/";

        /// <summary>
        /// Handle returned by WebApp.Start; disposing it stops the HTTP listener.
        /// </summary>
        private IDisposable _server = null;
        private System.ComponentModel.IContainer components = null;
        public APIServiceTest()
        {
            InitializeComponent();
        }


        /// <summary>
        /// The registry value must end with a separator, since paths are built by plain
        /// concatenation: C:\App\ becomes C:/App/ and then C:/App/parameter/ip.txt. A missing key
        /// or value makes this method throw, outside any try.
        /// </summary>
        public void ReadInstallDirectory()
        {
            Microsoft.Win32.RegistryKey adminkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            adminkey = adminkey.OpenSubKey("SOFTWARE\\ObvelorSSO", true);
            installDirectory = adminkey.GetValue("INsdir") as string;
            adminkey.Close();
            installDirectory = installDirectory.Replace("\\", "/");

        }

        public void ReadAddress() {
            try
            {
                string filepath = installDirectory + "parameter/ip.txt";
                FileStream fs1 = new FileStream(filepath, FileMode.Open);
                StreamReader sr1 = new StreamReader(fs1, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                ip = sr1.ReadToEnd();
                fs1.Close();
                ip = ip.Trim();
                
                if (ip != "")
                {

                    baseAddress = "http://" + ip + ":9000/";
                }

            }
            catch (Exception ep)
            {
               
                StreamWriter sw = File.AppendText(installDirectory + "Log.txt");
                sw.WriteLine(DateTime.Now.ToString() + " Error IP Address =" + ep.ToString());
                sw.Close();
            }

            try
            {
                string filepath = installDirectory + "parameter/port.txt";
                FileStream fs1 = new FileStream(filepath, FileMode.Open);
                StreamReader sr1 = new StreamReader(fs1, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                port = sr1.ReadToEnd();
                fs1.Close();
                port = port.Trim();
                
                // The port step runs second, so it rebuilds the whole address and reuses ip rather
                // than editing the earlier result.
                if (port != "") {
                    if (!string.IsNullOrEmpty(ip))
                    {
                        baseAddress = "http://" + ip + ":" + port + "/";
                    }
                    else {
                        baseAddress = "http://localhost:" + port + "/";
                    }
                }
                
            }
            catch (Exception ep)
            {
              
                StreamWriter sw = File.AppendText(installDirectory + "Log.txt");
                sw.WriteLine(DateTime.Now.ToString() + " Error Port =" + ep.ToString());
                sw.Close();
            }

            
        }

        /// <summary>
        /// Starts five helper executables from the scripts folder one after another, each in its
        /// own try, so one failure is logged and the rest still start. Process.Start does not wait
        /// for the program to finish, and disposing the Process object only releases the handle.
        /// The programs therefore keep running, and a later call can start new instances while
        /// earlier ones are still running.
        /// </summary>
        public void ScriptAllRun() {
            try
            {
                Process myProcess = new Process();
                ProcessStartInfo myStartInfo = new ProcessStartInfo();

                myProcess.StartInfo.CreateNoWindow = true;
                myProcess.StartInfo.UseShellExecute = true;
                
                myStartInfo.FileName = installDirectory + "scripts/all_users.exe";
                myProcess.StartInfo = myStartInfo;
                myProcess.Start();
                myProcess.Dispose();

            }
            catch (Exception ep)
            {
                
                StreamWriter sw = File.AppendText(installDirectory + "Log.txt");
                sw.WriteLine(DateTime.Now.ToString() + " Error Get All Users =" + ep.ToString());
                sw.Close();
            }

            try
            {
                Process myProcess1 = new Process();
                ProcessStartInfo myStartInfo1 = new ProcessStartInfo();

                myProcess1.StartInfo.CreateNoWindow = true;
                myProcess1.StartInfo.UseShellExecute = true;

                myStartInfo1.FileName = installDirectory + "scripts/all_groups.exe";
                myProcess1.StartInfo = myStartInfo1;
                myProcess1.Start();
                myProcess1.Dispose();


            }
            catch (Exception ep)
            {
               
                StreamWriter sw = File.AppendText(installDirectory + "Log.txt");
                sw.WriteLine(DateTime.Now.ToString() + " Error Get All Groups =" + ep.ToString());
                sw.Close();
            }


            try
            {
                Process myProcess2 = new Process();
                ProcessStartInfo myStartInfo2 = new ProcessStartInfo();

                myProcess2.StartInfo.CreateNoWindow = true;
                myProcess2.StartInfo.UseShellExecute = true;

                myStartInfo2.FileName = installDirectory + "scripts/group_members.exe";
                myProcess2.StartInfo = myStartInfo2;
                myProcess2.Start();
                myProcess2.Dispose();

            }
            catch (Exception ep)
            {
               
                StreamWriter sw = File.AppendText(installDirectory + "Log.txt");
                sw.WriteLine(DateTime.Now.ToString() + " Error Get Group Members =" + ep.ToString());
                sw.Close();
            }


            try
            {
                Process myProcess3 = new Process();
                ProcessStartInfo myStartInfo3 = new ProcessStartInfo();

                myProcess3.StartInfo.CreateNoWindow = true;
                myProcess3.StartInfo.UseShellExecute = true;
                
                myStartInfo3.FileName = installDirectory + "scripts/active_users.exe";
                myProcess3.StartInfo = myStartInfo3;
                myProcess3.Start();
                myProcess3.Dispose();

            }
            catch (Exception ep)
            {
               
                StreamWriter sw = File.AppendText(installDirectory + "Log.txt");
                sw.WriteLine(DateTime.Now.ToString() + " Error Active Users =" + ep.ToString());
                sw.Close();
            }


            try
            {
                Process myProcess4 = new Process();
                ProcessStartInfo myStartInfo4 = new ProcessStartInfo();

                myProcess4.StartInfo.CreateNoWindow = true;
                myProcess4.StartInfo.UseShellExecute = true;
                
                myStartInfo4.FileName = installDirectory + "scripts/logs_groups.exe";
                myProcess4.StartInfo = myStartInfo4;
                myProcess4.Start();
                myProcess4.Dispose();

            }
            catch (Exception ep)
            {
                
                StreamWriter sw = File.AppendText(installDirectory + "Log.txt");
                sw.WriteLine(DateTime.Now.ToString() + " Error Group Logs=" + ep.ToString());
                sw.Close();
            }
        }

        /// <summary>
        /// ReadInstallDirectory must run first, since ReadAddress, the launches and the log paths
        /// all append to installDirectory.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            
            ReadInstallDirectory();
            ReadAddress();

            ScriptAllRun();
            // CreateDirectory does nothing if the folder already exists; this is the temp folder
            // the API controller reads its list files from.
            string outputDirectory = Path.Combine(Path.GetTempPath(), "ObvelorSSO");
            Directory.CreateDirectory(outputDirectory);




            try
            {
                Process myProcess = new Process();
                ProcessStartInfo myStartInfo = new ProcessStartInfo();

                myProcess.StartInfo.CreateNoWindow = true;
                myProcess.StartInfo.UseShellExecute = true;

                myStartInfo.FileName = installDirectory + "scripts/server_rule.exe";
                myProcess.StartInfo = myStartInfo;
                myProcess.Start();
                myProcess.Dispose();

            }
            catch (Exception ep)
            {
                StreamWriter sw = File.AppendText(installDirectory + "Log.txt");
                sw.WriteLine(DateTime.Now.ToString() + " Error Failed to add Firewall Rule =" + ep.ToString());
                sw.Close();
            }

            // System.Timers.Timer raises Elapsed on a thread pool thread every 60000 ms, that is
            // once a minute, and repeats until disabled.
            Timer1 = new System.Timers.Timer();
            Timer1.Interval = 60000;
            Timer1.Elapsed += new ElapsedEventHandler(Timer1_Tick);
            Timer1.Enabled = true;


            try
            {
                // WebApp.Start creates a Startup instance and calls its Configuration method,
                // which loads the API key and the routes, then listens on baseAddress.
                _server = WebApp.Start<Startup>(baseAddress);
            }
            catch (Exception ep)
            {
                StreamWriter sw = File.AppendText(installDirectory + "Log.txt");
                sw.WriteLine(DateTime.Now.ToString() + " Error " + baseAddress + " " + ep);
                sw.Close();
                // Rethrowing makes OnStart fail, so the service does not report itself running
                // without a listener.
                throw;
            }

            StreamWriter sw1 = File.AppendText(installDirectory + "Log.txt");
            sw1.WriteLine(DateTime.Now.ToString() + " Service Started successfully");
            sw1.Close();


        }

        /// <summary>
        /// Stops the listener first and then disables the timer, so no further launches are
        /// scheduled; programs already started keep running.
        /// </summary>
        protected override void OnStop()
        {
            if (_server != null)
            {
                _server.Dispose();
            }
            base.OnStop();
            Timer1.Enabled = false;

            StreamWriter sw = File.AppendText(installDirectory + "Log.txt");
            sw.WriteLine(DateTime.Now.ToString() + " Service Stopped successfully");
            sw.Close();

        }

        /// <summary>
        /// Runs on a thread pool thread every minute; this catch logs anything ScriptAllRun lets
        /// escape.
        /// </summary>
        private void Timer1_Tick(object sender, EventArgs e)
        {
            try
            {


                ScriptAllRun();
            }
            catch (Exception ep)
            {
               
                StreamWriter sw = File.AppendText(installDirectory + "Log.txt");
                sw.WriteLine(DateTime.Now.ToString() + " Error =" + ep.ToString());
                sw.Close();
            }
        }

        /// <summary>
        /// Releases the web host and the designer components when called with disposing true; the
        /// base call then does the ServiceBase cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_server != null)
                {
                    _server.Dispose();
                }

                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);

            
            
        }
        private void InitializeComponent()
        {
            this.ServiceName = "Service1";
        }
    }
}
