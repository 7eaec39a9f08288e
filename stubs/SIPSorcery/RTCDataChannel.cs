// Stand-in for the SIPSorcery package, which the package registry here does not serve: a data
// channel whose messages go to the far end's channel of the same label.
using System;

namespace SIPSorcery.Net
{
    public class RTCDataChannel
    {
        private readonly RTCPeerConnection _pc;

        internal RTCDataChannel(RTCPeerConnection pc, string label, RTCDataChannelState readyState)
        {
            _pc = pc;
            this.label = label;
            this.readyState = readyState;
        }

        public string label { get; }

        public RTCDataChannelState readyState { get; private set; }

        public event Action onopen;

        public event Action onclose;

        public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]> onmessage;

        /// <summary>
        /// Never raised.
        /// </summary>
        public event Action<string> onerror { add { } remove { } }

        public void send(byte[] data)
        {
            _pc.Send("data " + label, data);
        }

        /// <summary>
        /// Closes this channel and the far end's channel of the same label.
        /// </summary>
        public void close()
        {
            if (readyState != RTCDataChannelState.closed)
            {
                _pc.Send("close " + label);
                Closed();
            }
        }

        internal void Opened()
        {
            readyState = RTCDataChannelState.open;
            onopen?.Invoke();
        }

        internal void Received(byte[] data)
        {
            onmessage?.Invoke(this, DataChannelPayloadProtocols.Binary, data);
        }

        internal void Closed()
        {
            if (readyState != RTCDataChannelState.closed)
            {
                readyState = RTCDataChannelState.closed;
                onclose?.Invoke();
            }
        }
    }
}
