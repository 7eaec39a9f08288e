/*
 * Checks two logging hooks: InitLogger's tag and debug switch as applied to a Connector's log
 * lines, and SimpleLog's relay to its subscriber. Parallel runs are turned off because both tests
 * set logging through static members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrariRia.Net.WebRTC;
using log4net;
using log4net.Appender;
using log4net.Config;
using SimpleWifi.Win32;
using SIPSorcery.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LogTests
    {
        [Fact]
        public async Task InitLoggerRoutesTaggedLinesAndDebugOnlyWhenAsked()
        {
            // A fresh repository under a random name makes sure the appender collects only this
            // test's events.
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            var appender = new MemoryAppender();
            BasicConfigurator.Configure(repository, appender);
            var logger = LogManager.GetLogger(repository.Name, "webrtc");

            foreach (var debug in new[] { false, true })
            {
                Configurator.InitLogger(logger, debug, "T");
                var connector = new Connector();
                await connector.Connect(new List<RTCIceServer>());
                connector.Disconnect();
                // PopAllEvents empties the appender, so each pass sees only its own lines.
                var lines = appender.PopAllEvents().Select(e => e.RenderedMessage).ToList();
                Assert.Contains("[T] connecting rtc peer connection...", lines);
                Assert.Equal(debug, lines.Any(line => line.StartsWith("[T] sdp type : offer")));
            }
        }

        [Fact]
        public void SimpleLogRelaysToTheSubscriber()
        {
            SimpleLog.OnPrintWifiConnectionLog = null;
            // With no subscriber, logging must not throw.
            SimpleLog.log("nobody listens", true);

            string got = null;
            SimpleLog.OnPrintWifiConnectionLog = (log, printMac) => got = log + " " + printMac;
            SimpleLog.log("joined", true);
            // The message and the printMac flag reach the subscriber unchanged.
            Assert.Equal("joined True", got);
        }
    }
}
