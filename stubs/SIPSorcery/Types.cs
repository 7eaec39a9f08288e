// Stand-in for the SIPSorcery package, which the package registry here does not serve: the plain
// types, states and events that its callers use.
using System;
using System.Collections.Generic;
using System.Net;

namespace SIPSorcery.Net
{
    public enum RTCPeerConnectionState { @new, connecting, connected, failed, closed }

    public enum RTCSignalingState { stable, have_local_offer, have_remote_offer, closed }

    public enum RTCIceConnectionState { checking, connected }

    public enum RTCIceGatheringState { gathering, complete }

    public enum RTCSctpTransportState { Closed, Connecting, Connected }

    public enum RTCDataChannelState { connecting, open, closed }

    public enum RTCSdpType { offer, answer }

    public enum SdpType { offer, answer }

    public enum SetDescriptionResultEnum { OK, Error }

    public enum DataChannelPayloadProtocols { Binary }

    public enum SDPMediaTypesEnum { application }

    /// <summary>
    /// ICE servers are kept in the configuration, not contacted.
    /// </summary>
    public class RTCConfiguration
    {
        public List<RTCIceServer> iceServers;
    }

    public class RTCIceServer
    {
    }

    public class RTCOfferOptions
    {
        public bool X_ExcludeIceCandidates;
    }

    public class RTCDataChannelInit
    {
        public bool ordered;
        public bool negotiated;
    }

    public class RTCSessionDescriptionInit
    {
        public RTCSdpType type;
        public string sdp;
    }

    public class RTCIceCandidateInit
    {
        public string candidate;
        public string sdpMid;
        public ushort sdpMLineIndex;
    }

    public class RTCIceCandidate
    {
        public string candidate;
        public string address;
        public ushort port;
    }

    /// <summary>
    /// No instance is ever made: a data-channel link sends no RTCP reports.
    /// </summary>
    public abstract class RTCPCompoundPacket
    {
        public abstract string GetDebugSummary();
    }

    /// <summary>
    /// Raises the local host candidate; the media events are never raised on a data-channel link.
    /// </summary>
    public class RTPChannel
    {
        public event Action<RTCIceCandidate> OnIceCandidate;
        public event Action<RTCIceCandidate, string> OnIceCandidateError { add { } remove { } }
        public event Action<int, IPEndPoint, byte[]> OnControlDataReceived { add { } remove { } }
        public event Action<int, IPEndPoint, byte[]> OnRTPDataReceived { add { } remove { } }

        internal void RaiseIceCandidate(RTCIceCandidate candidate) => OnIceCandidate?.Invoke(candidate);
    }

    public class RTCSctpTransport
    {
        public RTCSctpTransportState state { get; private set; }
        public event Action<RTCSctpTransportState> OnStateChanged;

        internal void SetState(RTCSctpTransportState newState)
        {
            state = newState;
            OnStateChanged?.Invoke(newState);
        }
    }
}
