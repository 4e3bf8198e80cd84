/*
 * Plays the Discord side of the local IPC pipe against DiscordPresence, and checks the setting
 * that switches it off. Read and ReadExact take one frame, an 8-byte header of opcode and length
 * followed by a UTF-8 JSON body, and Reply writes one frame with opcode 1. The first Fact drives
 * them in protocol order: handshake, READY, SET_ACTIVITY, its answer, then the clearing call made
 * on Dispose.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace OriginsLauncher.Tests
{
    public class DiscordPresenceTests
    {
        static string Read(Stream pipe, out int opcode)
        {
            // Bytes 0 to 3 hold the opcode and bytes 4 to 7 the body length, both in the machine
            // byte order that BitConverter uses.
            byte[] header = ReadExact(pipe, 8);
            opcode = BitConverter.ToInt32(header, 0);
            return Encoding.UTF8.GetString(ReadExact(pipe, BitConverter.ToInt32(header, 4)));
        }

        static byte[] ReadExact(Stream pipe, int count)
        {
            var buffer = new byte[count];
            // Stream.Read may return fewer bytes than asked, so this loops until count is reached;
            // a zero return means the client closed the pipe, which surfaces as
            // EndOfStreamException rather than a short buffer.
            for (int read = 0, got; read < count; read += got)
                if ((got = pipe.Read(buffer, read, count - read)) == 0) throw new EndOfStreamException();
            return buffer;
        }

        static void Reply(Stream pipe, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            pipe.Write(BitConverter.GetBytes(1), 0, 4);
            pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
            pipe.Write(body, 0, body.Length);
        }

        [Fact]
        public async Task SetsTheGamesActivityThenClearsItOnDispose()
        {
            // The server pipe is created before DiscordPresence so that the presence has a pipe to
            // connect to.
            using (var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                var presence = new DiscordPresence(4242);
                await pipe.WaitForConnectionAsync();
                int opcode;
                Assert.Contains("\"client_id\":", Read(pipe, out opcode));
                // Opcode 0 marks the handshake frame, and the test answers it with READY before it
                // expects any activity.
                Assert.Equal(0, opcode);
                Reply(pipe, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\"}");
                string set = Read(pipe, out opcode);
                Assert.Contains("\"cmd\":\"SET_ACTIVITY\"", set);
                Assert.Contains("\"pid\":4242,\"activity\":{\"name\":\"Origins Conquer\"", set);
                Reply(pipe, "{\"cmd\":\"SET_ACTIVITY\",\"evt\":null}");
                // A presence stopped before it reads this reply closes without clearing.
                await Task.Delay(300);

                presence.Dispose();
                // Dispose must send one more activity command for the same pid with a null
                // activity, which clears the shown game.
                Assert.Contains("\"pid\":4242,\"activity\":null", Read(pipe, out opcode));
            }
        }

        [Fact]
        public void OnlyOffInAnyCaseTurnsThePresenceOff()
        {
            // Only the text OFF in any case disables the presence; missing settings leave it on.
            Assert.False(DiscordPresence.Enabled(new Settings { Discord = "OFF" }));
            Assert.True(DiscordPresence.Enabled(null));
            Assert.True(DiscordPresence.Enabled(new Settings { Discord = "on" }));
        }
    }
}
