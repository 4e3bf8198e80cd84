// Stand-in for the game, Conquer.exe. It reads the address the launcher wrote to ini\origins.server,
// connects there, sends a line, prints and logs what comes back (LOG\conquer.log), then stays open
// in its window until it is closed, as the game does.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

static class Conquer
{
    [STAThread]
    static void Main(string[] args)
    {
        var label = new Label { Dock = DockStyle.Fill, Text = "connecting…" };
        var form = new Form { Text = "Conquer (stand-in) " + string.Join(" ", args), Width = 420, Height = 140 };
        form.Controls.Add(label);
        form.Load += async delegate { label.Text = await Task.Run((Func<string>)Talk); };
        Application.Run(form);
    }

    static string Talk()
    {
        string result;
        try
        {
            string address = File.ReadAllText(Path.Combine("ini", "origins.server")).Trim();
            int colon = address.LastIndexOf(':');
            using (var client = new TcpClient(address.Substring(0, colon), int.Parse(address.Substring(colon + 1))))
            {
                NetworkStream stream = client.GetStream();
                byte[] line = Encoding.UTF8.GetBytes("hello from the game\n");
                stream.Write(line, 0, line.Length);
                var reply = new byte[line.Length];
                for (int read = 0, got; read < reply.Length; read += got)
                    if ((got = stream.Read(reply, read, reply.Length - read)) == 0) throw new EndOfStreamException();
                result = address + " answered: " + Encoding.UTF8.GetString(reply).Trim();
            }
        }
        catch (Exception ex) { result = "no answer: " + ex.Message; }
        Console.WriteLine(result);
        Directory.CreateDirectory("LOG");
        File.AppendAllText(Path.Combine("LOG", "conquer.log"), DateTime.Now + " " + result + Environment.NewLine);
        return result;
    }
}
