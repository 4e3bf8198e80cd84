// Stand-in for Discord's desktop client: listens on its local pipe, discord-ipc-0, reads frames
// (opcode and length, then the UTF-8 JSON body), answers the handshake with a READY dispatch and
// each SET_ACTIVITY with a reply carrying its nonce, and prints each command with its pid and its
// activity (null when the presence is cleared). It takes the next connection when one closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

static class Discord
{
    static readonly JavaScriptSerializer s_json = new JavaScriptSerializer();

    static void Main()
    {
        Console.WriteLine("discord stand-in on discord-ipc-0");
        var pipe = Listen();
        while (true)
        {
            pipe.WaitForConnection();
            // The next instance keeps the pipe's name open, so a client that comes while this one
            // is served waits for it instead of being refused.
            var next = Listen();
            try { Serve(pipe); }
            catch (EndOfStreamException) { }
            catch (IOException) { }
            Console.WriteLine("discord: connection closed");
            pipe.Dispose();
            pipe = next;
        }
    }

    static NamedPipeServerStream Listen()
    {
        return new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
    }

    static void Serve(Stream pipe)
    {
        while (true)
        {
            byte[] header = ReadExact(pipe, 8);
            int opcode = BitConverter.ToInt32(header, 0);
            var body = (Dictionary<string, object>)s_json.DeserializeObject(
                Encoding.UTF8.GetString(ReadExact(pipe, BitConverter.ToInt32(header, 4))));
            if (opcode == 0)
            {
                Console.WriteLine("discord: handshake from client " + body["client_id"]);
                Write(pipe, 1, new Dictionary<string, object> { { "cmd", "DISPATCH" }, { "evt", "READY" },
                    { "data", new Dictionary<string, object> { { "v", 1 } } } });
                continue;
            }
            if (opcode == 2) return;
            object cmd, nonce, args;
            body.TryGetValue("cmd", out cmd);
            body.TryGetValue("nonce", out nonce);
            body.TryGetValue("args", out args);
            var arguments = args as Dictionary<string, object> ?? new Dictionary<string, object>();
            object pid, activity;
            arguments.TryGetValue("pid", out pid);
            arguments.TryGetValue("activity", out activity);
            Console.WriteLine("discord: " + cmd + " pid " + pid + " activity " + s_json.Serialize(activity));
            Write(pipe, 1, new Dictionary<string, object> { { "cmd", cmd }, { "nonce", nonce }, { "evt", null },
                { "data", activity } });
        }
    }

    static void Write(Stream pipe, int opcode, object reply)
    {
        byte[] body = Encoding.UTF8.GetBytes(s_json.Serialize(reply));
        pipe.Write(BitConverter.GetBytes(opcode), 0, 4);
        pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
        pipe.Write(body, 0, body.Length);
        pipe.Flush();
    }

    static byte[] ReadExact(Stream pipe, int count)
    {
        var buffer = new byte[count];
        for (int read = 0, got; read < count; read += got)
            if ((got = pipe.Read(buffer, read, count - read)) == 0) throw new EndOfStreamException();
        return buffer;
    }
}
