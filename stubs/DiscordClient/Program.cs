/*
 * STAND-IN for the Discord desktop client's local IPC socket ($XDG_RUNTIME_DIR/discord-ipc-0, else
 * $TMPDIR or /tmp). It answers the handshake with READY, answers SET_ACTIVITY and SUBSCRIBE, and
 * prints every activity it receives as "activity: <json>". A line "join <secret>" on standard
 * input sends an ACTIVITY_JOIN event with that secret to every connected client, the way Discord
 * does when a friend presses Join.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var directory = new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" }
    .Select(Environment.GetEnvironmentVariable)
    .FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? "/tmp";
var socketPath = Path.Combine(directory, "discord-ipc-0");
File.Delete(socketPath);
using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
// Only a Unix domain socket named discord-ipc-0 is bound, whereas the Discord client on Windows
// listens on a named pipe.
listener.Bind(new UnixDomainSocketEndPoint(socketPath));
listener.Listen();
Console.WriteLine("listening: " + socketPath);

var clients = new List<NetworkStream>();
_ = Task.Run(async () =>
{
    while (await Console.In.ReadLineAsync() is { } line)
    {
        if (!line.StartsWith("join ", StringComparison.Ordinal))
            continue;
        var join = new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "ACTIVITY_JOIN", ["data"] = new JsonObject { ["secret"] = line[5..].Trim() } };
        lock (clients)
            foreach (var client in clients)
                Write(client, 1, join);
        Console.WriteLine("sent join: " + line[5..].Trim());
    }
});

while (true)
{
    var socket = await listener.AcceptAsync();
    _ = Task.Run(() => Serve(new NetworkStream(socket, ownsSocket: true)));
}

void Serve(NetworkStream stream)
{
    lock (clients)
        clients.Add(stream);
    try
    {
        while (Read(stream) is { } frame)
        {
            var (opcode, message) = frame;
            switch (opcode)
            {
                case 0:
                    Console.WriteLine("handshake: " + message["client_id"]);
                    // The READY user is a fixed placeholder and client_id is never checked;
                    // Discord sends the signed-in user and closes the connection for an invalid
                    // client id.
                    Write(stream, 1, new JsonObject
                    {
                        ["cmd"] = "DISPATCH",
                        ["evt"] = "READY",
                        ["data"] = new JsonObject
                        {
                            ["v"] = 1,
                            ["config"] = new JsonObject { ["cdn_host"] = "cdn.discordapp.com", ["api_endpoint"] = "//discord.com/api", ["environment"] = "production" },
                            ["user"] = new JsonObject { ["id"] = "100000000000000001", ["username"] = "standin", ["discriminator"] = "0", ["avatar"] = null },
                        },
                    });
                    break;
                case 1:
                    var command = message["cmd"]?.GetValue<string>();
                    var args = message["args"]?.AsObject();
                    if (command == "SET_ACTIVITY")
                        Console.WriteLine("activity: " + (args?["activity"]?.ToJsonString() ?? "null"));
                    else
                        Console.WriteLine("command: " + command + " " + message["evt"]);
                    // Every command gets a success reply echoing its nonce; unlike Discord, no
                    // ERROR event is sent for unknown commands or bad arguments.
                    Write(stream, 1, new JsonObject
                    {
                        ["cmd"] = command,
                        ["evt"] = null,
                        ["nonce"] = message["nonce"]?.DeepClone(),
                        ["data"] = command == "SUBSCRIBE" || command == "UNSUBSCRIBE"
                            ? new JsonObject { ["evt"] = message["evt"]?.DeepClone() }
                            : args?["activity"]?.DeepClone(),
                    });
                    break;
                case 2:
                    return;
                case 3:
                    Write(stream, 4, message);
                    break;
            }
        }
    }
    catch (IOException)
    {
    }
    finally
    {
        lock (clients)
            clients.Remove(stream);
        stream.Dispose();
    }
}

// A frame is a little-endian opcode and length followed by that many bytes of JSON.
static (int Opcode, JsonObject Message)? Read(Stream stream)
{
    var header = new byte[8];
    if (!ReadExactly(stream, header))
        return null;
    var body = new byte[BitConverter.ToInt32(header, 4)];
    if (!ReadExactly(stream, body))
        return null;
    return (BitConverter.ToInt32(header, 0), JsonNode.Parse(body)?.AsObject() ?? []);
}

static bool ReadExactly(Stream stream, byte[] buffer)
{
    try
    {
        stream.ReadExactly(buffer);
        return true;
    }
    catch (EndOfStreamException)
    {
        return false;
    }
}

static void Write(Stream stream, int opcode, JsonObject message)
{
    var body = Encoding.UTF8.GetBytes(message.ToJsonString(new JsonSerializerOptions()));
    var frame = new byte[8 + body.Length];
    BitConverter.TryWriteBytes(frame.AsSpan(0, 4), opcode);
    BitConverter.TryWriteBytes(frame.AsSpan(4, 4), body.Length);
    body.CopyTo(frame, 8);
    lock (stream)
        stream.Write(frame);
}
