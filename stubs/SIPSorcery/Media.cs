// Stand-in for the SIPSorcery library (not served here): RTP media session (RFC 3550) with RFC 4733 key events and
// the SDP offer/answer for it, only the members AnrufPilot calls plus what the stand-in's user agents need.
using System.Net;
using System.Net.Sockets;
using System.Text;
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
        internal bool IsEvent => FormatName.Equals("telephone-event", StringComparison.OrdinalIgnoreCase);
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
        public int Version { get; set; } = 2;
        public bool MarkerBit { get; set; }
        public int PayloadType { get; set; }
        public ushort SequenceNumber { get; set; }
        public uint Timestamp { get; set; }
        public uint SyncSource { get; set; }
    }

    public sealed class RTPPacket
    {
        public RTPHeader Header { get; set; } = new();
        public byte[] Payload { get; set; } = [];
    }

    /// <summary>An RFC 4733 telephone-event payload.</summary>
    public sealed class RTPEvent
    {
        public byte EventID { get; set; }
        public bool EndOfEvent { get; set; }
        public byte Volume { get; set; }
        public ushort Duration { get; set; }
    }

    public sealed class AudioStream
    {
        private readonly RTPSession session;
        internal AudioStream(RTPSession session) => this.session = session;
        /// <summary>The format negotiated for sending; before negotiation the first voice format of the track.</summary>
        public AudioFormat GetSendingFormat() => session.SendFormat ?? session.Formats.FirstOrDefault(f => !f.IsEvent)
            ?? new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU);
    }

    /// <summary>One UDP socket for RTP, bound at construction on the given address and a free port.</summary>
    public sealed class RTPSession
    {
        private readonly Socket socket;
        private readonly object sendGate = new();
        private readonly uint ssrc;
        private ushort sequence;
        private uint timestamp;
        private bool first = true;
        private uint lastEventTimestamp;
        private bool anyEvent;
        private volatile bool closed;
        internal readonly List<AudioFormat> Formats = [];
        internal AudioFormat? SendFormat { get; private set; }
        internal int EventPayloadType { get; private set; } = -1;
        internal IPEndPoint? Destination { get; private set; }
        internal IPEndPoint LocalEndPoint { get; }

        public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;
        public event Action<IPEndPoint, RTPEvent, RTPHeader>? OnRtpEvent;
        public AudioStream AudioStream { get; }

        /// <summary>
        /// isMediaMultiplexed, isRtcpMultiplexed and isSecure are ignored here, so packets always
        /// go out as plain RTP on one UDP socket. The library, when isSecure is set, holds back
        /// media until SRTP has been set up.
        /// </summary>
        public RTPSession(bool isMediaMultiplexed, bool isRtcpMultiplexed, bool isSecure, IPAddress? bindAddress = null)
        {
            AudioStream = new AudioStream(this);
            var random = new Random();
            ssrc = (uint)random.Next() ^ ((uint)random.Next() << 1);
            sequence = (ushort)random.Next(0, 65536);
            timestamp = (uint)random.Next();
            var address = bindAddress ?? IPAddress.Any;
            socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(address, 0));
            LocalEndPoint = (IPEndPoint)socket.LocalEndPoint!;
            new Thread(Receive) { IsBackground = true, Name = "RTP " + LocalEndPoint }.Start();
        }

        public void addTrack(MediaStreamTrack track) { lock (Formats) Formats.AddRange(track.Capabilities); }

        /// <summary>Sends one RTP packet in the negotiated format; the timestamp then advances by the duration.</summary>
        public void SendAudio(uint durationRtpUnits, byte[] sample)
        {
            var destination = Destination;
            if (closed || destination is null) return;
            var packet = new byte[12 + sample.Length];
            lock (sendGate)
            {
                packet[0] = 0x80;
                packet[1] = (byte)((first ? 0x80 : 0) | (AudioStream.GetSendingFormat().ID & 0x7F));
                WriteBigEndian(packet, 2, sequence, 2);
                WriteBigEndian(packet, 4, timestamp, 4);
                WriteBigEndian(packet, 8, ssrc, 4);
                first = false;
                sequence++;
                timestamp += durationRtpUnits;
            }
            Buffer.BlockCopy(sample, 0, packet, 12, sample.Length);
            try { socket.SendTo(packet, destination); } catch { }
        }

        /// <summary>
        /// The reason is ignored and no RTCP goodbye is sent, unlike the library, which ends its
        /// RTCP session with that reason.
        /// </summary>
        public void Close(string reason)
        {
            if (closed) return;
            closed = true;
            socket.Close();
        }

        /// <summary>Applies the remote description: where to send and in which format.</summary>
        internal void SetRemote(IPEndPoint destination, AudioFormat sendFormat, int eventPayloadType)
        {
            Destination = destination;
            SendFormat = sendFormat;
            EventPayloadType = eventPayloadType;
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value, int length)
        {
            for (int i = length - 1; i >= 0; i--) { buffer[offset + i] = (byte)value; value >>= 8; }
        }

        private static uint ReadBigEndian(byte[] buffer, int offset, int length)
        {
            uint value = 0;
            for (int i = 0; i < length; i++) value = (value << 8) | buffer[offset + i];
            return value;
        }

        private void Receive()
        {
            var buffer = new byte[2048];
            while (!closed)
            {
                EndPoint from = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int n;
                try { n = socket.ReceiveFrom(buffer, ref from); }
                catch (SocketException) when (!closed) { continue; }
                catch { break; }
                try { Handle(buffer, n, (IPEndPoint)from); } catch { }
            }
        }

        private void Handle(byte[] buffer, int n, IPEndPoint from)
        {
            if (n < 12 || buffer[0] >> 6 != 2) return;
            var header = new RTPHeader
            {
                MarkerBit = (buffer[1] & 0x80) != 0, PayloadType = buffer[1] & 0x7F,
                SequenceNumber = (ushort)ReadBigEndian(buffer, 2, 2), Timestamp = ReadBigEndian(buffer, 4, 4), SyncSource = ReadBigEndian(buffer, 8, 4)
            };
            // RTCP packets are simply dropped here. The library reads them and reports them
            // through its RTCP events.
            if (header.PayloadType is >= 72 and <= 76) return; // RTCP
            int offset = 12 + (buffer[0] & 0x0F) * 4;
            if ((buffer[0] & 0x10) != 0 && offset + 4 <= n) offset += 4 + (int)ReadBigEndian(buffer, offset + 2, 2) * 4;
            int end = n - ((buffer[0] & 0x20) != 0 ? buffer[n - 1] : 0);
            if (offset > end) return;
            var payload = new byte[end - offset];
            Buffer.BlockCopy(buffer, offset, payload, 0, payload.Length);
            int eventType = EventPayloadType >= 0 ? EventPayloadType : Formats.FirstOrDefault(f => f.IsEvent)?.ID ?? 101;
            if (header.PayloadType == eventType)
            {
                // One key press comes as several packets with the same timestamp; it is raised once.
                if (payload.Length < 4 || (anyEvent && header.Timestamp == lastEventTimestamp)) return;
                anyEvent = true;
                lastEventTimestamp = header.Timestamp;
                OnRtpEvent?.Invoke(from, new RTPEvent
                {
                    EventID = payload[0], EndOfEvent = (payload[1] & 0x80) != 0, Volume = (byte)(payload[1] & 0x3F),
                    Duration = (ushort)ReadBigEndian(payload, 2, 2)
                }, header);
                return;
            }
            OnRtpPacketReceived?.Invoke(from, SDPMediaTypesEnum.audio, new RTPPacket { Header = header, Payload = payload });
        }
    }

    /// <summary>The audio part of an SDP description (RFC 4566) as far as offer/answer here needs it.</summary>
    internal sealed class SdpAudio
    {
        public IPAddress Address = IPAddress.Any;
        public int Port;
        public List<AudioFormat> Formats = [];

        public static SdpAudio? Parse(string? body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            SdpAudio? audio = null;
            IPAddress? session = null, media = null;
            var maps = new Dictionary<int, (string Name, int Clock)>();
            var fmtp = new Dictionary<int, string>();
            var order = new List<int>();
            bool inAudio = false;
            foreach (var raw in body!.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length < 2 || line[1] != '=') continue;
                var value = line[2..];
                switch (line[0])
                {
                    case 'm':
                        var m = value.Split([' '], StringSplitOptions.RemoveEmptyEntries);
                        inAudio = audio is null && m.Length >= 3 && m[0] == "audio";
                        if (inAudio)
                        {
                            audio = new SdpAudio { Port = int.Parse(m[1].Split('/')[0]) };
                            order.AddRange(m.Skip(3).Select(x => int.TryParse(x, out var pt) ? pt : -1).Where(pt => pt >= 0));
                        }
                        break;
                    case 'c':
                        var c = value.Split(' ');
                        if (c.Length == 3 && IPAddress.TryParse(c[2].Split('/')[0], out var address))
                        { if (audio is null) session = address; else if (inAudio) media = address; }
                        break;
                    case 'a' when audio is null || inAudio:
                        if (value.StartsWith("rtpmap:", StringComparison.OrdinalIgnoreCase))
                        {
                            var parts = value[7..].Split([' '], 2);
                            var codec = parts.Length == 2 ? parts[1].Split('/') : [];
                            if (int.TryParse(parts[0], out var pt) && codec.Length >= 2 && int.TryParse(codec[1], out var clock)) maps[pt] = (codec[0], clock);
                        }
                        else if (value.StartsWith("fmtp:", StringComparison.OrdinalIgnoreCase))
                        {
                            var parts = value[5..].Split([' '], 2);
                            if (int.TryParse(parts[0], out var pt) && parts.Length == 2) fmtp[pt] = parts[1];
                        }
                        break;
                }
            }
            if (audio is null) return null;
            audio.Address = media ?? session ?? IPAddress.Any;
            foreach (var pt in order)
            {
                if (maps.TryGetValue(pt, out var map)) audio.Formats.Add(new AudioFormat(pt, map.Name, map.Clock, 1, fmtp.TryGetValue(pt, out var f) ? f : null));
                else if (pt is 0 or 8) audio.Formats.Add(new AudioFormat((SDPWellKnownMediaFormatsEnum)pt));
            }
            return audio;
        }

        public static string Write(IPAddress address, int port, IEnumerable<AudioFormat> formats)
        {
            var list = formats.ToList();
            var ip = address.AddressFamily == AddressFamily.InterNetworkV6 ? "IP6" : "IP4";
            var id = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
            var sb = new StringBuilder()
                .Append("v=0\r\no=- ").Append(id).Append(' ').Append(id).Append(" IN ").Append(ip).Append(' ').Append(address).Append("\r\n")
                .Append("s=-\r\nc=IN ").Append(ip).Append(' ').Append(address).Append("\r\nt=0 0\r\n")
                .Append("m=audio ").Append(port).Append(" RTP/AVP ").Append(string.Join(" ", list.Select(f => f.ID))).Append("\r\n");
            foreach (var f in list)
            {
                sb.Append("a=rtpmap:").Append(f.ID).Append(' ').Append(f.FormatName).Append('/').Append(f.ClockRate).Append("\r\n");
                if (f.Parameters is not null) sb.Append("a=fmtp:").Append(f.ID).Append(' ').Append(f.Parameters).Append("\r\n");
            }
            return sb.Append("a=ptime:20\r\na=sendrecv\r\n").ToString();
        }
    }
}
