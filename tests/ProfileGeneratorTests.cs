using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ProfileGenerator.Tests
{
    public class ProfileGeneratorTests
    {
        static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void MainWithOneArgumentPrintsUsage()
        {
            var output = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(output);
            try
            {
                MainClass.Main(new[] { "localhost" });
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Contains("Usage: <server> <write path> <sn(optional)>", output.ToString());
            Assert.DoesNotContain("Done!", output.ToString());
        }

        [Fact]
        public void NothingListeningGivesNetDataException()
        {
            string dir = NewDir();
            Assert.Equal((int)ResultCode.NetDataException, ProfileCreator.CreateProfile(null, dir, "127.0.0.1:" + FreePort()));
            Assert.False(File.Exists(Path.Combine(dir, "profile")));
        }
    }
}
