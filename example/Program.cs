/*
 * Sets up log4net logging, then joins a Connector to an RTCPeerConnection in the same process by
 * handing the offer, the answer and one ICE candidate each way directly between them. Main then
 * sends each argument and prints what comes back. Two objects carry results across threads: the
 * linked event, set when a channel opens, and the echoes queue, fed by incoming messages. Main
 * exits with 1 when no arguments are given, when no channel opens within five seconds, or when an
 * echo is five seconds late, and with 0 otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BrariRia.Net.WebRTC;
using log4net;
using log4net.Config;
using Product;
using SimpleWifi.Win32;
using SIPSorcery.Net;

namespace Example
{
    /// <summary>
    /// Links a Connector to a far end that echoes each request, sends every argument and prints
    /// the echoes. The far end, the device that answers, is the stand-in peer connection.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Give the messages to send: dotnet run --project example -- hello world");
                return 1;
            }
            var assembly = Assembly.GetEntryAssembly();
            // BasicConfigurator adds a console appender to the entry assembly's repository, so
            // both loggers fetched below print to the console.
            BasicConfigurator.Configure(LogManager.GetRepository(assembly));
            // Passing true turns on the debug lines, such as the SDP dump that LogTests checks
            // for, each tagged with the product name in brackets.
            Configurator.InitLogger(LogManager.GetLogger(assembly, LogInfo.WebrtcLogName), true, ProductInfo.ProductName);
            var wifiLog = LogManager.GetLogger(assembly, LogInfo.WifiLogName);
            // The printMac flag is dropped, and every relayed line goes to the wifi logger at Info
            // level.
            SimpleLog.OnPrintWifiConnectionLog = (log, printMac) => wifiLog.Info(log);
            SimpleLog.log($"{ProductInfo.ProductName} {ProductInfo.Version} starting", false);

            var connector = new Connector();
            var device = new RTCPeerConnection(new RTCConfiguration());
            var linked = new ManualResetEventSlim();
            var echoes = new BlockingCollection<string>();
            // Any channel that reaches open sets the event, so the wait below ends when the first
            // channel opens, which need not be the channel the echoes use.
            connector.OnDataChannelStateChanged += (state, label) =>
            {
                if (state == RTCDataChannelState.open)
                {
                    linked.Set();
                }
            };
            // Messages arrive on the receive thread, and the blocking queue lets Main wait for
            // each one with a timeout.
            connector.OnDataChannelMessage += data => echoes.Add(Encoding.UTF8.GetString(data));
            // The device replies only on the channel labelled api:2, which the tests show
            // SendMessage uses; sending "hi" gives back "echo: hi".
            device.ondatachannel += channel => channel.onmessage += (dc, protocol, data) =>
            {
                if (dc.label == "api:2")
                {
                    dc.send(Encoding.UTF8.GetBytes("echo: ").Concat(data).ToArray());
                }
            };

            // The offer, the answer and the candidates are carried as a signalling server would.
            string offerCandidate = null;
            // The connector raises its candidate during Connect, so the value is set before the
            // device's addIceCandidate splits it.
            connector.OnIceCandidate += candidate => offerCandidate = candidate;
            // The device's candidate is passed on with mid "0" and index 0, matching the a=mid:0
            // line in the stub's description.
            device.GetRtpChannel().OnIceCandidate += candidate => connector.SetIceCandidate(candidate.candidate, "0", 0);
            connector.Connect(new List<RTCIceServer>()).Wait();
            device.SetRemoteDescription(SdpType.offer, SDP.ParseSDPDescription(connector.Sdp));
            var answer = device.createAnswer();
            device.setLocalDescription(answer).Wait();
            connector.SetRemoteDescrpition(answer.sdp);
            // The stub sends its one check from here, once it holds both the offer's ufrag and
            // this candidate. The answer goes to the connector first, so that end already has the
            // device's ufrag when the check arrives.
            device.addIceCandidate(new RTCIceCandidateInit { candidate = offerCandidate });
            if (!linked.Wait(TimeSpan.FromSeconds(5)))
            {
                Console.WriteLine("The link did not come up.");
                return 1;
            }

            foreach (var arg in args)
            {
                connector.SendMessage(Encoding.UTF8.GetBytes(arg));
            }
            // All messages are sent before any echo is read, and then exactly one echo is taken
            // per argument, with five seconds allowed for each.
            foreach (var arg in args)
            {
                if (!echoes.TryTake(out var echo, TimeSpan.FromSeconds(5)))
                {
                    Console.WriteLine("No echo came back.");
                    return 1;
                }
                Console.WriteLine(echo);
            }
            connector.Disconnect();
            return 0;
        }
    }
}
