/*
 * Builds a private folder holding a copy of the built service, its two libraries and its config,
 * with settings rewritten so that the pipe name, the batch command and the FTP program all point
 * into that folder. It also adds a registry key naming an installation folder, then runs the
 * service under mono-service. Tests talk to it through Send and read its progress from the log
 * file, waiting by polling for new lines that end with a given marker. Start and Stop may be
 * called again after the first run, and Dispose stops the service and deletes the folder.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace LaunchingService.Tests
{
    // Runs the built service as mono-service does, with its settings pointed at this machine
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// A GUID keeps each fixture's folder apart, and the process id keeps the pipe name apart
        /// between concurrent test runs.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "LaunchingServiceTests" + Guid.NewGuid().ToString("N"));
        public readonly string PipeName = "LaunchingServiceTests" + Process.GetCurrentProcess().Id;
        public string Log => Path.Combine(Folder, "LaunchingService.log");
        public string EventLogFolder => Path.Combine(Folder, "eventlog");
        public string HostConfig => Path.Combine(Folder, "applicationHost.config");
        public string Installation => Path.Combine(Folder, "installation");
        public string Converted => Path.Combine(Folder, "converted");
        public string FtpArguments => Path.Combine(Folder, "ftp-arguments");
        private Process service;

        public ServiceFixture()
        {
            Directory.CreateDirectory(Installation);
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in new[] { "LaunchingService.exe", "log4net.dll", "Microsoft.Web.Administration.dll" })
                File.Copy(Path.Combine(bin, file), Path.Combine(Folder, file));

            var ftpProgram = Path.Combine(Folder, "ftp.sh");
            // The script writes each argument it receives on its own line into FtpArguments, so
            // tests can read back how the service split and quoted them.
            File.WriteAllText(ftpProgram, "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + FtpArguments + "'\n");
            Process.Start("chmod", "+x " + ftpProgram).WaitForExit();

            var config = XDocument.Load(Path.Combine(bin, "LaunchingService.exe.config"));
            // This maps each setting name to its value element; ToDictionary throws on a repeated
            // name, and indexing a setting the config lacks throws KeyNotFoundException.
            var settings = config.Descendants("setting").ToDictionary(s => (string)s.Attribute("name"), s => s.Element("value"));
            settings["PipeName"].Value = PipeName;
            settings["ExecCommand"].Value = "/bin/sh";
            // With ExecCommand set to /bin/sh, the convert test expects Converted to hold done
            // afterwards.
            settings["BatchNameCommand"].Value = "-c \"echo done > " + Converted + "\"";
            settings["FtpUserManagementProgam"].Value = ftpProgram;
            config.Save(Path.Combine(Folder, "LaunchingService.exe.config"));

            // This is set in the test process before the registry is touched, so Mono stores the
            // key under Folder, and the service started later inherits the same variable and sees
            // the key.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Dranedex Consulting\iQuoteBackoffice"))
                key.SetValue("Path", Installation);
            Start();
        }

        public void Start()
        {
            // Counting the markers before starting means a marker left in the log by an earlier
            // run (Start after Stop) cannot end the wait.
            var created = Count("PipeServer created: " + PipeName);
            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:service.lock -d:" + Folder + " LaunchingService.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false
            };
            // The ServerManager stub reads the host config path from this variable. With "local:"
            // Mono keeps event log entries as files under EventLogFolder.
            start.EnvironmentVariables["APPLICATIONHOST_CONFIG"] = HostConfig;
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLogFolder;
            service = Process.Start(start);
            WaitFor(() => Count("PipeServer created: " + PipeName) > created);
        }

        // Sends the command as a client program does, waits until the service has served it
        // and returns what it logged meanwhile
        public string Send(string command)
        {
            var served = Count("Disconnected");
            // For example, if the log holds 1200 characters before the command, the result is the
            // text from index 1200 on, which is only what this command produced.
            var logged = ReadLog().Length;
            using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
            {
                // Connect throws if the pipe server does not accept within 10 s, and leaving the
                // using block closes the client, which ends the message on the service's side.
                client.Connect(10000);
                var bytes = Encoding.UTF8.GetBytes(command);
                client.Write(bytes, 0, bytes.Length);
            }
            // This relies on the service logging one Disconnected line per command it serves,
            // including commands that fail.
            WaitFor(() => Count("Disconnected") > served);
            return ReadLog().Substring(logged);
        }

        public void Stop()
        {
            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            // WaitForExit with a timeout returns false after 20 s rather than throwing.
            service.WaitForExit(20000);
        }

        public string ReadLog()
        {
            // FileShare.ReadWrite lets the log be read while the service holds it open, and
            // OpenOrCreate gives an empty text instead of an exception before the first line is
            // written.
            using (var stream = new FileStream(Log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        public int Count(string text)
        {
            // EndsWith matches the marker whatever prefix the log layout puts before it on the
            // line.
            return ReadLog().Split('\n').Count(line => line.EndsWith(text));
        }

        private static void WaitFor(Func<bool> done)
        {
            // The check is polled up to 200 times, 100 ms apart (about 20 s), and checked once
            // more before throwing TimeoutException.
            for (var i = 0; i < 200 && !done(); i++)
                Thread.Sleep(100);
            if (!done())
                throw new TimeoutException();
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Folder, true);
        }
    }
}
