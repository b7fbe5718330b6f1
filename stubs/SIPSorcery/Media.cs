// A small replacement for the SIPSorcery and SIPSorceryMedia.Abstractions packages, written from
// HelixPhone's calls (NuGet does not serve them here): RTP audio over UDP with an SDP offer and
// answer, G.711 through NAudio's codecs, and RFC 4733 DTMF.
using System.Net;
using System.Net.Sockets;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions
{
    /// <summary>
    /// Encoded audio from a source: its length in RTP timestamp units (samples) and its bytes.
    /// </summary>
    public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);

    public interface IAudioSource
    {
        event EncodedSampleDelegate? OnAudioSourceEncodedSample;
        /// <summary>
        /// The RTP payload type (0 PCMU, 8 PCMA) the source encodes in.
        /// </summary>
        void SetAudioSourceFormat(int payloadType);
        Task StartAudio();
        Task CloseAudio();
    }

    public interface IAudioSink
    {
        void GotAudioRtp(int payloadType, byte[] payload);
    }

    public class MediaEndPoints
    {
        public IAudioSource? AudioSource { get; set; }
        public IAudioSink? AudioSink { get; set; }
    }
}

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum { audio }

    public enum MediaStreamStatusEnum { SendRecv, RecvOnly, Inactive }

    public class RTPHeader
    {
        public int PayloadType { get; set; }
        public bool MarkerBit { get; set; }
        public ushort SequenceNumber { get; set; }
        public uint Timestamp { get; set; }
        public uint SyncSource { get; set; }
    }

    public class RTPPacket
    {
        public RTPHeader Header { get; set; } = new();
        public byte[] Payload { get; set; } = Array.Empty<byte>();

        public byte[] GetBytes()
        {
            var b = new byte[12 + Payload.Length];
            b[0] = 0x80;
            b[1] = (byte)((Header.MarkerBit ? 0x80 : 0) | Header.PayloadType);
            b[2] = (byte)(Header.SequenceNumber >> 8); b[3] = (byte)Header.SequenceNumber;
            for (int i = 0; i < 4; i++)
            {
                b[4 + i] = (byte)(Header.Timestamp >> (24 - 8 * i));
                b[8 + i] = (byte)(Header.SyncSource >> (24 - 8 * i));
            }
            Payload.CopyTo(b, 12);
            return b;
        }

        /// <summary>
        /// Null for anything that is not an RTP version 2 packet.
        /// </summary>
        public static RTPPacket? Parse(byte[] b, int length)
        {
            if (length < 12 || b[0] >> 6 != 2) return null;
            int offset = 12 + 4 * (b[0] & 0x0F);
            if ((b[0] & 0x10) != 0 && length >= offset + 4) offset += 4 + 4 * ((b[offset + 2] << 8) | b[offset + 3]);
            // Padding octets at the end are counted by the last one.
            int end = (b[0] & 0x20) != 0 ? length - b[length - 1] : length;
            if (offset > end) return null;
            return new RTPPacket
            {
                Header = new RTPHeader
                {
                    MarkerBit = (b[1] & 0x80) != 0,
                    PayloadType = b[1] & 0x7F,
                    SequenceNumber = (ushort)((b[2] << 8) | b[3]),
                    Timestamp = (uint)((b[4] << 24) | (b[5] << 16) | (b[6] << 8) | b[7]),
                    SyncSource = (uint)((b[8] << 24) | (b[9] << 16) | (b[10] << 8) | b[11]),
                },
                Payload = b[offset..end],
            };
        }
    }
}

namespace SIPSorcery.Media
{
    using SIPSorcery.Net;

    /// <summary>
    /// G.711: payload type 8 is A-law, 0 is mu-law.
    /// </summary>
    public class AudioEncoder
    {
        public byte[] EncodeAudio(short[] pcm, int payloadType) => pcm.Select(s => payloadType == 8
            ? NAudio.Codecs.ALawEncoder.LinearToALawSample(s)
            : NAudio.Codecs.MuLawEncoder.LinearToMuLawSample(s)).ToArray();

        public short[] DecodeAudio(byte[] encoded, int payloadType) => encoded.Select(b => payloadType == 8
            ? NAudio.Codecs.ALawDecoder.ALawToLinearSample(b)
            : NAudio.Codecs.MuLawDecoder.MuLawToLinearSample(b)).ToArray();
    }

    /// <summary>
    /// One audio stream: RTP over UDP on its own port, PCMU or PCMA and telephone-event.
    /// </summary>
    public class VoIPMediaSession
    {
        private const int DtmfPayloadDefault = 101;
        private readonly MediaEndPoints _endPoints;
        private readonly UdpClient _socket;
        private readonly uint _ssrc = (uint)Random.Shared.Next();
        private readonly object _sendLock = new();
        private ushort _seq = (ushort)Random.Shared.Next();
        private uint _timestamp = (uint)Random.Shared.Next();
        private IPEndPoint? _remote;
        private volatile MediaStreamStatusEnum _status = MediaStreamStatusEnum.SendRecv;
        private volatile bool _closed;
        private int _dtmfPayloadType = DtmfPayloadDefault;
        private volatile string _remoteDirection = "sendrecv";

        /// <summary>
        /// The payload type both sides agreed on; -1 until then.
        /// </summary>
        internal int AudioPayloadType { get; private set; } = -1;

        /// <summary>
        /// Takes RTP from any address, not only the one the far end's SDP names.
        /// </summary>
        public bool AcceptRtpFromAny { get; set; }

        public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

        public VoIPMediaSession(MediaEndPoints mediaEndPoint, IPAddress? bindAddress = null, int bindPort = 0)
        {
            _endPoints = mediaEndPoint;
            _socket = new UdpClient(new IPEndPoint(bindAddress ?? IPAddress.Any, bindPort));
        }

        internal int LocalPort => ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;

        internal string CreateOffer(IPAddress address) => Sdp(address, "0 8 101", true);

        internal string CreateAnswer(IPAddress address) =>
            Sdp(address, _dtmfPayloadType >= 0 ? $"{AudioPayloadType} {_dtmfPayloadType}" : $"{AudioPayloadType}", false);

        private string Sdp(IPAddress address, string formats, bool offer)
        {
            var id = Random.Shared.Next();
            var lines = new List<string>
            {
                "v=0", $"o=- {id} 1 IN IP4 {address}", "s=-", $"c=IN IP4 {address}", "t=0 0",
                $"m=audio {LocalPort} RTP/AVP {formats}",
            };
            if (offer || AudioPayloadType == 0) lines.Add("a=rtpmap:0 PCMU/8000");
            if (offer || AudioPayloadType == 8) lines.Add("a=rtpmap:8 PCMA/8000");
            if (_dtmfPayloadType >= 0)
                lines.AddRange(new[] { $"a=rtpmap:{_dtmfPayloadType} telephone-event/8000", $"a=fmtp:{_dtmfPayloadType} 0-16" });
            // An answer mirrors the direction of the far end's offer: a hold (sendonly) gets recvonly.
            lines.Add(offer ? "a=sendrecv" : _remoteDirection switch
            {
                "sendonly" => "a=recvonly", "recvonly" => "a=sendonly", "inactive" => "a=inactive", _ => "a=sendrecv",
            });
            return string.Join("\r\n", lines) + "\r\n";
        }

        /// <summary>
        /// Reads the far end's offer or answer: where to send, and the first of its audio formats
        /// that is G.711. False when it has none.
        /// </summary>
        internal bool SetRemoteDescription(string? sdp)
        {
            if (sdp == null) return false;
            string? address = null;
            int port = 0;
            int dtmf = -1;
            var direction = "sendrecv";
            var formats = Array.Empty<string>();
            foreach (var line in sdp.Split('\n').Select(l => l.Trim()))
            {
                if (line.StartsWith("c=IN IP4 ")) address = line[9..].Split('/')[0];
                else if (line.StartsWith("m=audio "))
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    port = int.Parse(parts[1]);
                    formats = parts.Skip(3).ToArray();
                }
                else if (line.StartsWith("a=rtpmap:") && line.Contains("telephone-event", StringComparison.OrdinalIgnoreCase))
                    dtmf = int.Parse(line[9..].Split(' ')[0]);
                else if (line is "a=sendonly" or "a=recvonly" or "a=inactive") direction = line[2..];
            }
            var codec = formats.FirstOrDefault(f => f is "0" or "8");
            if (codec == null || address == null) return false;
            AudioPayloadType = int.Parse(codec);
            _dtmfPayloadType = dtmf;
            _remoteDirection = direction;
            _remote = new IPEndPoint(IPAddress.Parse(address), port);
            return true;
        }

        /// <summary>
        /// Starts the audio source and sink and the RTP in both directions.
        /// </summary>
        internal void Start()
        {
            if (_endPoints.AudioSource is { } source)
            {
                source.SetAudioSourceFormat(AudioPayloadType);
                source.OnAudioSourceEncodedSample += SendAudio;
                _ = source.StartAudio();
            }
            _ = Task.Run(ReceiveLoop);
        }

        private void SendAudio(uint duration, byte[] sample)
        {
            // Nothing is sent while muted or held here, or while the far end takes no audio.
            if (_status == MediaStreamStatusEnum.SendRecv && _remoteDirection is "sendrecv" or "recvonly")
                Send(AudioPayloadType, sample, false);
            lock (_sendLock) _timestamp += duration;
        }

        private void Send(int payloadType, byte[] payload, bool marker, uint? timestamp = null)
        {
            if (_remote == null || _closed) return;
            lock (_sendLock)
            {
                var packet = new RTPPacket
                {
                    Header = new RTPHeader
                    {
                        PayloadType = payloadType, MarkerBit = marker, SequenceNumber = _seq++,
                        Timestamp = timestamp ?? _timestamp, SyncSource = _ssrc,
                    },
                    Payload = payload,
                };
                try { _socket.Send(packet.GetBytes(), _remote); }
                catch (Exception) { }
            }
        }

        private async Task ReceiveLoop()
        {
            while (!_closed)
            {
                UdpReceiveResult result;
                try { result = await _socket.ReceiveAsync(); }
                catch (Exception) when (!_closed) { continue; }
                catch (Exception) { return; }

                if (!AcceptRtpFromAny && !result.RemoteEndPoint.Equals(_remote)) continue;
                if (_status == MediaStreamStatusEnum.Inactive) continue;
                var packet = RTPPacket.Parse(result.Buffer, result.Buffer.Length);
                if (packet == null) continue;
                OnRtpPacketReceived?.Invoke(result.RemoteEndPoint, SDPMediaTypesEnum.audio, packet);
                if (packet.Header.PayloadType == AudioPayloadType)
                    _endPoints.AudioSink?.GotAudioRtp(packet.Header.PayloadType, packet.Payload);
            }
        }

        /// <summary>
        /// RecvOnly stops sending (mute), Inactive stops both ways (hold), SendRecv resumes.
        /// </summary>
        public void SetMediaStreamStatus(SDPMediaTypesEnum kind, MediaStreamStatusEnum status) => _status = status;

        /// <summary>
        /// One key as RFC 4733 telephone-event packets (10 is *, 11 is #): 100 ms of tone in
        /// 20 ms steps on one timestamp, then the end packet three times.
        /// </summary>
        internal async Task SendDtmf(byte digit)
        {
            if (_dtmfPayloadType < 0) return;
            const ushort step = 160;
            ushort duration = 0;
            uint start;
            lock (_sendLock) start = _timestamp;
            for (int i = 0; i < 5; i++)
            {
                duration += step;
                Send(_dtmfPayloadType, new byte[] { digit, 10, (byte)(duration >> 8), (byte)duration }, i == 0, start);
                await Task.Delay(20);
            }
            for (int i = 0; i < 3; i++)
                Send(_dtmfPayloadType, new byte[] { digit, 0x80 | 10, (byte)(duration >> 8), (byte)duration }, false, start);
            lock (_sendLock) _timestamp += duration;
        }

        public void Close(string? reason)
        {
            if (_closed) return;
            _closed = true;
            if (_endPoints.AudioSource is { } source)
            {
                source.OnAudioSourceEncodedSample -= SendAudio;
                _ = source.CloseAudio();
            }
            _socket.Dispose();
        }
    }
}
