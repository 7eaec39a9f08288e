/*
 * Wraps a SIPSorcery peer connection for the side that makes the offer and talks to the remote
 * peer over data channels. Connect builds the connection, opens the "api:1" signal channel, hooks
 * the events and stores the local offer in Sdp. The caller sends that offer out, then feeds back
 * the answer through SetRemoteDescrpition and the remote candidates through SetIceCandidate. Local
 * candidates come out through OnIceCandidate. SendMessage opens the "api:2" request channel on
 * first use and queues bytes in _pendingMessages until that channel opens. Messages on the request
 * channel and on channels the remote peer opens reach OnDataChannelMessage. Signal channel
 * messages are only logged. Disconnect closes everything and drops queued messages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using SIPSorcery.Net;
using BrariRia.Net.WebRTC.Utils;

namespace BrariRia.Net.WebRTC
{
    public class Connector
    {
        /// <summary>
        /// RTC 协议
        /// </summary>
        private RTCPeerConnection _pc;

        /// <summary>
        /// 信令的 dataChannel
        /// </summary>
        private RTCDataChannel _signalDataChannel;

        /// <summary>
        /// Http api 的 dataChannel
        /// </summary>
        private RTCDataChannel _requestDataChannel;

        /// <summary>
        /// Messages waiting for the Api dataChannel to open, in the order of the calls.
        /// </summary>
        private readonly List<byte[]> _pendingMessages = new List<byte[]>();

        /// <summary>
        /// 本地生成的 SDP
        /// </summary>
        public string Sdp { get; private set; }

        /// <summary>
        /// Raised from the peer connection's state handler; when the state is failed it runs before
        /// the connection is closed.
        /// </summary>
        public Action<RTCPeerConnectionState> OnConnectionStateChanged;

        public Action<RTCSignalingState> OnSignalStateChanged;

        /// <summary>
        /// Raised with open or closed and a label, which is "remote" for every channel the other
        /// peer opens.
        /// </summary>
        public Action<RTCDataChannelState, string> OnDataChannelStateChanged;

        public Action<RTCSctpTransportState> OnSctpStateChanged;

        /// <summary>
        /// ice 候选者产生
        /// </summary>
        public Action<string> OnIceCandidate;

        // 收到服务器消息体
        public Action<byte[]> OnDataChannelMessage;

        /// <summary>
        /// PeerConnection 状态
        /// </summary>
        public RTCPeerConnectionState PeerConnectionState => _pc?.connectionState ?? RTCPeerConnectionState.closed;

        /// <summary>
        /// 信令状态
        /// </summary>
        public RTCSignalingState SignalState => _pc?.signalingState ?? RTCSignalingState.closed;

        /// <summary>
        /// 信令 dataChannel 状态
        /// </summary>
        public RTCDataChannelState SignalDataChannelState => _signalDataChannel?.readyState ?? RTCDataChannelState.connecting;

        /// <summary>
        /// Api dataChannel 状态
        /// </summary>
        public RTCDataChannelState RequestDataChannelState => _requestDataChannel?.readyState ?? RTCDataChannelState.connecting;

        /// <summary>
        /// SCTP transport 状态
        /// </summary>
        public RTCSctpTransportState SctpTransportState => _pc?.sctp?.state ?? default;

        /// <summary>
        /// 连接
        /// </summary>
        /// <param name="iceServers"></param>
        /// <returns></returns>
        public async Task Connect(List<RTCIceServer> iceServers)
        {
            Logger.Info("connecting rtc peer connection...");
            _pc = new RTCPeerConnection(new RTCConfiguration { iceServers = iceServers });
            // Channels announced by the remote peer get the label "remote" and isSignal false, so
            // their incoming bytes reach OnDataChannelMessage like those of the request channel.
            _pc.ondatachannel += dc => { SetDataChannelDelegate(dc, "remote", false); };
            // The signal channel is created before the offer so that the offer describes a data
            // channel.
            await CreateSignalDataChannel();

            SetDelegate();
            // Sdp can be read and sent out once this completes; candidates follow separately
            // through OnIceCandidate.
            await CreateLocalSDP();
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public void Disconnect()
        {
            Logger.Info("disconnecting rtc peer connection...");
            // Channels are closed before the peer connection, and the fields are nulled. A later
            // SendMessage then finds _pc null, so CreateRequestDataChannel returns early, the
            // local copy stays null and the message is dropped.
            _signalDataChannel?.close();
            _signalDataChannel = null;

            _requestDataChannel?.close();
            _requestDataChannel = null;
            // Cleared under the queue lock, so it cannot interleave with a flush started by an
            // open event.
            lock (_pendingMessages)
            {
                _pendingMessages.Clear();
            }

            _pc?.Close("disconnect on purpose");
            _pc = null;
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public async void SendMessage(byte[] msg)
        {
            if (_requestDataChannel == null)
            {
                // The first call creates the request channel, which starts in connecting state;
                // messages passed until it opens wait and are sent, in the order of the calls,
                // when it opens. With no link, or once the channel is closed, they are dropped.
                await CreateRequestDataChannel();
            }
            // Copied to a local so the checks and the send below use one channel even if
            // Disconnect nulls the field in the meantime.
            var requestDataChannel = _requestDataChannel;
            // Null here means there was no peer connection to create the channel on. Closed covers
            // a channel shut by Disconnect or by the remote side.
            if (requestDataChannel == null || requestDataChannel.readyState == RTCDataChannelState.closed)
            {
                return;
            }
            lock (_pendingMessages)
            {
                _pendingMessages.Add(msg);
                // Checked under the lock, so a channel that opens during the call is not missed.
                if (requestDataChannel.readyState == RTCDataChannelState.open)
                {
                    // The C# lock can be taken again by the thread that holds it, so
                    // SendPendingMessages can lock again here. Example: A and B passed while the
                    // channel is connecting queue as [A, B]; on open, A then B are sent; C passed
                    // afterwards is added and sent at once, alone.
                    SendPendingMessages(requestDataChannel);
                }
            }
        }

        /// <summary>
        /// Sends the waiting messages in order and empties the list.
        /// </summary>
        private void SendPendingMessages(RTCDataChannel dc)
        {
            lock (_pendingMessages)
            {
                // Each message is logged with its byte length, and its text is logged as UTF-8
                // only when debug logging is on.
                foreach (var msg in _pendingMessages)
                {
                    Logger.Info($"send msg to datachannel {dc.label}, length: {msg.Length}");
                    Logger.Debug("send msg: " + Encoding.UTF8.GetString(msg));
                    dc.send(msg);
                }
                _pendingMessages.Clear();
            }
        }

        /// <summary>
        /// 从远端拷贝 SDP 并设置
        /// </summary>
        /// <param name="answer"></param>
        /// <returns>false when the answer was ignored or the peer connection rejected it</returns>
        public bool SetRemoteDescrpition(string answer)
        {
            // Returns false without touching the connection for an empty answer, or when no
            // connection exists before Connect or after Disconnect.
            if (string.IsNullOrEmpty(answer)
                || _pc == null)
            {
                return false;
            }

            Logger.Info("set remote descrpition...");
            var remoteSDP = SDP.ParseSDPDescription(answer);
            // The text is always applied as an answer, matching the offer made in CreateLocalSDP;
            // the result is true only for OK.
            return _pc.SetRemoteDescription(SdpType.answer, remoteSDP) == SetDescriptionResultEnum.OK;
        }

        /// <summary>
        /// 从远端拷贝 candidate 并设置
        /// </summary>
        public void SetIceCandidate(string candidate, string mid, ushort mline_index)
        {
            // Empty candidates, and calls made before Connect or after Disconnect, are ignored
            // without any report.
            if (string.IsNullOrEmpty(candidate)
                || _pc == null)
            {
                return;
            }

            Logger.Info("set remote ice candidate...");
            _pc.addIceCandidate(new RTCIceCandidateInit
            {
                candidate = candidate,
                sdpMid = mid,
                sdpMLineIndex = mline_index
            });
        }

        /// <summary>
        /// 生成并设置 SDP 数据
        /// </summary>
        private async Task CreateLocalSDP()
        {
            // Candidates are left out of the offer; they are gathered later and handed out one by
            // one through OnIceCandidate.
            var sdp = _pc.createOffer(new RTCOfferOptions
            {
                X_ExcludeIceCandidates = true
            });
            var sdpDescription = SDP.ParseSDPDescription(sdp.sdp);
            // The offer is parsed and written back so that its session name line reads "-".
            sdpDescription.SessionName = "-";
            sdp.sdp = sdpDescription.ToString();
            // Sdp holds the edited text, the same text that is then set as the local description.
            Sdp = sdp.sdp;
            Logger.Debug($"sdp type : {sdp.type}\n{sdp.sdp}");
            await _pc.setLocalDescription(sdp);
        }

        /// <summary>
        /// 创建信令 DataChannel
        /// </summary>
        private async Task CreateSignalDataChannel()
        {
            if (_pc == null)
            {
                return;
            }
            Logger.Info("create signal datachannel...");
            // The channel is ordered, and negotiated false means the remote side learns of it
            // in-band rather than by an agreed id.
            _signalDataChannel = await _pc.createDataChannel("api:1",
                new RTCDataChannelInit { ordered = true, negotiated = false });

            // isSignal true means messages received here are logged but not passed to
            // OnDataChannelMessage.
            SetDataChannelDelegate(_signalDataChannel, _signalDataChannel.label, true);
        }

        /// <summary>
        /// 创建 Api DataChannel
        /// </summary>
        private async Task CreateRequestDataChannel()
        {
            if (_pc == null)
            {
                return;
            }
            Logger.Info("create request datachannel...");
            _requestDataChannel = await _pc.createDataChannel("api:2",
                new RTCDataChannelInit { ordered = true, negotiated = false });

            SetDataChannelDelegate(_requestDataChannel, _requestDataChannel.label, false);
            var requestDataChannel = _requestDataChannel;
            // Added after SetDataChannelDelegate, so on open the state callback runs before the
            // queued messages are flushed.
            requestDataChannel.onopen += () => SendPendingMessages(requestDataChannel);
        }

        /// <summary>
        /// Attaches logging and callbacks to one channel. The label is what the state callbacks
        /// report. isSignal decides whether received bytes reach OnDataChannelMessage.
        /// </summary>
        private void SetDataChannelDelegate(RTCDataChannel dc, string label, bool isSignal)
        {
            dc.onopen += () =>
            {
                Logger.Info(label + " datachannel onopen");
                OnDataChannelStateChanged?.Invoke(RTCDataChannelState.open, label);
            };

            dc.onclose += () =>
            {
                Logger.Info(label + " datachannel onclose");
                OnDataChannelStateChanged?.Invoke(RTCDataChannelState.closed, label);
            };

            dc.onmessage += (rdc, type, data) =>
            {
                Logger.Info(
                    $"{rdc.label} datachannel recv msg, type: {type}, length: {data.Length}");
                // The received bytes are decoded as ASCII for the debug log only; the data passed
                // on is the raw array.
                Logger.Debug(rdc.label + " datachannel recv msg: " +
                             Encoding.ASCII.GetString(data));
                if (!isSignal)
                {
                    OnDataChannelMessage?.Invoke(data);
                }
            };

            dc.onerror += (error) => { Logger.Error("datachannel onerror: " + error); };
        }

        /// <summary>
        /// 设置回调
        /// </summary>
        private void SetDelegate()
        {
            _pc.onconnectionstatechange += (state) =>
            {
                Logger.Info($"onconnectionstatechange state {state}");
                OnConnectionStateChanged?.Invoke(state);
                // A failed connection is closed right after subscribers are told, so they see
                // failed before the close.
                if (state == RTCPeerConnectionState.failed)
                {
                    Logger.Info("ice disconnection, close peer connection...");
                    _pc.Close("ice disconnection");
                }
            };

            // These RTP channel handlers only log at debug level, except OnIceCandidate, which
            // also forwards the candidate.
            _pc.GetRtpChannel().OnIceCandidateError += (ric, description) =>
            {
                Logger.Debug($"OnIceCandidateError {ric.address}, {ric.port}, {description}");
            };
            _pc.GetRtpChannel().OnControlDataReceived += (localPort, remoteEndPoint, packet) =>
            {
                Logger.Debug($"OnControlDataReceived {remoteEndPoint.Address}, {remoteEndPoint.Port}");
            };
            _pc.GetRtpChannel().OnRTPDataReceived += (localPort, remoteEndPoint, packet) =>
            {
                Logger.Debug($"OnRTPDataReceived {remoteEndPoint.Address}, {remoteEndPoint.Port}");
            };
            _pc.GetRtpChannel().OnIceCandidate += (ric) =>
            {
                Logger.Debug("OnIceCandidate " + ric.candidate);
                // Only the candidate string is passed on, without its mid or m-line index.
                OnIceCandidate?.Invoke(ric.candidate);
            };

            _pc.oniceconnectionstatechange += state =>
            {
                Logger.Debug($"oniceconnectionstatechange state {state}.");
            };
            // This event carries no argument, so the state is read from _pc when the event fires.
            _pc.onsignalingstatechange += () =>
            {
                Logger.Info($"onsignalingstatechange state {_pc.signalingState}.");
                OnSignalStateChanged?.Invoke(_pc.signalingState);
            };
            _pc.onicegatheringstatechange += state =>
            {
                Logger.Info($"onicegatheringstatechange state {state}");
            };

            _pc.OnReceiveReport += (re, media, rr) =>
            {
                Logger.Debug($"OnReceiveReport {media} from {re}\n{rr.GetDebugSummary()}");
            };
            _pc.OnSendReport += (media, sr) =>
            {
                Logger.Debug($"OnSendReport {media}\n{sr.GetDebugSummary()}");
            };

            _pc.sctp.OnStateChanged += (state) =>
            {
                Logger.Info($"sctp OnStateChanged {state}");
                OnSctpStateChanged?.Invoke(state);
            };
        }
    }
}
