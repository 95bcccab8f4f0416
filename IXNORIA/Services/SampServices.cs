/*
 * Queries a SAMP game server over UDP and decodes its replies into SampServerInfo and SampPlayer
 * objects. QueryServerAsync builds an 11-byte request with BuildSampPacket, sends it, and races
 * the receive against a delay. It hands any reply to ParseSampInfoResponse. Every parser starts
 * reading at offset 11, just after the echoed request header, and moves one offset forward through
 * the little-endian readers ReadUInt16LE, ReadInt32LE and ReadSampString. QueryServerAsync does
 * not throw on a failure; it returns an offline result that carries an error message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;

namespace IXNORIA.Services
{
    /// <summary>
    /// When Online is false, only Error is filled in; ParseSampInfoResponse copies the same counts
    /// into both QueryPlayers/QueryMaxPlayers and Players/MaxPlayers.
    /// </summary>
    public sealed class SampServerInfo
    {
        public bool Online { get; set; }
        public int QueryPlayers { get; set; }
        public int QueryMaxPlayers { get; set; }
        public int AmbientNpcPlayers { get; set; }
        public int Players { get; set; }
        public int MaxPlayers { get; set; }
        public int PingMs { get; set; }
        public string Hostname { get; set; }
        public string Gamemode { get; set; }
        public string Language { get; set; }
        public string Error { get; set; }
    }

    public sealed class SampPlayer
    {
        public string Name { get; set; }
        public int Score { get; set; }
    }

    public class SampQueryService
    {
        /// <summary>
        /// Makes at most two attempts, each with a new UdpClient, and an attempt succeeds only if a
        /// reply arrives within timeoutMs. An empty ip or a port outside 1 to 65535 returns offline
        /// at once, with no network traffic.
        /// </summary>
        public async Task<SampServerInfo> QueryServerAsync(string ip, int port, int timeoutMs = 2500, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(ip) || port <= 0 || port > 65535)
            {
                return new SampServerInfo { Online = false, Error = "IP o puerto inválido" };
            }

            Exception lastError = null;
            var stopwatch = Stopwatch.StartNew();

            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                UdpClient client = null;
                try
                {
                    // The stopwatch restarts on each attempt, so PingMs covers only the attempt
                    // that got a reply, and it includes any DNS lookup that BuildSampPacket does.
                    stopwatch.Restart();
                    var packet = BuildSampPacket(ip, port, 'i');
                    client = new UdpClient();
                    client.Client.ReceiveTimeout = timeoutMs;
                    client.Client.SendTimeout = timeoutMs;

                    await client.SendAsync(packet, packet.Length, ip, port).ConfigureAwait(false);

                    var receiveTask = client.ReceiveAsync();
                    // If the token is cancelled, this delay completes first, so the attempt is
                    // reported as a timeout and the loop then stops at the cancellation check.
                    var timeoutTask = Task.Delay(timeoutMs, cancellationToken);

                    var completed = await Task.WhenAny(receiveTask, timeoutTask).ConfigureAwait(false);

                    // A faulted receive, such as a socket error, also falls through to the
                    // TimeoutException.
                    if (completed == receiveTask && !receiveTask.IsFaulted)
                    {
                        var bytes = receiveTask.Result;
                        stopwatch.Stop();
                        return ParseSampInfoResponse(bytes.Buffer, (int)stopwatch.ElapsedMilliseconds);
                    }

                    throw new TimeoutException("No hubo respuesta del servidor SAMP.");
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    // A short pause before the retry; if the token is cancelled during the pause,
                    // the error is swallowed.
                    try { await Task.Delay(150, cancellationToken); } catch { }
                }
                finally
                {
                    // The socket is closed after every attempt, whether it succeeded, timed out or
                    // failed.
                    try { client?.Close(); } catch { }
                }
            }

            // Reached when both attempts fail or on cancellation. It reports the message of the
            // last exception, or a generic network timeout if no exception was recorded, which
            // happens when the token was cancelled before the first attempt.
            return new SampServerInfo
            {
                Online = false,
                Error = lastError != null ? lastError.Message : "Timeout de red al consultar el servidor."
            };
        }

        /// <summary>
        /// The packet is 'SAMP', then four IPv4 bytes, then the port low byte and high byte, then
        /// the opcode: 11 bytes in all. For example, port 7777 (0x1E61) gives 0x61, 0x1E. Host
        /// names are resolved synchronously and an IPv4 address is preferred; an IPv6 literal, or a
        /// name that resolves only to IPv6, reaches the NotSupportedException.
        /// </summary>
        public byte[] BuildSampPacket(string ip, int port, char opcode)
        {
            IPAddress address;
            if (!IPAddress.TryParse(ip, out address))
            {
                var addresses = Dns.GetHostAddresses(ip);
                if (addresses == null || addresses.Length == 0)
                {
                    throw new ArgumentException("No se pudo resolver la IP del servidor: " + ip, nameof(ip));
                }
                address = Array.Find(addresses, candidate => candidate.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
            }

            var ipBytes = address.GetAddressBytes();
            if (ipBytes.Length != 4)
            {
                throw new NotSupportedException("Actualmente solo se soporta IPv4.");
            }

            return new byte[]
            {
                (byte)'S', (byte)'A', (byte)'M', (byte)'P',
                ipBytes[0], ipBytes[1], ipBytes[2], ipBytes[3],
                (byte)(port & 0xFF), (byte)((port >> 8) & 0xFF),
                (byte)opcode
            };
        }

        /// <summary>
        /// Expects the 11-byte request header echoed back, then one byte that is skipped, 16-bit
        /// player and max-player counts, and three length-prefixed strings. If the buffer ends
        /// early, the missing fields come back as 0 or empty instead of throwing.
        /// </summary>
        public SampServerInfo ParseSampInfoResponse(byte[] buffer, int pingMs)
        {
            if (buffer == null || buffer.Length < 11)
            {
                throw new ArgumentException("Respuesta SAMP demasiado corta.");
            }

            if (buffer[0] != (byte)'S' || buffer[1] != (byte)'A' || buffer[2] != (byte)'M' || buffer[3] != (byte)'P')
            {
                throw new InvalidOperationException("La respuesta no pertenece al protocolo SAMP.");
            }

            int offset = 11;

            // Compat robusta entre servidores: algunos responden i sin byte de password.
            if (offset < buffer.Length)
            {
                _ = buffer[offset++];
            }

            int players = ReadUInt16LE(buffer, ref offset);
            int maxPlayers = ReadUInt16LE(buffer, ref offset);
            string hostname = ReadSampString(buffer, ref offset);
            string gamemode = ReadSampString(buffer, ref offset);
            string language = ReadSampString(buffer, ref offset);

            // PingMs is clamped to at least 1, so a reply measured at 0 ms reports 1.
            return new SampServerInfo
            {
                Online = true,
                QueryPlayers = players,
                QueryMaxPlayers = maxPlayers,
                Players = players,
                MaxPlayers = maxPlayers,
                PingMs = Math.Max(1, pingMs),
                Hostname = hostname,
                Gamemode = gamemode,
                Language = language
            };
        }

        /// <summary>
        /// Reads a 16-bit count at offset 11, then for each player a one-byte name length, the
        /// UTF-8 name and a 32-bit score. A truncated name stops the loop and returns the players
        /// read so far; a missing score reads as 0. A buffer under 13 bytes gives an empty list.
        /// </summary>
        public List<SampPlayer> ParseSampPlayersResponse(byte[] buffer)
        {
            var list = new List<SampPlayer>();
            if (buffer == null || buffer.Length < 13)
            {
                return list;
            }

            int offset = 11;
            int count = ReadUInt16LE(buffer, ref offset);
            for (int i = 0; i < count; i++)
            {
                if (offset >= buffer.Length)
                {
                    break;
                }

                int nameLen = buffer[offset++];
                if (offset + nameLen > buffer.Length)
                {
                    break;
                }

                var name = Encoding.UTF8.GetString(buffer, offset, nameLen);
                offset += nameLen;
                var score = ReadInt32LE(buffer, ref offset);

                list.Add(new SampPlayer { Name = name, Score = score });
            }

            return list;
        }

        /// <summary>
        /// Only checks that a header-sized reply came back: it returns the time measured by the
        /// caller, clamped to 1, or -1 for a null or short buffer.
        /// </summary>
        public int ParseSampPingResponse(byte[] buffer, int pingMs)
        {
            if (buffer == null || buffer.Length < 11)
            {
                return -1;
            }
            return Math.Max(1, pingMs);
        }

        /// <summary>
        /// Little-endian, so the bytes 0x61, 0x1E read as 7777. When fewer than two bytes remain,
        /// it returns 0 and leaves offset unchanged.
        /// </summary>
        public int ReadUInt16LE(byte[] b, ref int offset)
        {
            if (b == null || offset + 2 > b.Length)
            {
                return 0;
            }

            int v = b[offset] | (b[offset + 1] << 8);
            offset += 2;
            return v;
        }

        /// <summary>
        /// Same rule for four bytes; because the top byte is shifted left by 24, values with its
        /// high bit set come out negative.
        /// </summary>
        public int ReadInt32LE(byte[] b, ref int offset)
        {
            if (b == null || offset + 4 > b.Length)
            {
                return 0;
            }

            int v = b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16) | (b[offset + 3] << 24);
            offset += 4;
            return v;
        }

        /// <summary>
        /// A 4-byte length followed by UTF-8 text. If the length is negative or runs past the
        /// buffer, it returns empty; offset has then already moved past the length field, but not
        /// past any text.
        /// </summary>
        public string ReadSampString(byte[] b, ref int offset)
        {
            int len = ReadInt32LE(b, ref offset);
            if (len < 0 || b == null || offset + len > b.Length)
            {
                return string.Empty;
            }

            var text = Encoding.UTF8.GetString(b, offset, len);
            offset += len;
            return text;
        }
    }
}
