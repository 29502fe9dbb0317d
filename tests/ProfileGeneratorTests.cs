/*
 * Runs end-to-end tests of the profile generator against a Python stub server, which the class
 * fixture starts once and shares with every test. Each test calls MainClass.Main, sometimes
 * capturing its console output, or calls ProfileCreator.CreateProfile directly. It then compares
 * the decrypted "profile" file with the matching entry in the stub's profiles.json, or checks the
 * returned code or Environment.ExitCode. Each test writes into its own new temporary directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ProfileGenerator.Tests
{
    // Starts stubs/profile_server.py, the stand-in profile server, on loopback ports of its own.
    public class ProfileServerFixture : IDisposable
    {
        public readonly string Stubs;
        public readonly int HttpPort = ProfileGeneratorTests.FreePort();
        public readonly int HttpsPort = ProfileGeneratorTests.FreePort();
        readonly Process server;

        public ProfileServerFixture()
        {
            Stubs = AppContext.BaseDirectory;
            // Walks up from the test binaries' directory to the first ancestor holding "stubs";
            // reaching the filesystem root without one ends in an exception from Path.Combine.
            while (!Directory.Exists(Path.Combine(Stubs, "stubs")))
                Stubs = Path.GetDirectoryName(Stubs);
            Stubs = Path.Combine(Stubs, "stubs");
            server = Process.Start("python3", $"\"{Path.Combine(Stubs, "profile_server.py")}\" {HttpPort} {HttpsPort}");
            // Up to 100 failed connects are swallowed with 100 ms pauses, about ten seconds in
            // all; at i = 100 the filter is false, so the SocketException escapes and the fixture
            // fails. Only the HTTP port is polled.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", HttpPort).Close();
                    return;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public JToken Documents(string collection)
        {
            // The file is reread on every call, and keys such as "tools/anubis_config" are looked
            // up as one property name, not as a path.
            return JObject.Parse(File.ReadAllText(Path.Combine(Stubs, "profiles.json")))[collection];
        }

        public void Dispose()
        {
            // Passing true also ends the processes the Python server started.
            server.Kill(true);
        }
    }

    public class ProfileGeneratorTests : IClassFixture<ProfileServerFixture>
    {
        readonly ProfileServerFixture server;

        public ProfileGeneratorTests(ProfileServerFixture server)
        {
            this.server = server;
        }

        static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is released again for the stub or the
            // test to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static JToken ReadProfile(string dir)
        {
            // The written file holds encrypted text; only the "results" member of the decrypted
            // JSON is compared.
            return JObject.Parse(Encryptor.Decrypt(File.ReadAllText(Path.Combine(dir, "profile"))))["results"];
        }

        static string RunMain(params string[] args)
        {
            var output = new StringWriter();
            var stdout = Console.Out;
            // Main's output goes to the buffer until the finally block restores the real console,
            // even if Main throws.
            Console.SetOut(output);
            try
            {
                MainClass.Main(args);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        [Fact]
        public void MainWithOneArgumentPrintsUsage()
        {
            string output = RunMain("localhost");
            Assert.Contains("Usage: <server> <write path> <sn(optional)>", output);
            Assert.DoesNotContain("Done!", output);
        }

        [Fact]
        public void MainWithoutSerialWritesToolConfiguration()
        {
            string dir = NewDir();
            MainClass.Main(new[] { "localhost:" + server.HttpPort, dir });
            Assert.True(JToken.DeepEquals(server.Documents("tools/anubis_config"), ReadProfile(dir)));
        }

        [Fact]
        public void MainWithSerialWritesThatClientOverHttps()
        {
            string dir = NewDir();
            MainClass.Main(new[] { "localhost:" + server.HttpsPort, dir, "SN1002" });
            var client = server.Documents("profiles/clients").Single(d => (string)d["_id"] == "SN1002");
            // With a serial, "results" is an array holding just that client's document, so the
            // expected value is wrapped in one.
            Assert.True(JToken.DeepEquals(new JArray(client), ReadProfile(dir)));
        }

        [Fact]
        public void MainWithUnknownSerialReportsPFiltersException()
        {
            string dir = NewDir();
            try
            {
                Assert.DoesNotContain("Done!", RunMain("localhost:" + server.HttpsPort, dir, "SN0000"));
                Assert.Equal((int)ResultCode.PFiltersException, Environment.ExitCode);
            }
            finally
            {
                // ExitCode is process-wide, so it is reset here to keep it from leaking into later
                // tests.
                Environment.ExitCode = 0;
            }
            Assert.False(File.Exists(Path.Combine(dir, "profile")));
        }

        [Fact]
        public void MissingWritePathGivesFileParsingError()
        {
            string dir = Path.Combine(NewDir(), "missing");
            // The write directory does not exist while the server is reachable, which isolates the
            // file failure.
            Assert.Equal((int)ResultCode.FileParsingError, ProfileCreator.CreateProfile(null, dir, "localhost:" + server.HttpPort));
        }

        [Fact]
        public void NothingListeningGivesNetDataException()
        {
            string dir = NewDir();
            // Nothing listens on a port just released by FreePort, so the connection fails before
            // any file is written.
            Assert.Equal((int)ResultCode.NetDataException, ProfileCreator.CreateProfile(null, dir, "127.0.0.1:" + FreePort()));
            Assert.False(File.Exists(Path.Combine(dir, "profile")));
        }
    }
}
