/*
 * Tests that drive one shared running service through its pipe and check what it leaves behind:
 * the installation folder, the host config, the file of FTP arguments, the event log folder and
 * the log. Because IClassFixture gives all tests in the class the same fixture, the state one test
 * leaves is what the next one finds. WriteUpdate rebuilds the update, resets the parts of the
 * installation it checks and rewrites the host config each time, so the iisreset and iisrecycle
 * tests do not depend on their order. The stop test starts the service again before it ends.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace LaunchingService.Tests
{
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        // Mono's installutil exits with 0 whatever happens: what it prints tells that ProjectInstaller ran
        [Theory]
        [InlineData("", "OnAfterInstall")]
        [InlineData("/u ", "OnAfterUninstall")]
        public void InstallsAndUninstallsThroughInstallUtil(string arguments, string done)
        {
            // Each argument string carries its own trailing space, so the second case runs
            // "installutil.exe /u LaunchingService.exe" and the first runs it with no flag, both
            // in the fixture folder beside the copied config.
            var installUtil = Process.Start(new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + arguments + "LaunchingService.exe")
            {
                WorkingDirectory = service.Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // ReadToEnd returns only once installutil has closed its output, so the check sees
            // everything it printed.
            Assert.Contains(done, installUtil.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void StartsThePipeServerAndStopSendsStopToIt()
        {
            Assert.Contains("PipeServer created: " + service.PipeName, service.ReadLog());
            service.Stop();
            var log = service.ReadLog();
            // The pipe thread may log it before or after OnStop returns
            Assert.True(log.LastIndexOf("Ricevuto comando: stop") > log.LastIndexOf("Stopping"));
            // The service is started again so the tests that run after this one still find the
            // pipe server listening.
            service.Start();
        }

        [Fact]
        public void ConvertRunsTheBatchAndWritesTheEventLog()
        {
            // The entry files that exist before the command are noted, so Except leaves only the
            // files written while the command was served.
            var written = EventLogEntries();
            service.Send("convert");
            Assert.Equal("done", File.ReadAllText(service.Converted).Trim());
            var entries = EventLogEntries().Except(written).Select(File.ReadAllText).ToList();
            Assert.Contains(entries, e => e.Contains("InstanceID: 666"));
            Assert.Contains(entries, e => e.Contains("InstanceID: 999"));
        }

        [Fact]
        public void EditFtpRunsTheProgramWithQuotedArguments()
        {
            // The C# literal sends editftp_mario_p"a\s s, and the script writes one argument per
            // line, so two lines equal to mario and p"a\s s show that the quote, the backslash and
            // the space reached the program inside a single argument.
            service.Send("editftp_mario_p\"a\\s s");
            Assert.Equal(new[] { "mario", "p\"a\\s s" }, File.ReadAllLines(service.FtpArguments));

            // The file is deleted first, so its absence afterwards proves the program did not run
            // for a command with only one part after editftp.
            File.Delete(service.FtpArguments);
            Assert.Contains("Comando non riconosciuto", service.Send("editftp_solo"));
            Assert.False(File.Exists(service.FtpArguments));
        }

        [Fact]
        public void IisResetCopiesTheUpdateAndStartsOrRecyclesThePools()
        {
            var update = WriteUpdate();
            File.WriteAllText(Path.Combine(service.Installation, "keep.txt"), "kept");
            // The log4net assembly is copied under a DevExpress name, and overwrite is true
            // because an earlier test may have left this file behind.
            File.Copy(typeof(log4net.ILog).Assembly.Location, Path.Combine(service.Installation, "DevExpress.Old.dll"), true);

            service.Send("iisreset;" + update);

            AssertCopied(update);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(service.Installation, "keep.txt")));
            Assert.False(File.Exists(Path.Combine(service.Installation, "DevExpress.Old.dll")));
            // In WriteUpdate's config iQuote starts Stopped and iQuoteBackoffice has no state, so
            // after iisreset iQuote reads Started, iQuoteBackoffice has one recycle, iQuote was
            // not recycled, and Shop is untouched.
            Assert.Equal(new[] { "Started", "1", null, null, null }, Pools());
        }

        [Fact]
        public void IisRecycleCopiesTheUpdateAndRecyclesTheBackOfficePool()
        {
            var update = WriteUpdate();
            File.Copy(typeof(log4net.ILog).Assembly.Location, Path.Combine(service.Installation, "DevExpress.Old.dll"), true);

            service.Send("iisrecycle;" + update);

            AssertCopied(update);
            // Unlike iisreset, iisrecycle leaves the old DevExpress file in place.
            Assert.True(File.Exists(Path.Combine(service.Installation, "DevExpress.Old.dll")));
            // iQuote stays Stopped and only iQuoteBackoffice is recycled, once.
            Assert.Equal(new[] { "Stopped", "1", null, null, null }, Pools());
        }

        [Fact]
        public void ErrorsAreLoggedAndTheNextCommandIsServed()
        {
            Assert.Contains("Comando non riconosciuto", service.Send("unknown"));
            // The update path ends in a slash, and the logged error names it with iQuoteLiveUpdate
            // appended.
            Assert.Contains("/nonexistent/iQuoteLiveUpdate", service.Send("iisrecycle;/nonexistent/"));
            // A convert served after the two failures shows that errors do not stop the pipe loop.
            Assert.Contains("Ricevuto comando: convert", service.Send("convert"));
        }

        private string[] EventLogEntries()
        {
            // The folder only exists once an entry has been written, so before that the result is
            // an empty array.
            return Directory.Exists(service.EventLogFolder) ? Directory.GetFiles(service.EventLogFolder, "*", SearchOption.AllDirectories) : new string[0];
        }

        // An update folder with a file, a file in a subfolder that the installation lacks and a DevExpress assembly of another file version,
        // and IIS with a stopped and a running iQuote pool and a pool of another application
        private string WriteUpdate()
        {
            // The trailing slash lets "iisreset;" + folder name a folder, and lets AssertCopied
            // append iQuoteLiveUpdate without a separator.
            var folder = Path.Combine(service.Folder, "update") + "/";
            var directory = Path.Combine(folder, "iQuoteLiveUpdate");
            Directory.CreateDirectory(Path.Combine(directory, "bin"));
            // bin is removed so that bin/app.txt is always missing from the installation before
            // the copy, even after earlier tests copied it.
            if (Directory.Exists(Path.Combine(service.Installation, "bin")))
                Directory.Delete(Path.Combine(service.Installation, "bin"), true);
            File.WriteAllText(Path.Combine(service.Installation, "app.txt"), "old");
            File.WriteAllText(Path.Combine(directory, "app.txt"), "new");
            File.WriteAllText(Path.Combine(directory, "bin", "app.txt"), "new");
            File.Copy(typeof(Microsoft.Web.Administration.ServerManager).Assembly.Location, Path.Combine(directory, "DevExpress.New.dll"));
            // Rewriting the host config resets every pool's state and recycle count. With the
            // stub, the two pools written without a state read as Started.
            new XElement("configuration", new XElement("system.applicationHost",
                new XElement("applicationPools",
                    new XElement("add", new XAttribute("name", "iQuote"), new XAttribute("state", "Stopped")),
                    new XElement("add", new XAttribute("name", "iQuoteBackoffice")),
                    new XElement("add", new XAttribute("name", "Shop"))),
                new XElement("sites",
                    new XElement("site", new XElement("application", new XAttribute("path", "/iQuote"), new XAttribute("applicationPool", "iQuote"))),
                    new XElement("site", new XElement("application", new XAttribute("path", "/iQuoteBackoffice"), new XAttribute("applicationPool", "iQuoteBackoffice"))),
                    new XElement("site", new XElement("application", new XAttribute("path", "/Shop"), new XAttribute("applicationPool", "Shop"))))))
                .Save(service.HostConfig);
            return folder;
        }

        private void AssertCopied(string update)
        {
            Assert.Equal("new", File.ReadAllText(Path.Combine(service.Installation, "app.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(service.Installation, "bin", "app.txt")));
            Assert.True(File.Exists(Path.Combine(service.Installation, "DevExpress.New.dll")));
            // The copied update folder itself must be gone after the command.
            Assert.False(Directory.Exists(update + "iQuoteLiveUpdate"));
        }

        // iQuote's state, iQuoteBackoffice's recycles, then iQuote's recycles and Shop's state and recycles
        private string[] Pools()
        {
            // Descendants yields the pools in the order WriteUpdate writes them (iQuote,
            // iQuoteBackoffice, Shop), and a missing attribute casts to null.
            var pools = XDocument.Load(service.HostConfig).Descendants("add").ToList();
            return new[] { (string)pools[0].Attribute("state"), (string)pools[1].Attribute("recycles"),
                (string)pools[0].Attribute("recycles"), (string)pools[2].Attribute("state"), (string)pools[2].Attribute("recycles") };
        }
    }
}
