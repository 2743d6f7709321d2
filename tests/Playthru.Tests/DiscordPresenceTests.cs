/*
 * Plays the Discord client by serving a named pipe and speaking its framing: each frame is an
 * 8-byte header (opcode, then body length) followed by a UTF-8 JSON body. One test walks through
 * handshake, READY, SET_ACTIVITY and its acknowledgement. Another answers the handshake with an
 * ERROR event and polls StatusText until it changes. The last runs with no pipe served and checks
 * the status before and after Dispose.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Playthru;
using Xunit;

namespace Playthru.Tests;

/// <summary>
/// The test serves the pipe "discord-ipc-0" in place of the Discord client. The tests of this
/// class run one after another, so only one of them owns that pipe at a time.
/// </summary>
public class DiscordPresenceTests
{
    /// <summary>
    /// Every read and wait is bounded by this, so a DiscordPresence that never connects or never
    /// writes fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task SendsTheHandshakeThenAnActivityForThisProcess()
    {
        // The server is created before DiscordPresence so that its pipe is there to be found; a
        // maximum of one instance keeps a second server from opening under the same name.
        using var client = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var presence = new DiscordPresence("1234567890");
        await client.WaitForConnectionAsync().WaitAsync(Patience);

        // The handshake is the only frame with opcode 0; its body carries version 1 and the client
        // id that was passed to the constructor.
        var (opcode, handshake) = await ReadFrame(client);
        Assert.Equal(0, opcode);
        using (var json = JsonDocument.Parse(handshake))
        {
            Assert.Equal(1, json.RootElement.GetProperty("v").GetInt32());
            Assert.Equal("1234567890", json.RootElement.GetProperty("client_id").GetString());
        }

        presence.Update(true);
        // Update is called before READY is written, and the activity frame is read only after it,
        // with opcode 1.
        await WriteFrame(client, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\"}");

        var (frameOpcode, activity) = await ReadFrame(client);
        Assert.Equal(1, frameOpcode);
        using (var json = JsonDocument.Parse(activity))
        {
            Assert.Equal("SET_ACTIVITY", json.RootElement.GetProperty("cmd").GetString());
            var args = json.RootElement.GetProperty("args");
            Assert.Equal(Environment.ProcessId, args.GetProperty("pid").GetInt32());
            Assert.Equal("Capturing with Playthru", args.GetProperty("activity").GetProperty("details").GetString());
            // The start timestamp only has to be positive, because the exact time it holds varies
            // from run to run.
            Assert.True(args.GetProperty("activity").GetProperty("timestamps").GetProperty("start").GetInt64() > 0);
        }
        await WriteFrame(client, 1, "{\"cmd\":\"SET_ACTIVITY\",\"evt\":null}");
        Assert.Equal("connected", presence.StatusText);
    }

    [Fact]
    public async Task ARefusedHandshakeIsReported()
    {
        using var client = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var presence = new DiscordPresence("unknown-id");
        await client.WaitForConnectionAsync().WaitAsync(Patience);
        await ReadFrame(client);

        // An ERROR event with code 4000 takes the place of READY as the reply to the handshake.
        await WriteFrame(client, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"ERROR\",\"data\":{\"code\":4000}}");

        // The status is polled because the error is handled away from the test thread; while it
        // still starts with "no Discord" the reply has not been processed yet, and the loop ends
        // after at most Patience.
        var deadline = DateTime.UtcNow + Patience;
        while (presence.StatusText.StartsWith("no Discord") && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        Assert.Equal("refused by Discord, check the client id", presence.StatusText);
    }

    [Fact]
    public void WithNoClientTheStatusSaysSoAndDisposeStopsIt()
    {
        // With no server on any pipe, the constructor starts scanning without reaching a client.
        var presence = new DiscordPresence();
        Thread.Sleep(3000); // one full scan of the ten pipes

        Assert.Equal("no Discord client running", presence.StatusText);
        presence.Dispose();
        // Dispose sets StatusText to "stopped" before it returns, so no wait is needed here.
        Assert.Equal("stopped", presence.StatusText);
    }

    /// <summary>
    /// Reads the 8-byte header, then exactly as many body bytes as bytes 4 to 7 give; a body of 30
    /// bytes has 30 there. BitConverter uses the machine's byte order for both integers.
    /// </summary>
    private static async Task<(int Opcode, string Body)> ReadFrame(Stream stream)
    {
        var header = new byte[8];
        await stream.ReadExactlyAsync(header).AsTask().WaitAsync(Patience);
        var body = new byte[BitConverter.ToInt32(header, 4)];
        await stream.ReadExactlyAsync(body).AsTask().WaitAsync(Patience);
        return (BitConverter.ToInt32(header, 0), Encoding.UTF8.GetString(body));
    }

    /// <summary>
    /// Builds the same layout that ReadFrame parses. A 31-byte JSON body gives a 39-byte frame:
    /// opcode in bytes 0 to 3, 31 in bytes 4 to 7, body from byte 8. The flush pushes the whole
    /// frame to the connected client at once.
    /// </summary>
    private static async Task WriteFrame(Stream stream, int opcode, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var frame = new byte[8 + body.Length];
        BitConverter.GetBytes(opcode).CopyTo(frame, 0);
        BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
        body.CopyTo(frame, 8);
        await stream.WriteAsync(frame);
        await stream.FlushAsync();
    }
}
