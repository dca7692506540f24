/*
 * Tests the shared helpers that the bootstrapper uses, reached through the Bootstrapper extern
 * alias. They cover downloading the launcher from a local HTTP listener, unzipping it and checking
 * its size and hash, UnzipFile's two ways of failing, and a request round trip over IPC remoting.
 * Each test makes its own fixtures: temporary files, a free port or a random IPC port name.
 */
extern alias Bootstrapper;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using System.Threading.Tasks;
using Bootstrapper::Shared;
using Xunit;

namespace FENVITIX.Tests
{
    public class BootstrapperTests
    {
        /// <summary>
        /// Builds an archive with a single entry, the only shape UnzipFile accepts.
        /// </summary>
        private static byte[] Zip(string entryName, byte[] bytes)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create))
                using (var entryStream = archive.CreateEntry(entryName).Open())
                    entryStream.Write(bytes, 0, bytes.Length);
                // ToArray is called only after the archive is disposed, because ZipArchive writes
                // the central directory on dispose.
                return memoryStream.ToArray();
            }
        }

        [Fact]
        public async Task DownloadsAndUnzipsTheLauncherWithItsSizeAndHash()
        {
            var launcherPath = Path.GetTempFileName();
            File.WriteAllText(launcherPath, "launcher bytes");
            var zipBytes = Zip("fenvitixLauncher.exe", File.ReadAllBytes(launcherPath));
            var hash = FileUtil.ComputeFileHash(launcherPath);

            // Port 0 makes the system choose a free port. Its number is read and the port is
            // released for HttpListener to use.
            var socketListener = new TcpListener(IPAddress.Loopback, 0);
            socketListener.Start();
            var port = ((IPEndPoint)socketListener.LocalEndpoint).Port;
            socketListener.Stop();
            using (var httpListener = new HttpListener())
            {
                httpListener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
                httpListener.Start();
                // Answers exactly one request in the background: the zip for the expected resource
                // path, and 404 for anything else. A wrong URL therefore makes DownloadFile throw.
                var serving = Task.Run(() =>
                {
                    var context = httpListener.GetContext();
                    var isKnown = context.Request.Url.AbsolutePath == string.Format("/ZXpress/OLS/Resources/{0}.zip", hash);
                    context.Response.StatusCode = isKnown ? 200 : 404;
                    if (isKnown)
                        context.Response.OutputStream.Write(zipBytes, 0, zipBytes.Length);
                    context.Response.Close();
                });

                var unzippedBytes = FileUtil.UnzipFile(NetUtil.DownloadFile(string.Format("http://localhost:{0}/ZXpress/OLS/Resources/{1}.zip", port, hash)), false);
                // Awaiting the serving task after the download lets any exception inside it fail
                // the test.
                await serving;

                var unzippedPath = Path.GetTempFileName();
                File.WriteAllBytes(unzippedPath, unzippedBytes);
                // The length and hash of the unpacked bytes must equal those of the original file,
                // so the round trip lost nothing.
                Assert.Equal(new FileInfo(launcherPath).Length, unzippedBytes.LongLength);
                Assert.Equal(hash, FileUtil.ComputeFileHash(unzippedPath));
            }
        }

        [Fact]
        public void ABadArchiveGivesNullOrThrows()
        {
            var badBytes = Encoding.ASCII.GetBytes("not a zip archive");

            Assert.Null(FileUtil.UnzipFile(badBytes, false));
            // The same bytes give null without throwOnError and a plain Exception with it.
            // Assert.Throws requires exactly that type, not a subclass.
            Assert.Throws<Exception>(() => FileUtil.UnzipFile(badBytes, true));
        }

        [Fact]
        public void AsksARunningProgramOverIpc()
        {
            // A random port name keeps repeated or parallel runs from colliding.
            var portName = Guid.NewGuid().ToString("N");
            ChannelServices.RegisterChannel(new IpcServerChannel("server", portName), false);
            RemotingServices.Marshal(new RemotingUtil.ServiceObject(), "ServiceObject.rem");
            // The handler is read only when a call arrives, so setting it after marshaling works.
            // It answers SYNC_CURRENT only to the GetExecutionStage key.
            RemotingUtil.ServiceObject.RequestHandler = request => ((KeyValuePair<string, string>)request).Key == "GetExecutionStage" ? "SYNC_CURRENT" : null;
            try
            {
                RemotingUtil.RegisterIpcClientChannel();
                var serviceObject = (RemotingUtil.ServiceObject)RemotingServices.Connect(typeof(RemotingUtil.ServiceObject),
                                                                                          string.Format("ipc://{0}/ServiceObject.rem", portName));

                Assert.Equal("SYNC_CURRENT", serviceObject.ProcessRequest(new KeyValuePair<string, string>("GetExecutionStage", string.Empty)));
            }
            finally
            {
                // Removes the server channel and the client channel alike, so the check below
                // finds none left and later tests can register channels again.
                RemotingUtil.UnregisterChannels();
            }
            Assert.Empty(ChannelServices.RegisteredChannels);
        }
    }
}
