// Stand-in for the SIPSorcery package, which the package registry here does not serve: a peer that
// links over UDP on 127.0.0.1 when the offer, answer and candidates fit, with no DTLS, SCTP or STUN.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SIPSorcery.Net
{
    /// <summary>
    /// Packets are a header line "kind argument" and, for data, the payload. A check names the
    /// receiver's ufrag and the sender's; it is answered only when both are the ones the receiver
    /// has, and its answer connects both ends.
    /// </summary>
    public class RTCPeerConnection
    {
        private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly ConcurrentDictionary<string, RTCDataChannel> _channels = new ConcurrentDictionary<string, RTCDataChannel>();
        private readonly RTPChannel _rtpChannel = new RTPChannel();
        private readonly RTCConfiguration _configuration;
        private readonly string _ufrag = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _pwd = Guid.NewGuid().ToString("N");
        private string _remoteUfrag;
        private IPEndPoint _remoteCandidate;
        private IPEndPoint _remote;

        public RTCPeerConnection(RTCConfiguration configuration)
        {
            _configuration = configuration;
            _ = Receive();
        }

        public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

        public RTCSignalingState signalingState { get; private set; } = RTCSignalingState.stable;

        public RTCSctpTransport sctp { get; } = new RTCSctpTransport();

        public event Action<RTCDataChannel> ondatachannel;

        public event Action<RTCPeerConnectionState> onconnectionstatechange;

        public event Action<RTCIceConnectionState> oniceconnectionstatechange;

        public event Action onsignalingstatechange;

        public event Action<RTCIceGatheringState> onicegatheringstatechange;

        /// <summary>
        /// The add and remove bodies are empty, so neither report event is ever raised in this
        /// stub; SIPSorcery raises OnReceiveReport for each RTCP report received and OnSendReport
        /// for each one sent.
        /// </summary>
        public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket> OnReceiveReport { add { } remove { } }

        public event Action<SDPMediaTypesEnum, RTCPCompoundPacket> OnSendReport { add { } remove { } }

        private IPEndPoint Local => (IPEndPoint)_udp.Client.LocalEndPoint;

        private string Candidate => $"candidate:1 1 udp 2130706431 {Local.Address} {Local.Port} typ host";

        public RTPChannel GetRtpChannel()
        {
            return _rtpChannel;
        }

        /// <summary>
        /// The channel is announced to the far end now if the link is up, else when it comes up.
        /// </summary>
        public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit init)
        {
            // The init argument is ignored, so ordered and negotiated have no effect here, whereas
            // SIPSorcery applies them to the channel it creates.
            var channel = _channels[label] = new RTCDataChannel(this, label, RTCDataChannelState.connecting);
            Send("open " + label);
            return Task.FromResult(channel);
        }

        public RTCSessionDescriptionInit createOffer(RTCOfferOptions options)
        {
            return Describe(RTCSdpType.offer, !_channels.IsEmpty, !options.X_ExcludeIceCandidates);
        }

        /// <summary>
        /// Only an accepted offer has the ICE credentials of a data section, so only then does the
        /// answer carry one.
        /// </summary>
        public RTCSessionDescriptionInit createAnswer()
        {
            return Describe(RTCSdpType.answer, _remoteUfrag != null, true);
        }

        public Task setLocalDescription(RTCSessionDescriptionInit init)
        {
            SetSignalingState(init.type == RTCSdpType.offer ? RTCSignalingState.have_local_offer : RTCSignalingState.stable);
            onicegatheringstatechange?.Invoke(RTCIceGatheringState.gathering);
            _rtpChannel.RaiseIceCandidate(new RTCIceCandidate
            {
                candidate = Candidate,
                address = Local.Address.ToString(),
                port = (ushort)Local.Port
            });
            onicegatheringstatechange?.Invoke(RTCIceGatheringState.complete);
            return Task.CompletedTask;
        }

        public SetDescriptionResultEnum SetRemoteDescription(SdpType type, SDP description)
        {
            var ufrag = description.Find("a=ice-ufrag:");
            var expected = type == SdpType.answer ? RTCSignalingState.have_local_offer : RTCSignalingState.stable;
            if (ufrag == null || signalingState != expected)
            {
                return SetDescriptionResultEnum.Error;
            }
            _remoteUfrag = ufrag;
            SetSignalingState(type == SdpType.answer ? RTCSignalingState.stable : RTCSignalingState.have_remote_offer);
            SendCheck();
            return SetDescriptionResultEnum.OK;
        }

        /// <summary>
        /// Takes the address and port of a candidate line; one it can't read is ignored.
        /// </summary>
        public void addIceCandidate(RTCIceCandidateInit init)
        {
            var fields = init.candidate.Split(' ');
            if (fields.Length > 5 && IPAddress.TryParse(fields[4], out var address) && ushort.TryParse(fields[5], out var port))
            {
                _remoteCandidate = new IPEndPoint(address, port);
                SendCheck();
            }
        }

        /// <summary>
        /// Closes the channels, tells the far end and releases the socket.
        /// </summary>
        public void Close(string reason)
        {
            if (connectionState == RTCPeerConnectionState.closed)
            {
                return;
            }
            CloseChannels();
            Send("bye " + reason);
            SetSignalingState(RTCSignalingState.closed);
            sctp.SetState(RTCSctpTransportState.Closed);
            SetConnectionState(RTCPeerConnectionState.closed);
            _udp.Dispose();
        }

        /// <summary>
        /// Sends to the far end once the link is up, or to the given endpoint; else does nothing.
        /// </summary>
        internal void Send(string header, byte[] payload = null, IPEndPoint to = null)
        {
            to = to ?? _remote;
            if (to != null && connectionState != RTCPeerConnectionState.closed)
            {
                var packet = Encoding.UTF8.GetBytes(header + "\n").Concat(payload ?? Array.Empty<byte>()).ToArray();
                _udp.Send(packet, packet.Length, to);
            }
        }

        private RTCSessionDescriptionInit Describe(RTCSdpType type, bool data, bool candidates)
        {
            var sdp = new StringBuilder($"v=0\r\no=- {Local.Port} 1 IN IP4 {Local.Address}\r\ns=stand-in\r\nt=0 0\r\n");
            if (data)
            {
                sdp.Append($"m={SDPMediaTypesEnum.application} 9 UDP/DTLS/SCTP webrtc-datachannel\r\n");
                sdp.Append($"a=ice-ufrag:{_ufrag}\r\na=ice-pwd:{_pwd}\r\na=mid:0\r\n");
                sdp.Append(candidates ? $"a={Candidate}\r\n" : "");
            }
            return new RTCSessionDescriptionInit { type = type, sdp = sdp.ToString() };
        }

        private void SendCheck()
        {
            if (_remoteUfrag != null && _remoteCandidate != null)
            {
                Send($"check {_remoteUfrag} {_ufrag}", null, _remoteCandidate);
            }
        }

        private async Task Receive()
        {
            try
            {
                while (true)
                {
                    var result = await _udp.ReceiveAsync();
                    Handle(result.RemoteEndPoint, result.Buffer);
                }
            }
            catch (ObjectDisposedException)
            {
                // Close released the socket.
            }
        }

        private void Handle(IPEndPoint from, byte[] packet)
        {
            var end = Array.IndexOf(packet, (byte)'\n');
            var fields = Encoding.UTF8.GetString(packet, 0, Math.Max(end, 0)).Split(' ', 3);
            var argument = fields.Length > 1 ? fields[1] : "";
            if ((fields[0] == "check" || fields[0] == "checked") && argument == _ufrag && fields[2] == _remoteUfrag)
            {
                if (fields[0] == "check")
                {
                    Send($"checked {_remoteUfrag} {_ufrag}", null, from);
                }
                Connected(from);
                return;
            }
            if (!from.Equals(_remote))
            {
                return;
            }
            _channels.TryGetValue(argument, out var channel);
            switch (fields[0])
            {
                case "open":
                    channel = _channels[argument] = new RTCDataChannel(this, argument, RTCDataChannelState.open);
                    ondatachannel?.Invoke(channel);
                    Send("ack " + argument);
                    break;
                case "ack":
                    channel?.Opened();
                    break;
                case "data":
                    channel?.Received(packet.Skip(end + 1).ToArray());
                    break;
                case "close":
                    channel?.Closed();
                    break;
                case "bye":
                    CloseChannels();
                    SetConnectionState(RTCPeerConnectionState.failed);
                    break;
            }
        }

        private void Connected(IPEndPoint remote)
        {
            if (_remote != null)
            {
                return;
            }
            _remote = remote;
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.checking);
            SetConnectionState(RTCPeerConnectionState.connecting);
            sctp.SetState(RTCSctpTransportState.Connecting);
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.connected);
            SetConnectionState(RTCPeerConnectionState.connected);
            sctp.SetState(RTCSctpTransportState.Connected);
            foreach (var channel in _channels.Values.Where(c => c.readyState == RTCDataChannelState.connecting))
            {
                Send("open " + channel.label);
            }
        }

        private void CloseChannels()
        {
            foreach (var channel in _channels.Values)
            {
                channel.Closed();
            }
        }

        private void SetConnectionState(RTCPeerConnectionState state)
        {
            connectionState = state;
            onconnectionstatechange?.Invoke(state);
        }

        private void SetSignalingState(RTCSignalingState state)
        {
            signalingState = state;
            onsignalingstatechange?.Invoke();
        }
    }
}
