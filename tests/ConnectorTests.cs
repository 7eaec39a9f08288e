using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrariRia.Net.WebRTC;
using SIPSorcery.Net;
using Xunit;

namespace Tests
{
    public class ConnectorTests
    {
        /// <summary>
        /// A Connector and a stand-in far end that answers it, with the events of both as text.
        /// </summary>
        private sealed class Link
        {
            public readonly Connector Connector = new Connector();
            public readonly RTCPeerConnection Far = new RTCPeerConnection(new RTCConfiguration());
            /// <summary>
            /// Filled as the far end accepts each channel the Connector opens, so a test can reply
            /// on a given label such as api:1 or api:2.
            /// </summary>
            public readonly ConcurrentDictionary<string, RTCDataChannel> FarChannels = new ConcurrentDictionary<string, RTCDataChannel>();
            /// <summary>
            /// Made by the constructor but not delivered, so a test can pass the Connector an
            /// altered copy instead.
            /// </summary>
            public readonly RTCSessionDescriptionInit Answer;
            public string OfferCandidate;
            /// <summary>
            /// Written from the receive threads of both ends and read by WaitFor, so the order of
            /// events from the two sides can be checked in one place.
            /// </summary>
            private readonly BlockingCollection<string> _events = new BlockingCollection<string>();

            public Link()
            {
                // Lines take forms such as "pc connected", "sctp Connected", "api:1 open",
                // "message reply" and "far api:2 first".
                Connector.OnConnectionStateChanged += state => _events.Add("pc " + state);
                Connector.OnSctpStateChanged += state => _events.Add("sctp " + state);
                Connector.OnDataChannelStateChanged += (state, label) => _events.Add(label + " " + state);
                Connector.OnDataChannelMessage += data => _events.Add("message " + Encoding.UTF8.GetString(data));
                Connector.OnIceCandidate += candidate => OfferCandidate = candidate;
                Far.ondatachannel += channel =>
                {
                    FarChannels[channel.label] = channel;
                    channel.onmessage += (dc, protocol, data) => _events.Add($"far {dc.label} {Encoding.UTF8.GetString(data)}");
                };
                // Mid "0" and index 0 match the a=mid:0 line the stub writes for its data section.
                Far.GetRtpChannel().OnIceCandidate += candidate => Connector.SetIceCandidate(candidate.candidate, "0", 0);
                Connector.Connect(new List<RTCIceServer>()).Wait();
                // The far end accepts the offer only while stable and only if the offer has an
                // a=ice-ufrag line; otherwise createAnswer leaves out the data section.
                Far.SetRemoteDescription(SdpType.offer, SDP.ParseSDPDescription(Connector.Sdp));
                Answer = Far.createAnswer();
                Far.setLocalDescription(Answer).Wait();
            }

            public static Link Up()
            {
                var link = new Link();
                link.Join(link.Answer.sdp);
                link.WaitFor("api:1 open");
                return link;
            }

            public void Join(string answer)
            {
                // The answer goes first and the candidate second, because the far end's
                // addIceCandidate sends its single check at once.
                Connector.SetRemoteDescrpition(answer);
                Far.addIceCandidate(new RTCIceCandidateInit { candidate = OfferCandidate });
            }

            /// <summary>
            /// Waits for the expected event and returns the events seen before it.
            /// </summary>
            public List<string> WaitFor(string expected)
            {
                var seen = new List<string>();
                // The five seconds apply to each event in turn, not to the whole wait. Events
                // before the expected one are consumed and returned, so later waits must name
                // events that come after it.
                while (_events.TryTake(out var e, TimeSpan.FromSeconds(5)))
                {
                    if (e == expected)
                    {
                        return seen;
                    }
                    seen.Add(e);
                }
                throw new TimeoutException($"no '{expected}' after: {string.Join(", ", seen)}");
            }
        }

        [Fact]
        public void ConnectMakesAnOfferWithoutCandidatesAndRaisesOne()
        {
            var link = new Link();

            Assert.Contains("\r\ns=-\r\n", link.Connector.Sdp);
            Assert.Contains("m=application", link.Connector.Sdp);
            Assert.DoesNotContain("candidate", link.Connector.Sdp);
            Assert.StartsWith("candidate:", link.OfferCandidate);
            Assert.Equal(RTCSignalingState.have_local_offer, link.Connector.SignalState);
        }

        [Fact]
        public void LinkCarriesRequestsBothWaysAndKeepsSignallingToItself()
        {
            var link = new Link();
            link.Join(link.Answer.sdp);
            link.WaitFor("pc connected");
            link.WaitFor("sctp Connected");
            link.WaitFor("api:1 open");

            // Both calls come before "api:2" exists; neither may be lost while it opens.
            link.Connector.SendMessage(Encoding.UTF8.GetBytes("first"));
            link.Connector.SendMessage(Encoding.UTF8.GetBytes("second"));
            link.WaitFor("far api:2 first");
            link.WaitFor("far api:2 second");

            // A message on api:1 must not surface as OnDataChannelMessage; the check looks only at
            // the events seen before the api:2 reply.
            link.FarChannels["api:1"].send(Encoding.UTF8.GetBytes("signal"));
            link.FarChannels["api:2"].send(Encoding.UTF8.GetBytes("reply"));
            Assert.DoesNotContain("message signal", link.WaitFor("message reply"));
        }

        [Fact]
        public void BadAnswersAndCandidatesAreIgnored()
        {
            // A Connector that never connected must accept an answer, a candidate and a send
            // without throwing.
            var idle = new Connector();
            idle.SetRemoteDescrpition("v=0");
            idle.SetIceCandidate("candidate:1 1 udp 1 127.0.0.1 9 typ host", "0", 0);
            idle.SendMessage(new byte[1]);

            var link = new Link();
            link.Connector.SetRemoteDescrpition("");
            link.Connector.SetIceCandidate("", "0", 0);
            Assert.Equal(RTCSignalingState.have_local_offer, link.Connector.SignalState);

            // Dropping the a=ice- lines removes the ufrag, and the stub rejects a description
            // without one, so signalling must stay at have_local_offer.
            var lines = link.Answer.sdp.Split("\r\n").Where(line => !line.StartsWith("a=ice-"));
            link.Join(string.Join("\r\n", lines));
            Assert.Equal(RTCSignalingState.have_local_offer, link.Connector.SignalState);
            Assert.Equal(RTCPeerConnectionState.@new, link.Connector.PeerConnectionState);
        }

        [Fact]
        public void DisconnectClosesChannelsAndConnection()
        {
            var link = Link.Up();

            link.Connector.Disconnect();

            link.WaitFor("api:1 closed");
            Assert.Equal(RTCPeerConnectionState.closed, link.Connector.PeerConnectionState);
        }

        [Fact]
        public void FarEndClosingReportsFailedThenCloses()
        {
            var link = Link.Up();

            // Close sends "bye", on which the stub closes its channels and reports failed; the
            // Connector is then expected to reach closed.
            link.Far.Close("gone");

            link.WaitFor("pc failed");
            link.WaitFor("pc closed");
            Assert.Equal(RTCPeerConnectionState.closed, link.Connector.PeerConnectionState);
        }
    }
}
