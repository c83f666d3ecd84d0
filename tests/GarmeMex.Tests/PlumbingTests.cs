/*
 * Covers the logging and named-pipe plumbing. The log test points LogManager at a temp file,
 * writes through a tagged Logger while switching the shared VerboseLog flag, shuts the log down,
 * and then reads the lines back. The pipe test subscribes to a PipeServer's PipeMessage event and
 * waits for a PipeClient.Send to arrive.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace GarmeMex.Tests
{
    public class PlumbingTests
    {
        [Fact]
        public void LogWritesTaggedLinesAndGatesVerbose()
        {
            var path = Path.GetTempFileName();
            LogManager.Init(path);
            var logger = new Logger("TAG");
            LogManager.VerboseLog = false;
            logger.Verbose("hidden {0}", 1);
            logger.Info("{ADConfig:A=1}");
            logger.Error("value {0}", 42);
            LogManager.VerboseLog = true;
            logger.Verbose("shown");
            LogManager.VerboseLog = false;
            LogManager.Shutdown();
            logger.Warn("after shutdown");

            var lines = File.ReadAllLines(path);
            // Only four lines are expected: the verbose call made while VerboseLog is false and
            // the Warn after Shutdown add nothing, and Shutdown itself writes the closing line
            // under the LOG tag.
            Assert.Equal(4, lines.Length);
            Assert.EndsWith("[INFO] [TAG] {ADConfig:A=1}", lines[0]);
            Assert.EndsWith("[ERROR] [TAG] value 42", lines[1]);
            Assert.EndsWith("[VERBOSE] [TAG] shown", lines[2]);
            Assert.EndsWith("[INFO] [LOG] log closed", lines[3]);
        }

        [Fact]
        public void PipeClientMessageReachesPipeServer()
        {
            var received = new ManualResetEventSlim();
            string data = null;
            // A fresh name per run keeps this server from meeting another pipe of the same name.
            var name = "GarmeMexTest" + Guid.NewGuid().ToString("N");
            var server = new PipeServer(name);
            server.PipeMessage += (sender, args) => { data = args.Data; received.Set(); };

            PipeClient.Send(name, "shutdown");

            // The event is set from the server's side rather than this thread, so the test blocks
            // for up to ten seconds before checking data.
            Assert.True(received.Wait(10000));
            Assert.Equal("shutdown", data);
        }
    }
}
