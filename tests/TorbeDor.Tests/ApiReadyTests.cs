/*
 * Each test starts the match server on a fresh HTTPS loopback port, runs the map player with --api
 * for three seconds while capturing the console, and reads the readiness lines from that log.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorbeDor.MatchServer;
using TorbeDor.Player;
using UnityEngine;
using Xunit;

namespace TorbeDor.Tests
{
    // The API readiness check (TorbeDorMap with --api) against the match server stand-in: job 19 and its branches.
    public class ApiReadyTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and Urls then holds the bound address.
        /// </summary>
        readonly Microsoft.AspNetCore.Builder.WebApplication server = Server.Start("--urls", "https://127.0.0.1:0");
        string Origin => server.Urls.Single();

        public void Dispose()
        {
            server.DisposeAsync().AsTask().Wait();
            Assert.Empty(Debug.Errors);
        }

        static string Logged(string api)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            // The console is put back in finally, so a failing run does not leave later output
            // going to this log.
            try { PlayerHost.Start("TorbeDorMap", false, "--api", api).Run("wait 3"); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        [Fact]
        public void HealthReadyAnswerLogsReadyAndKeepsOnlyTheOrigin()
        {
            // The path given after the origin does not appear in the logged address.
            Assert.Contains("TorbeDor API hazır (" + Origin + "/health/ready).", Logged(Origin + "/some/path"));
        }

        [Fact]
        public async Task StoppedServerLogsNotReadyAndHttpSendsNothing()
        {
            string origin = Origin;
            await server.StopAsync();
            Assert.Contains("Warning: TorbeDor API hazır değil (" + origin + "/health/ready): ", Logged(origin));
            // origin[5..] drops the "https" scheme, so this asks for the same host over plain
            // http.
            string http = Logged("http" + origin[5..]);
            Assert.Contains("Warning: TorbeDor API adresi HTTPS olmalıdır.", http);
            Assert.DoesNotContain("TorbeDor API hazır", http);
        }
    }
}
