using System;
using System.Buffers;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Playthru
{
    /// <summary>
    /// Shows Playthru as the running app on a signed in Discord account, over the pipe of the
    /// local Discord client.
    ///
    /// Discord runs one pipe per running client, named discord-ipc-0 through discord-ipc-9.
    /// Every frame on it is a little endian opcode, a little endian payload length, then UTF-8
    /// JSON. The activity is tied to this process by its PID. With no client open nothing is
    /// sent and nothing tries to spawn one.
    /// </summary>
    internal sealed class DiscordPresence : IDisposable
    {
        // The Discord application whose rich presence art assets hold the large image.
        private const string DefaultApplicationId = "YOUR_DISCORD_APPLICATION_ID";

        // What Discord shows.
        private const string LiveDetails = "Capturing with Playthru";

        // Large image asset, matching the key set under Rich Presence > Art Assets.
        private const string LargeImageKey = "playthru";
        private const string LargeImageText = "Playthru";

        // Empty label or empty url leaves the button off.
        private const string ButtonLabel = "Download now";
        private const string ButtonUrl = "https://download.example/";

        private const int OpcodeHandshake = 0;
        private const int OpcodeFrame = 1;
        private const int OpcodeClose = 2;
        private const int OpcodePing = 3;

        private const int MinUpdateGapMs = 15000;
        private const int PingIntervalMs = 20000;
        private const int ReconnectDelayMs = 10000;
        private const int LoopTickMs = 500;
        private const int ReplyTimeoutMs = 2000;
        private const int ConnectTimeoutMs = 250;
        private const int PipeCount = 10;

        // Read by the settings thread, so they have to be visible without taking the state lock.
        private const int StatusOff = 0;
        private const int StatusWaiting = 1;
        private const int StatusConnected = 2;
        private const int StatusRefused = 3;

        /// <summary>
        /// The handshake puts this id into the JSON as raw text, without escaping.
        /// </summary>
        private readonly string _applicationId;
        private readonly Thread _thread;
        private readonly ManualResetEventSlim _signal = new(false);
        private readonly object _stateLock = new();

        // Desired state, guarded by _stateLock.
        private bool _capturing;
        private long _captureStartedUnix;

        private volatile bool _stop;
        private volatile int _status = StatusWaiting;

        // The pipe the worker thread holds while a client is answering.
        private NamedPipeClientStream? _pipe;
        private bool _refused;
        private bool _buttonsEnabled = true;
        private bool _assetsEnabled = true;
        private string _lastSent = string.Empty;
        private long _lastUpdateMs;
        private long _lastPingMs;

        public DiscordPresence(string? applicationId = null)
        {
            // A null, empty or whitespace id falls back to the default application.
            _applicationId = string.IsNullOrWhiteSpace(applicationId) ? DefaultApplicationId : applicationId;

            // The background flag lets the app exit without waiting on this thread.
            _thread = new Thread(Run)
            {
                IsBackground = true,
                Name = "PlaythruDiscord"
            };
            _thread.Priority = ThreadPriority.BelowNormal;
            _thread.Start();
        }

        /// <summary>
        /// What the settings card reports. Reads only, so it is safe to call at any time.
        /// </summary>
        public string StatusText
        {
            get
            {
                return _status switch
                {
                    StatusConnected => "connected" + (_buttonsEnabled ? string.Empty : " (no buttons)"),
                    StatusRefused => "refused by Discord, check the client id",
                    StatusOff => "stopped",
                    _ => "no Discord client running"
                };
            }
        }

        /// <summary>
        /// Reports whether anything is being captured right now.
        /// </summary>
        public void Update(bool capturing)
        {
            lock (_stateLock)
            {
                // Repeated calls with the same value keep the original start time, so the elapsed
                // time is not restarted.
                if (_capturing == capturing)
                {
                    return;
                }

                _capturing = capturing;
                // Unix seconds. Discord counts the elapsed time shown from this value.
                _captureStartedUnix = capturing ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() : 0;
            }

            _signal.Set();
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_stop)
            {
                return;
            }

            _stop = true;
            _signal.Set();

            try
            {
                // The wait is bounded at 2 s. The thread is a background thread, so it cannot keep
                // the process alive if it is still busy.
                _thread.Join(ReplyTimeoutMs);
            }
            catch (Exception)
            {
            }

            _status = StatusOff;
        }

        private void Run()
        {
            while (!_stop)
            {
                bool opened = OpenPipe();

                // Refusal is checked before the open result, because OpenPipe returns false in
                // both cases. A refused client id waits 60 s instead of 10 s.
                if (_refused)
                {
                    _status = StatusRefused;
                    WaitBeforeRetry(60000);
                    continue;
                }

                if (!opened)
                {
                    // No client running. Wait and look again.
                    _status = StatusWaiting;
                    WaitBeforeRetry(ReconnectDelayMs);
                    continue;
                }

                try
                {
                    _status = StatusConnected;
                    // Reset on every connection so the new client gets the current activity rather
                    // than relying on state sent to an earlier one.
                    _lastSent = string.Empty;
                    _lastUpdateMs = 0;
                    ServiceLoop();
                }
                catch (Exception)
                {
                }
                finally
                {
                    ClearAndClose();
                }

                if (!_stop)
                {
                    WaitBeforeRetry(ReconnectDelayMs);
                }
            }

            _status = StatusOff;
        }

        private void WaitBeforeRetry(int milliseconds)
        {
            // Update and Dispose set the signal to cut this wait short. The reset makes the next
            // wait block again.
            _signal.Wait(milliseconds);
            _signal.Reset();
        }

        private void ServiceLoop()
        {
            // The first send after connecting ignores the gap. A new connection starts with no
            // activity shown, so it must be sent at once.
            SendIfNeeded(force: true);

            _lastPingMs = Environment.TickCount64;

            while (!_stop)
            {
                _signal.Wait(LoopTickMs);
                _signal.Reset();

                if (_stop)
                {
                    break;
                }

                if (SendIfNeeded(force: false))
                {
                    // A successful send proves the pipe is alive, so it also counts as a ping and
                    // restarts the ping interval.
                    _lastPingMs = Environment.TickCount64;
                    continue;
                }

                // Keep the pipe warm and stop a dead connection being mistaken for a live one.
                if (Environment.TickCount64 - _lastPingMs >= PingIntervalMs)
                {
                    // A null reply means the write or the 2 s read failed. The throw is caught in
                    // Run, whose finally clears the activity and drops the pipe before
                    // reconnecting.
                    if (Exchange(OpcodePing, "{}") is null)
                    {
                        throw new IOException("Discord stopped answering, reconnecting.");
                    }

                    _lastPingMs = Environment.TickCount64;
                }
            }
        }

        private bool SendIfNeeded(bool force)
        {
            var json = BuildActivityJson();

            if (!force)
            {
                if (json == _lastSent)
                {
                    return false;
                }

                // A change that arrives within 15 s of the last send is held back, not dropped.
                // The 500 ms loop tick checks again, so it goes out within about half a second of
                // the gap expiring.
                if (Environment.TickCount64 - _lastUpdateMs < MinUpdateGapMs)
                {
                    return false;
                }
            }

            SendActivity(json);
            _lastSent = json;
            _lastUpdateMs = Environment.TickCount64;
            return true;
        }

        private string BuildActivityJson()
        {
            bool capturing;
            long started;
            lock (_stateLock)
            {
                capturing = _capturing;
                started = _captureStartedUnix;
            }

            using var stream = new MemoryStream(320);
            using var writer = new Utf8JsonWriter(stream);

            writer.WriteStartObject();
            writer.WriteString("cmd", "SET_ACTIVITY");
            writer.WriteString("nonce", Guid.NewGuid().ToString());

            writer.WriteStartObject("args");
            writer.WriteNumber("pid", Environment.ProcessId);

            writer.WriteStartObject("activity");

            if (capturing)
            {
                writer.WriteString("details", LiveDetails);
                writer.WriteStartObject("timestamps");
                writer.WriteNumber("start", started);
                writer.WriteEndObject();
            }

            if (_assetsEnabled && LargeImageKey.Length > 0)
            {
                writer.WriteStartObject("assets");
                writer.WriteString("large_image", LargeImageKey);
                writer.WriteString("large_text", LargeImageText);
                writer.WriteEndObject();
            }

            if (_buttonsEnabled && ButtonLabel.Length > 0 && ButtonUrl.Length > 0)
            {
                writer.WriteStartArray("buttons");
                writer.WriteStartObject();
                writer.WriteString("label", ButtonLabel);
                writer.WriteString("url", ButtonUrl);
                writer.WriteEndObject();
                writer.WriteEndArray();
            }

            writer.WriteEndObject(); // activity
            writer.WriteEndObject(); // args
            writer.WriteEndObject();
            writer.Flush();

            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Discord rejects an activity rather than scrubbing it, so a rejected button or asset
        /// comes back as an ERROR event. Retry with the buttons dropped, then the assets,
        /// instead of losing rich presence over a cosmetic field.
        /// </summary>
        private void SendActivity(string payload)
        {
            string json = payload;

            // At most three tries: the full activity, then without buttons, then without buttons
            // or assets. After that the update is given up without an error.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                string? reply = Exchange(OpcodeFrame, json);
                if (reply is null)
                {
                    throw new IOException("Discord did not answer the presence update.");
                }

                if (!IsError(reply))
                {
                    return;
                }

                // These flags are only ever cleared, so a dropped field stays off for the life of
                // this object, across reconnects too. StatusText then reports "(no buttons)".
                if (_buttonsEnabled)
                {
                    _buttonsEnabled = false;
                }
                else if (_assetsEnabled)
                {
                    _assetsEnabled = false;
                }
                else
                {
                    return;
                }

                // Rebuilt so the new flags take effect. This also creates a new nonce.
                json = BuildActivityJson();
            }
        }

        private static bool IsError(string reply)
        {
            // A plain substring search, so it matches both the compact and the spaced JSON form
            // without parsing the reply.
            return reply.IndexOf("\"evt\":\"ERROR\"", StringComparison.Ordinal) >= 0
                || reply.IndexOf("\"evt\": \"ERROR\"", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Sends one frame and reads one back, or returns null if the pipe is gone or fails.
        /// </summary>
        private string? Exchange(int opcode, string payload)
        {
            // Copied into a local so the null check and the use see the same pipe.
            NamedPipeClientStream? pipe = _pipe;
            if (pipe is null)
            {
                return null;
            }

            try
            {
                WriteFrame(pipe, opcode, payload);
                return ReadFrame(pipe, ReplyTimeoutMs);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the first running client and completes the handshake. Closes the pipe again on
        /// any failure so the next attempt starts clean.
        /// </summary>
        private bool OpenPipe()
        {
            // Cleared on every scan so one refusal does not stick once the client id is accepted.
            _refused = false;

            for (int index = 0; index < PipeCount; index++)
            {
                NamedPipeClientStream? candidate = null;

                try
                {
                    candidate = new NamedPipeClientStream(
                        ".",
                        "discord-ipc-" + index,
                        PipeDirection.InOut,
                        PipeOptions.None);

                    // 250 ms per index. With no client running, a full scan of 10 pipes takes
                    // about 2.5 s.
                    candidate.Connect(ConnectTimeoutMs);

                    string handshake = "{\"v\":1,\"client_id\":\"" + _applicationId + "\"}";
                    WriteFrame(candidate, OpcodeHandshake, handshake);

                    string? reply = ReadFrame(candidate, ReplyTimeoutMs);
                    if (reply is null)
                    {
                        // A pipe that connects but gives no handshake reply is skipped, and the
                        // next index is tried.
                        candidate.Dispose();
                        continue;
                    }

                    if (IsError(reply))
                    {
                        // Discord does not know this client id. Retrying cannot fix that, so
                        // stop and leave some breathing room before trying again.
                        _refused = true;
                        candidate.Dispose();
                        _pipe = null;
                        return false;
                    }

                    _pipe = candidate;
                    return true;
                }
                catch (Exception)
                {
                    try
                    {
                        candidate?.Dispose();
                    }
                    catch
                    {
                    }
                }
            }

            _pipe = null;
            return false;
        }

        /// <summary>
        /// Blanks the activity so Discord does not keep a stale "capturing" status after this
        /// session ends, then lets the pipe go.
        /// </summary>
        private void ClearAndClose()
        {
            NamedPipeClientStream? pipe = _pipe;
            // The field is cleared before the pipe is disposed, so Exchange never writes to a
            // disposed pipe.
            _pipe = null;

            if (pipe is null)
            {
                return;
            }

            try
            {
                // A null activity blanks the presence for this PID. Neither frame waits for a
                // reply, so closing cannot stall on a dead client.
                string payload =
                    "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + Environment.ProcessId +
                    ",\"activity\":null},\"nonce\":\"" + Guid.NewGuid() + "\"}";

                WriteFrame(pipe, OpcodeFrame, payload);
                // Close is sent after the clear so Discord handles the clear first.
                WriteFrame(pipe, OpcodeClose, "{}");
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    pipe.Dispose();
                }
                catch
                {
                }
            }
        }

        private static void WriteFrame(Stream stream, int opcode, string payload)
        {
            byte[] body = Encoding.UTF8.GetBytes(payload);
            // The header is 8 bytes: a 4 byte opcode, then a 4 byte body length, then the UTF-8
            // body.
            byte[] frame = new byte[8 + body.Length];

            // Little endian, lowest byte first. Opcode 1 goes out as 01 00 00 00.
            frame[0] = (byte)(opcode & 0xFF);
            frame[1] = (byte)((opcode >> 8) & 0xFF);
            frame[2] = (byte)((opcode >> 16) & 0xFF);
            frame[3] = (byte)((opcode >> 24) & 0xFF);

            // The length is a byte count of the UTF-8 body, not a character count, so non-ASCII
            // text still frames correctly.
            frame[4] = (byte)(body.Length & 0xFF);
            frame[5] = (byte)((body.Length >> 8) & 0xFF);
            frame[6] = (byte)((body.Length >> 16) & 0xFF);
            frame[7] = (byte)((body.Length >> 24) & 0xFF);

            Buffer.BlockCopy(body, 0, frame, 8, body.Length);

            stream.Write(frame, 0, frame.Length);
            // Flushes so the whole frame reaches Discord before the caller blocks reading the
            // reply.
            stream.Flush();
        }

        private static string? ReadFrame(Stream stream, int timeoutMs)
        {
            try
            {
                stream.ReadTimeout = timeoutMs;
            }
            catch (Exception)
            {
            }

            var header = new byte[8];
            // Fill returns false on a timeout, a read error or a closed pipe, so every failure
            // ends up as a null reply.
            if (!Fill(stream, header, 8))
            {
                return null;
            }

            // Rebuilds the little endian payload length. For example, bytes 40 01 00 00 give 0x40
            // + (0x01 << 8) = 320. The opcode in bytes 0 to 3 is read past and never checked.
            int length = header[4] | (header[5] << 8) | (header[6] << 16) | (header[7] << 24);
            // A zero length counts as a failed read, and so does a negative one from a set top
            // bit. Bodies over 1 MiB (1,048,576 bytes) are refused before anything is allocated.
            if (length <= 0 || length > 1024 * 1024)
            {
                return null;
            }

            var body = new byte[length];
            if (!Fill(stream, body, length))
            {
                return null;
            }

            return Encoding.UTF8.GetString(body);
        }

        private static bool Fill(Stream stream, byte[] buffer, int count)
        {
            int filled = 0;

            while (filled < count)
            {
                int read;

                try
                {
                    read = stream.Read(buffer, filled, count - filled);
                }
                catch (Exception)
                {
                    return false;
                }

                // A read of zero means the other end closed the pipe. Without this check the loop
                // would spin forever.
                if (read <= 0)
                {
                    return false;
                }

                filled += read;
            }

            return true;
        }
    }
}
