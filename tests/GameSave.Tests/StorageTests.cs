/*
 * Tests the storage back ends and the header check on loading. Saved writes one Node under "node"
 * and flushes. Each test then reads it back through a different store: a file, PlayerPrefs, an
 * HTTP server, or a stream compressed by hand. Header builds the first bytes of a stream: four
 * ASCII characters, an int version and two bool flags, 4+4+1+1 = 10 bytes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ICSharpCode.SharpZipLib.Zip;
using SaveIt;
using SaveIt.TableSerializer;
using Xunit;

namespace GameSave.Tests
{
    public class StorageTests
    {
        static void Saved(SaveContext save)
        {
            save.Save(new Node { Label = "kept" }, "node");
            save.Flush();
        }

        [Fact]
        public void FileAddsExtensionAndReadsBack()
        {
            string name = "store" + Guid.NewGuid().ToString("N");
            // Before saving, File reports no data for the bare name. Afterwards the data is on
            // disk under the name plus ".saveIt".
            Assert.False(new SaveIt.TableSerializer.File(name).Exists);

            Saved(SaveContext.ToFile(name));

            Assert.True(System.IO.File.Exists(name + ".saveIt"));
            Assert.True(new SaveIt.TableSerializer.File(name).Exists);
            Assert.Equal("kept", LoadContext.FromFile(name).Load<Node>("node").Label);
        }

        [Fact]
        public void SmartPicksPlayerPrefsInTheWebPlayer()
        {
            string name = "prefs" + Guid.NewGuid().ToString("N");
            UnityEngine.Application.isWebPlayer = true;
            try
            {
                Saved(new SaveContext("saves/" + name));
                Assert.True(UnityEngine.PlayerPrefs.HasKey(name));
                Assert.Equal("kept", new LoadContext("saves/" + name).Load<Node>("node").Label);
            }
            finally
            {
                UnityEngine.Application.isWebPlayer = false;
            }
        }

        [Fact]
        public void WebSavesToAndLoadsFromUrl()
        {
            // Listening on port 0 gets a free port from the system. The probe is stopped so that
            // SaveServer can bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (SaveServer.Start(port))
            {
                string url = "http://127.0.0.1:" + port + "/slot1";
                var save = SaveContext.ToWeb(url);
                Saved(save);
                var posted = ((Web)save.TableSerializer).WWW;
                // The upload runs on the WWW request, so the test waits until it is done before
                // loading from the same URL.
                while (!posted.isDone)
                {
                    System.Threading.Thread.Sleep(10);
                }

                Assert.Equal("kept", new LoadContext(url).Load<Node>("node").Label);
            }
        }

        static byte[] Header(int version, bool compressed, bool encrypted)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write("SVIT".ToCharArray());
            writer.Write(version);
            writer.Write(compressed);
            writer.Write(encrypted);
            return stream.ToArray();
        }

        [Fact]
        public void BadDataIsRefused()
        {
            // Each stream differs from a version 2 header with both flags off in one way: a
            // changed first character, the encrypted flag set, or version 3. Each must be refused
            // with SaveItInvalidDataException.
            var wrongFourcc = Header(2, false, false);
            wrongFourcc[0] = (byte)'X';
            foreach (var data in new[] { wrongFourcc, Header(2, false, true), Header(3, false, false) })
            {
                Assert.Throws<SaveItInvalidDataException>(() => LoadContext.FromStream(new MemoryStream(data)));
            }
        }

        [Fact]
        public void CompressedTableIsRead()
        {
            var plain = new MemoryStream();
            Saved(SaveContext.ToStream(plain));
            var data = new MemoryStream();
            // The 10-byte header with the compressed flag set is followed by a zip entry "main".
            // That entry holds the plain save minus its own 10-byte header: a plain stream of 10+N
            // bytes puts N bytes in the zip.
            data.Write(Header(2, true, false), 0, 10);
            var zip = new ZipOutputStream(data);
            zip.PutNextEntry(new ZipEntry("main"));
            zip.Write(plain.ToArray(), 10, (int)plain.Length - 10);
            zip.Finish();
            data.Position = 0;

            Assert.Equal("kept", LoadContext.FromStream(data).Load<Node>("node").Label);
        }
    }
}
