// Stand-in for the SIPSorcery library (not served here): RTP media session and formats, only the members AnrufPilot calls.
using System.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions
{
    public enum SDPWellKnownMediaFormatsEnum { PCMU = 0, PCMA = 8 }

    public sealed class AudioFormat
    {
        public int ID { get; }
        public string FormatName { get; }
        public int ClockRate { get; }
        public int ChannelCount { get; }
        public string? Parameters { get; }
        public AudioFormat(SDPWellKnownMediaFormatsEnum format)
            : this((int)format, format.ToString(), 8000, 1, null) { }
        public AudioFormat(int id, string name, int clockRate = 8000, int channels = 1, string? parameters = null)
        { ID = id; FormatName = name; ClockRate = clockRate; ChannelCount = channels; Parameters = parameters; }
    }
}

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum { audio }

    public sealed class MediaStreamTrack
    {
        public List<AudioFormat> Capabilities { get; }
        public MediaStreamTrack(List<AudioFormat> formats) => Capabilities = formats;
    }

    public sealed class RTPHeader
    {
        public int PayloadType { get; set; }
        public uint Timestamp { get; set; }
    }

    public sealed class RTPPacket
    {
        public RTPHeader Header { get; set; } = new();
        public byte[] Payload { get; set; } = [];
    }

    public sealed class RTPEvent { public byte EventID { get; set; } }

    public sealed class AudioStream
    {
        public AudioFormat GetSendingFormat() => throw new NotImplementedException();
    }

    public sealed class RTPSession
    {
        public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;
        public event Action<IPEndPoint, RTPEvent, RTPHeader>? OnRtpEvent;
        public AudioStream AudioStream { get; } = new();
        public RTPSession(bool isMediaMultiplexed, bool isRtcpMultiplexed, bool isSecure, IPAddress? bindAddress = null) => throw new NotImplementedException();
        public void addTrack(MediaStreamTrack track) => throw new NotImplementedException();
        public void SendAudio(uint durationRtpUnits, byte[] sample) => throw new NotImplementedException();
        public void Close(string reason) => throw new NotImplementedException();
    }
}
