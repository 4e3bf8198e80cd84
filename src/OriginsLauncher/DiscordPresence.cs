/*
 * Keeps a Discord rich presence tied to the game's process id by writing JSON frames to Discord's
 * local named pipe. The constructor starts a background loop that connects, sends a handshake and
 * a SET_ACTIVITY frame, then keeps reading until the pipe closes or fails, and retries every 30
 * seconds. Every read, write and the retry delay share the cancellation token that Dispose
 * cancels. A cancelled read makes the loop send a null activity to clear the presence before it
 * exits, and Dispose waits up to 2.5 seconds for that.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OriginsLauncher
{
    /// <summary>
    /// Discord rich presence over Discord's local IPC pipe.
    /// Discord not being open is the normal case and ends with nothing more than a log line.
    /// </summary>
    internal sealed class DiscordPresence : IDisposable
    {
        private const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";
        private const string Icon = "https://cdn.discordapp.com/icons/000000000000000000/icon.png?size=512";
        private const string Site = "https://www.game.example/";
        private const string Invite = "https://discord.gg/INVITE_CODE";

        private readonly int m_gamePid;
        private readonly Task m_loop;
        private readonly CancellationTokenSource m_stop = new CancellationTokenSource();
        /// <summary>
        /// Taken once at construction, so Discord's elapsed time counts from the game's start and
        /// does not reset on reconnects.
        /// </summary>
        private readonly long m_started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public DiscordPresence(int gamePid)
        {
            m_gamePid = gamePid;
            m_loop = Task.Run(RunAsync);
        }

        public static bool Enabled(Settings settings)
        {
            // A null settings object or a null Discord value still counts as enabled; only "off",
            // in any letter case, turns the presence off.
            return !string.Equals(settings?.Discord, "off", StringComparison.OrdinalIgnoreCase);
        }

        private async Task RunAsync()
        {
            // Shared by the success and failure paths, so only the first outcome is logged. For
            // example, if the first attempt fails and a later one succeeds, only "unavailable"
            // appears.
            bool logged = false;
            while (!m_stop.IsCancellationRequested)
            {
                try
                {
                    using (NamedPipeClientStream pipe = Connect())
                    {
                        if (pipe == null) { }                       // Discord not running; just wait.
                        else
                        {
                            await SendAsync(pipe, 0, "{\"v\":1,\"client_id\":\"" + ApplicationId + "\"}");
                            // The handshake reply's content is ignored; reading it keeps the
                            // stream in step, and a close frame here ends the attempt.
                            await ReadAsync(pipe);
                            await SendAsync(pipe, 1, Activity(true));
                            string reply = await ReadAsync(pipe);
                            // An ERROR reply goes to the general handler below, which leads to the
                            // 30 second wait and a new attempt.
                            if (reply.Contains("\"evt\":\"ERROR\""))
                                throw new InvalidDataException();
                            if (!logged) Log.Write("discord presence set");
                            logged = true;
                            // A closed Discord surfaces as EndOfStreamException from ReadAsync,
                            // which passes this handler and reaches the outer one, so the loop
                            // reconnects after the delay.
                            try
                            {
                                while (true) await ReadAsync(pipe);   // Returns when the player closes Discord.
                            }
                            catch (OperationCanceledException)
                            {
                                // This needs its own token because m_stop is already cancelled.
                                // The 1.5 second limit stays under the 2.5 seconds that Dispose
                                // waits.
                                CancellationToken bye = new CancellationTokenSource(1500).Token;
                                await SendAsync(pipe, 1, Activity(false), bye);
                                return;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    if (!logged) Log.Write("discord presence unavailable: " + ex.GetType().Name);
                    logged = true;
                }
                // The delay listens to m_stop, so Dispose does not sit through the 30 seconds.
                try { await Task.Delay(30000, m_stop.Token); } catch (OperationCanceledException) { return; }
            }
        }

        private static NamedPipeClientStream Connect()
        {
            // Tries discord-ipc-0 through discord-ipc-9 at 150 ms each, so finding no pipe costs
            // about 1.5 seconds. The first pipe that connects is used.
            for (int i = 0; i < 10; i++)
            {
                var pipe = new NamedPipeClientStream(".", "discord-ipc-" + i,
                    PipeDirection.InOut, PipeOptions.Asynchronous);
                try { pipe.Connect(150); return pipe; }
                catch { pipe.Dispose(); }
            }
            return null;
        }

        private string Activity(bool playing)
        {
            string activity = playing
                ? "{\"name\":\"Origins Conquer\",\"details\":\"Classic Conquer 5095\"," +
                  "\"timestamps\":{\"start\":" + m_started + "},\"assets\":{\"large_image\":\"" +
                  Icon + "\",\"large_text\":\"Origins Conquer\"},\"buttons\":[{\"label\":\"Play free\"," +
                  "\"url\":\"" + Site + "\"},{\"label\":\"Discord\",\"url\":\"" + Invite + "\"}]}"
                : "null";
            // The nonce is a fresh 32-hex-digit GUID for each request. With playing false the
            // activity is the JSON literal null, which clears the presence.
            return "{\"cmd\":\"SET_ACTIVITY\",\"nonce\":\"" + Guid.NewGuid().ToString("N") +
                   "\",\"args\":{\"pid\":" + m_gamePid + ",\"activity\":" + activity + "}}";
        }

        private Task SendAsync(Stream pipe, int opcode, string json)
        {
            return SendAsync(pipe, opcode, json, m_stop.Token);
        }

        private static async Task SendAsync(Stream pipe, int opcode, string json, CancellationToken token)
        {
            // The length field counts UTF-8 bytes, not characters.
            byte[] body = Encoding.UTF8.GetBytes(json);
            // Frame layout: a 4-byte opcode, a 4-byte body length, then the body, in machine byte
            // order. A 50-byte body gives a 58-byte frame with 50 in bytes 4 to 7.
            byte[] frame = new byte[8 + body.Length];
            BitConverter.GetBytes(opcode).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            await pipe.WriteAsync(frame, 0, frame.Length, token);
            await pipe.FlushAsync(token);
        }

        private async Task<string> ReadAsync(Stream pipe)
        {
            byte[] header = await ReadExactAsync(pipe, 8);
            int size = BitConverter.ToInt32(header, 4);
            // Rejects a negative length or one over 1,048,576 bytes before allocating the buffer.
            if (size < 0 || size > 1 << 20) throw new InvalidDataException();
            string body = Encoding.UTF8.GetString(await ReadExactAsync(pipe, size));
            // The body is consumed before the opcode is checked, so the stream stays aligned.
            // Opcode 2 ends the connection as end of stream.
            if (BitConverter.ToInt32(header, 0) == 2) throw new EndOfStreamException();
            return body;
        }

        private async Task<byte[]> ReadExactAsync(Stream pipe, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                // The token is passed to the read and is also raced against a separate completion
                // source, so cancellation ends the wait even if the read itself keeps waiting.
                Task<int> pending = pipe.ReadAsync(buffer, read, count - read, m_stop.Token);
                var cancelled = new TaskCompletionSource<bool>();
                using (m_stop.Token.Register(delegate { cancelled.TrySetResult(true); }))
                    if (await Task.WhenAny(pending, cancelled.Task) != pending)
                        throw new OperationCanceledException();
                int got = await pending;
                // Zero bytes means the pipe's other end closed.
                if (got == 0) throw new EndOfStreamException();
                read += got;
            }
            return buffer;
        }

        public void Dispose()
        {
            m_stop.Cancel();
            // Exceptions from the loop are swallowed, and a loop still running after 2.5 seconds
            // is left behind.
            try { m_loop.Wait(2500); } catch { }
        }
    }
}
