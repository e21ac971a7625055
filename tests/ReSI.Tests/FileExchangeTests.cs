/*
 * Runs the Python file service from stubs/fileservice as a child process on a free loopback port,
 * serving a fresh temporary folder, and checks folder creation, listing and deletion against that
 * folder on disk. The constructor waits for the service's ready line before any test sends a
 * request, and Dispose kills the process and deletes the folder. URLs come from
 * FileExchangeViewModel's BaseUrl, RelativePath and FullPath, and requests go through
 * FileExchangeLoader's static methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using Xunit;

namespace ReSI.Tests
{
    /// <summary>
    /// A maintainer's file exchange with a site's HTTP file service (the stand-in in
    /// stubs/fileservice), with the URLs FileExchangeViewModel composes and the requests
    /// FileExchangeLoader sends. The window reaches the service through an SSH tunnel (see
    /// ReSI.SshTests); the listing's icons and the loader's progress overlays are WPF imaging,
    /// which Mono does not have.
    /// </summary>
    public class FileExchangeTests : IDisposable
    {
        /// <summary>
        /// Names are URL-encoded in Latin-1, so "ä" becomes the single escape %e4 and a space
        /// becomes "+"; the folder appears on disk with its proper name only because the service
        /// decodes them the same way.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
        private readonly Process _service;
        private readonly string _root;
        private readonly int _port;

        public FileExchangeTests()
        {
            _root = Path.Combine(Path.GetTempPath(), "resi-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root);
            // Binding port 0 lets the system pick a free port, and the listener is stopped at once
            // so the service can bind that port itself.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            // FindUp climbs from the test binaries' folder to the first ancestor that holds
            // stubs/fileservice.
            string script = Path.Combine(FindUp("stubs/fileservice"), "stubs", "fileservice", "fileservice.py");
            _service = Process.Start(new ProcessStartInfo("python3", String.Format("{0} {1} {2}", script, _root, _port))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
            // ReadLine blocks until the service's first output line, so no test request can come
            // before the service has started.
            Assert.StartsWith("ready", _service.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            _service.Kill();
            _service.WaitForExit();
            Directory.Delete(_root, true);
        }

        private static string FindUp(string relative)
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, relative)))
                    return dir.FullName;
            // Reaching the file system root without a match ends the search.
            throw new DirectoryNotFoundException(relative);
        }

        [Fact]
        public void FileExchange_MakesAFolderAndDeletes()
        {
            var vm = new FileExchangeViewModel(null, new SshForwarding {LocalBound = "127.0.0.1", RemotePort = (uint) _port});
            vm.BaseUrl = "http://127.0.0.1:" + _port;

            // NewFolder_OnClick, then ChangeDirectory into the folder
            FileExchangeLoader.CreateDirectory(vm.FullPath + HttpUtility.UrlEncode("Neuer Ordner ä", Latin1));
            Assert.True(Directory.Exists(Path.Combine(_root, "Neuer Ordner ä")));
            // At the top RelativePath is "/", which is dropped before joining so the path does not
            // start with two slashes.
            vm.RelativePath = String.Format("{0}/{1}", vm.RelativePath != "/" ? vm.RelativePath : "", "Neuer Ordner ä");
            Assert.False(vm.OnTop);

            // Backward_OnClick, then Remove_OnClick on the folder
            string[] directories = vm.RelativePath.Split('/');
            vm.RelativePath = String.Join("/", directories, 0, directories.Length - 2);
            Assert.True(vm.OnTop);
            FileExchangeLoader.Delete(vm.FullPath + HttpUtility.UrlEncode("Neuer Ordner ä", Latin1));
            Assert.False(Directory.Exists(Path.Combine(_root, "Neuer Ordner ä")));
        }

        [Fact]
        public void FileExchange_ListsAFolderWithReservedCharactersInItsName()
        {
            // The characters "#", "+" and "%" each have a meaning in a URL, so listing the inner
            // folder works only if FullPath escapes all three.
            Directory.CreateDirectory(Path.Combine(_root, "C# + 50% ä", "x"));
            var vm = new FileExchangeViewModel(null, new SshForwarding {LocalBound = "127.0.0.1", RemotePort = (uint) _port});
            vm.BaseUrl = "http://127.0.0.1:" + _port;

            // ChangeDirectory into the folder, then Refresh
            vm.RelativePath = "/C# + 50% ä";
            using (var client = new FileExchangeLoader.NoKeepAlivesWebClient())
                Assert.Contains("<NAME>x</NAME>", client.DownloadString(new Uri(vm.FullPath)));
        }

        [Fact]
        public void CreateDirectoryAndDelete_LogTheServicesRefusal_InsteadOfThrowing()
        {
            var errors = new System.Collections.Generic.List<Exception>();
            EventHandler<Logging.LoggingEventArgs> onError = (o, e) => errors.Add(e.Exception);
            Directory.CreateDirectory(Path.Combine(_root, "docs"));
            Logging.ErrorOccured += onError;
            try
            {
                // Creating a folder that already exists is refused with 409 and deleting a missing
                // one with 404, and both calls log a WebException and return instead of throwing.
                FileExchangeLoader.CreateDirectory("http://127.0.0.1:" + _port + "/docs");
                FileExchangeLoader.Delete("http://127.0.0.1:" + _port + "/missing");
            }
            finally
            {
                // Logging is static, so the handler is removed in finally to keep later log
                // entries out of this list.
                Logging.ErrorOccured -= onError;
            }

            // Errors other tests log at the same time are no WebException.
            Assert.Equal(new[] {HttpStatusCode.Conflict, HttpStatusCode.NotFound},
                errors.OfType<WebException>().Select(e => ((HttpWebResponse) e.Response).StatusCode).ToArray());
        }
    }
}
