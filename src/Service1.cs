/*
 * Runs a Windows service that listens on a named pipe for short text commands. Depending on the
 * command, it launches a configured program, copies staged files into an installed folder and
 * restarts matching IIS application pools, or ends the listener. OnStart hands all the work to a
 * background thread running ApplicationManager, which owns the static pipe and serves one client
 * and one command at a time. A long-running command therefore delays every later one. OnStop ends
 * that loop from outside by connecting as a client and sending the stop command.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace LaunchingService
{
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Set from settings when ApplicationManager starts; OnStop reads the setting directly
        /// instead of this field.
        /// </summary>
        public static string pipeName;
        /// <summary>
        /// The only server instance, created once by ApplicationManager and reused for every client
        /// by disconnecting between them.
        /// </summary>
        private static NamedPipeServerStream pipeServer;
        /// <summary>
        /// Sizes both the read chunk and the pipe's in and out buffers; a longer message arrives in
        /// several chunks of at most this many bytes.
        /// </summary>
        private static readonly int BufferSize = 256;
        /// <summary>
        /// Every log call in this class, errors included, is written at Debug level to this logger.
        /// </summary>
        static ILog _logger = LogManager.GetLogger("LAUNCHNG");
        private System.ComponentModel.IContainer components;

        public Service1()
        {
            InitializeComponent();
            
        }

        // Metodo per avviare il Service
        protected override void OnStart(string[] args)
        {
            _logger.Debug("Starting");
            try
            {
                // The listener runs on its own thread so OnStart can return at once instead of
                // sitting in an endless loop; as a background thread it does not keep the process
                // alive once the service stops.
                Thread oThread = new Thread(ApplicationManager);
                oThread.SetApartmentState(ApartmentState.STA);
                oThread.IsBackground = true;
                oThread.Start();
            }
            catch (System.Exception)
            {
            }
            _logger.Debug("Started");
        }

        /// <summary>
        /// Listener loop: creates the pipe, then for each client reads whole messages, handles each
        /// one as a command and disconnects when the client closes its end. It returns only after a
        /// stop command or an uncaught exception, and only OnStart starts it.
        /// </summary>
        public static void ApplicationManager()
        {
            // One stateful decoder serves all reads, so a character whose bytes are split across
            // two chunks still decodes correctly; it is reset after each message so leftover bytes
            // do not carry into the next one.
            var decoder = Encoding.Default.GetDecoder();
            var bytes = new byte[BufferSize];
            var chars = new char[BufferSize];
            int numBytes = 0;
            StringBuilder sb = new StringBuilder();
            pipeName = Properties.Settings.Default.PipeName;
            try
            {
                // The access rule grants read and write on the pipe to the well-known world SID,
                // so clients running under any account can connect and send commands.
                PipeSecurity pipeSecurity = new PipeSecurity();

                // Create New Access Rule Object for the Pipe
                PipeAccessRule pipeAccessRule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow);
                // Add Access Rule to the Pipe Security object.
                pipeSecurity.AddAccessRule(pipeAccessRule);

                // Inbound only, at most one instance, message mode: with one instance a second
                // client cannot connect until the current one is disconnected, and message mode
                // lets the reader tell where one command ends.
                pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Message,
                    PipeOptions.None, BufferSize, BufferSize, pipeSecurity);
                _logger.Debug("PipeServer created: " + pipeName);

                var done = false;

                // done is set only by the stop command and is checked only after the current
                // client has disconnected.
                while (!done)
                {
                    pipeServer.WaitForConnection();
                    

                    _logger.Debug("Connected");
                    // Serves one client, one message per pass; the loop ends only when a read
                    // returns zero bytes, so a stop command takes effect only after its sender
                    // closes the pipe.
                    do
                    {
                        // Read the request from the client. Once the client has
                        // written to the pipe its security token will be available.
                        sb.Length = 0;
                        // Reads chunks until the pipe reports the message complete or a read
                        // returns zero bytes, meaning the client closed its end. Example: a
                        // 300-byte message gives a 256-byte read with the message incomplete, then
                        // a 44-byte read that completes it.
                        do
                        {
                            numBytes = pipeServer.Read(bytes, 0, BufferSize);
                            if (numBytes > 0)
                            {
                                // The decoder's character count decides how many decoded
                                // characters are appended; bytes of an unfinished character stay
                                // in the decoder until the next chunk.
                                var numChars = decoder.GetCharCount(bytes, 0, numBytes);
                                decoder.GetChars(bytes, 0, numBytes, chars, 0);
                                sb.Append(chars, 0, numChars);
                            }
                        } while (numBytes > 0 && !pipeServer.IsMessageComplete);

                        // Reset the decoder
                        decoder.Reset();

                        // numBytes holds the last read of the message: zero means the client
                        // disconnected, so any partial text is dropped and the inner loop ends.
                        if (numBytes > 0)
                        {
                            // Get the command
                            String command = sb.ToString().Trim();
                            // For editftp commands only the keyword is logged, keeping the values
                            // that follow it out of the log.
                            _logger.Debug("Ricevuto comando: " + (command.StartsWith("editftp", StringComparison.OrdinalIgnoreCase) ? "editftp" : command));
                            string[] words = null;
                            // The underscore split is used only by the editftp branch; words stays
                            // null when the command has no underscore.
                            if (command.Contains("_"))
                                words = command.Split('_');
                            
                            // Branches are tested in order and the first match wins. convert,
                            // editftp and stop are compared without case, iisreset as a prefix
                            // without case, and iisrecycle as a prefix with case. Anything else is
                            // only logged.
                            if (command.Equals("convert", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!EventLog.SourceExists("iQuoteService"))
                                {
                                    EventLog.CreateEventSource("iQuoteService", "Application");
                                }
                                // One event ID is written before the launch and a different one
                                // after the process exits, so the Application log shows whether
                                // the run finished; the source is created on first use.
                                EventLog.WriteEntry("iQuoteService", "Cad Conversion", EventLogEntryType.Information, 666);

                                var strCmdText = Properties.Settings.Default.ExecCommand;
                                var strCmdText1 = Properties.Settings.Default.BatchNameCommand;

                                try
                                {
                                    // Both the executable and its argument string come from
                                    // application settings; no part of the pipe message reaches
                                    // this command line.
                                    var proc = new ProcessStartInfo
                                    {
                                        FileName = strCmdText,
                                        Arguments = strCmdText1,
                                        Verb = "runas",
                                        UseShellExecute = false
                                    };
                                    using (var convertProccess = new Process { StartInfo = proc })
                                    {
                                        convertProccess.Start();
                                        // If Start or the wait throws, the catch below logs the
                                        // message and the completion event is not written.
                                        convertProccess.WaitForExit();
                                    }
                                    
                                    if (!EventLog.SourceExists("iQuoteService"))
                                    {
                                        EventLog.CreateEventSource("iQuoteService", "Application");
                                    }
                                    EventLog.WriteEntry("iQuoteService", "Cad Conversion", EventLogEntryType.Information, 999); 
                                }
                                catch (Exception ex)
                                {
                                    _logger.Debug(ex.Message);
                                }
                            }
                            else if (command.StartsWith("iisreset", StringComparison.OrdinalIgnoreCase))
                            {
                                // Copies staged files into the installed folder, removes the
                                // staging folder and restarts matching IIS application pools. Any
                                // exception before the IIS step, such as a missing staging folder,
                                // skips everything after it.
                                try
                                {
                                    string pathiQuoteLiveUpdate = Path.GetTempPath();
                                    
                                    // An optional base path follows a semicolon. With no
                                    // semicolon, or with more than one, the temp path of the
                                    // account running the service is used. Example:
                                    // iisreset;D:\Stage\ splits into two parts, giving the base
                                    // path D:\Stage\.
                                    string[] commands = command.Split(';');

                                    if (commands.Length == 2)
                                        pathiQuoteLiveUpdate = commands[1];

                                    // Plain concatenation, so the base path must end with a
                                    // separator: D:\Stage\ gives a subfolder of Stage, while
                                    // D:\Stage would glue the fixed name onto Stage itself.
                                    var directory = pathiQuoteLiveUpdate + "iQuoteLiveUpdate";
                                    _logger.Debug(directory);
                                    // The file list is taken before anything is copied or deleted;
                                    // it throws when the staging folder does not exist, which
                                    // sends control to the outer catch.
                                    var allfiles = Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories).ToList();

                                    string installationPath = "";
                                    // The install location is the Path value of a fixed key under
                                    // HKEY_LOCAL_MACHINE. When the key or value is missing, the
                                    // path stays empty or null and no files are copied, yet the
                                    // staging folder is still deleted and pools are still
                                    // restarted.
                                    using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Dranedex Consulting\iQuoteBackoffice"))
                                    {
                                        // Verify key exists
                                        if (key != null)
                                        {
                                            installationPath = key.GetValue("Path")?.ToString();
                                        }
                                        if(!string.IsNullOrWhiteSpace(installationPath))
                                        {
                                            // Runs before the copy, so when the staged library
                                            // version differs, the installed copies of those
                                            // libraries are removed first rather than only
                                            // overwritten where names match.
                                            ClearOldVersionFolder(installationPath, directory);
                                            foreach (var file in allfiles)
                                            {
                                                // The target path swaps the staging prefix for the
                                                // install path by string replacement, and any
                                                // missing subfolder is created first. Example:
                                                // staging D:\Stage\Up and install C:\App turn
                                                // D:\Stage\Up\bin\a.dll into C:\App\bin\a.dll,
                                                // overwriting an existing file.
                                                Directory.CreateDirectory(Path.GetDirectoryName(file.Replace(directory, installationPath)));
                                                File.Copy(file, file.Replace(directory, installationPath), true);
                                            }
                                        }
                                    }
                                    // Removing the staging folder is best effort; a failure such
                                    // as a locked file is ignored so the pool restart still runs.
                                    try
                                    {
                                        Directory.Delete(directory, true);
                                    }
                                    catch (Exception) { }

                                    using (Microsoft.Web.Administration.ServerManager manager = new Microsoft.Web.Administration.ServerManager())
                                    {
                                        foreach (var appSite in manager.Sites)
                                        {
                                            // Only the first application per site whose
                                            // upper-cased path contains the fixed token is taken;
                                            // other matching applications in the same site are
                                            // left alone.
                                            var app = appSite.Applications.FirstOrDefault(a=>a!=null && a.Path!=null && a.Path.ToUpper().Contains("IQUOTE"));
                                            
                                            if (app != null)
                                            {
                                                Microsoft.Web.Administration.ApplicationPool appPool=null;
                                                try
                                                {
                                                    appPool = manager.ApplicationPools[app.ApplicationPoolName];
                                                }
                                                catch(Exception) { }
                                                // A failed pool lookup leaves appPool null, and that
                                                // site is skipped.
                                                if (appPool != null)
                                                {
                                                    // A stopped pool is started; a running one is
                                                    // recycled so its worker process loads the newly
                                                    // copied files.
                                                    if (appPool.State == Microsoft.Web.Administration.ObjectState.Stopped)
                                                        appPool.Start();
                                                    else
                                                        appPool.Recycle();
                                                }
                                                
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.Debug(ex.Message);
                                }
                            }
                            else if (command.StartsWith("iisrecycle"))
                            {
                                // Same steps as the iisreset branch with two differences:
                                // installed libraries are not cleared first, and only applications
                                // whose path contains the longer, narrower token are restarted.
                                try
                                {
                                    string pathiQuoteLiveUpdate = Path.GetTempPath();
                                    string[] commands = command.Split(';');

                                    if (commands.Length == 2)
                                        pathiQuoteLiveUpdate = commands[1];

                                    var directory = pathiQuoteLiveUpdate + "iQuoteLiveUpdate";
                                    var allfiles = Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories).ToList();

                                    using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Dranedex Consulting\iQuoteBackoffice"))
                                    {
                                        string installationPath = "";
                                        // Verify key exists
                                        if (key !=null)
                                        {
                                            installationPath = key.GetValue("Path")?.ToString();
                                        }
                                        if (!string.IsNullOrWhiteSpace(installationPath))
                                        {
                                            foreach (var file in allfiles)
                                            {
                                                Directory.CreateDirectory(Path.GetDirectoryName(file.Replace(directory, installationPath)));
                                                File.Copy(file, file.Replace(directory, installationPath), true);
                                            }
                                        }
                                    }
                                    try
                                    {
                                        Directory.Delete(directory, true);
                                    }
                                    catch (Exception) { }

                                    using (Microsoft.Web.Administration.ServerManager manager = new Microsoft.Web.Administration.ServerManager())
                                    {
                                        foreach (var appSite in manager.Sites)
                                        {
                                            var app= appSite.Applications.FirstOrDefault(a=>a!=null && a.Path!=null && a.Path.ToUpper().Contains("IQUOTEBACKOFFICE"));
                                            if (app != null)
                                            {
                                                Microsoft.Web.Administration.ApplicationPool appPool = null;
                                                try
                                                {
                                                    appPool = manager.ApplicationPools[app.ApplicationPoolName];
                                                }
                                                catch (Exception) { }
                                                if (appPool != null)
                                                {
                                                    if (appPool.State == Microsoft.Web.Administration.ObjectState.Stopped)
                                                        appPool.Start();
                                                    else
                                                        appPool.Recycle();
                                                    
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.Debug(ex.Message);
                                }
                            }
                            else if (command.Contains("_") && words != null
                                && words.Count() > 2 && words[0].Equals("editftp", StringComparison.OrdinalIgnoreCase))
                            {
                                // Reached only when splitting on underscores gave at least three
                                // parts, the first equal to editftp. Parts after the third are
                                // ignored, and a value containing an underscore gets split apart.
                                // The event entries use the same text and IDs as the convert
                                // branch.
                                if (!EventLog.SourceExists("iQuoteService"))
                                {
                                    EventLog.CreateEventSource("iQuoteService", "Application");
                                }
                                EventLog.WriteEntry("iQuoteService", "Cad Conversion", EventLogEntryType.Information, 666);

                                var strCmdText0 = Properties.Settings.Default.FtpUserManagementProgam;
                                // Each value is quoted separately so it reaches the program as one
                                // argument. Example: editftp_ab_x"y gives the argument string "ab"
                                // "x\"y".
                                var strCmdText1 = QuoteArgument(words[1]) + " " + QuoteArgument(words[2]);

                                try
                                {
                                    var proc = new ProcessStartInfo
                                    {
                                        FileName = strCmdText0,
                                        Arguments = strCmdText1,
                                        Verb = "runas",
                                        UseShellExecute = false
                                    };
                                    using (var convertProccess = new Process { StartInfo = proc })
                                    {
                                        convertProccess.Start();
                                        convertProccess.WaitForExit();
                                    }

                                    if (!EventLog.SourceExists("iQuoteService"))
                                    {
                                        EventLog.CreateEventSource("iQuoteService", "Application");
                                    }
                                    EventLog.WriteEntry("iQuoteService", "Cad Conversion", EventLogEntryType.Information, 999);
                                }
                                catch (Exception ex)
                                {
                                    _logger.Debug(ex.Message);
                                }
                            }
                            else if (command.Equals("stop", StringComparison.OrdinalIgnoreCase))
                                done = true;
                            else _logger.Debug("Comando non riconosciuto");
                        }
                        
                    } while (numBytes != 0);

                    // Frees the single instance so the next WaitForConnection can accept another
                    // client.
                    pipeServer.Disconnect();
                    _logger.Debug("Disconnected");
                }
            }
            catch (System.Exception ex)
            {
                // Any exception no branch catches, such as one from creating the pipe, is logged
                // here and ends the thread.
                _logger.Debug(ex.Message);
            }
            finally
            {
                _logger.Debug("Terminating pipe server");
            }
        }

        // Racchiude un argomento tra virgolette, con escape di virgolette e backslash
        private static string QuoteArgument(string value)
        {
            // Follows the Windows command-line parsing convention: backslashes are literal unless
            // they come before a quote. They are therefore counted and held until the next
            // character decides how many to write.
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Before a literal quote, each held backslash is doubled and one more escapes the
                // quote, so a\"b becomes a\\\"b; before any other character they are written
                // unchanged.
                if (c == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);
                quoted.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote stays unescaped. Example:
            // C:\dir\ becomes "C:\dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        static void ClearOldVersionFolder(string pathVersionePartenza, string pathVersioneDestinazione)
        {
            // Compares the file version of the first DLL matching the name pattern in each folder.
            // When the versions differ, it deletes every match under the first folder, which the
            // caller passes as the installed path. Example: installed 1.0 against staged 2.0
            // deletes all installed matches, while equal versions delete nothing.
            try
            {
                // The second folder, the staging folder in the caller, supplies the comparison
                // version; an exception here, for example from a missing folder, skips all
                // deletion.
                var fileVersioneDestinazione = FileVersionInfo.GetVersionInfo(Directory.GetFiles(pathVersioneDestinazione, "DevExpress*.dll",
                    SearchOption.AllDirectories).FirstOrDefault());
                var fileVersionValueDest = fileVersioneDestinazione?.FileVersion;

                var files = Directory.GetFiles(pathVersionePartenza, "DevExpress*.dll",
                    SearchOption.AllDirectories);

                var fileVersioneValueorig = FileVersionInfo.GetVersionInfo(files.FirstOrDefault())?.FileVersion;
                // Versions are compared as strings, so any difference, not only a newer staged
                // version, triggers deletion.
                if (fileVersioneValueorig != fileVersionValueDest)
                {
                    foreach (var file in files)
                    {
                        // Each deletion is tried on its own, so one locked file does not stop the
                        // rest from being removed.
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug(ex.Message);
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                _logger.Debug(ex.Message);
            }
        }
        // Metodo per Stoppare il Service
        protected override void OnStop()
        {

            _logger.Debug("Stopping");
            try
            {
                // This local shadows the static field and reads the same setting, so it works even
                // if ApplicationManager never assigned the field.
                string pipeName = Properties.Settings.Default.PipeName;
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    try
                    {
                        // Waits up to 2000 ms. Because the server allows one instance, a client
                        // that is still connected makes this time out, and the error is ignored so
                        // the stop still completes.
                        client.Connect(2000);
                        using (var writer = new StreamWriter(client))
                        {
                            // The line break added by WriteLine is trimmed by the listener, so the
                            // text matches the stop command. Disposing the writer flushes and
                            // closes the pipe, so the listener's next read returns zero and its
                            // loop ends.
                            writer.WriteLine("stop");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            _logger.Debug("Stopped");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "LaunchingService";
        }
    }
    
}
