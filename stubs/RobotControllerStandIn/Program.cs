// Stand-in for the robot controller (a device and its control core), not a rebuild of it.
// A small TCP server that speaks the CYVIREL framing "CRISTART <n> <TYPE> ... CRIEND" the way
// RobotControl's client (RobotControl.Hardware.LorviRel) parses it. This file: start-up, the
// listener (one client at a time), framing, sending and logging. Controller.cs: state and commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RobotControllerStandIn
{
    /// <summary>
    /// Entry point: <c>RobotControllerStandIn.exe [port] [dataDir]</c>, defaults 3920 and the folder
    /// "Data" beside the exe. Listens on 127.0.0.1 only and serves one client at a time.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            int port = 3920;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port <= 0 || port > 65535))
            {
                Console.Error.WriteLine("usage: RobotControllerStandIn.exe [port] [dataDir]");
                return 2;
            }
            string dataDir = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

            var controller = new Controller(Path.GetFullPath(dataDir));
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Log("Robot controller stand-in listening on 127.0.0.1:{0}, data folder {1}", port, controller.DataDir);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Log("Client connected from {0}", client.Client.RemoteEndPoint);
                    try
                    {
                        controller.Serve(client);
                    }
                    catch (Exception e)
                    {
                        Log("Connection ended: {0}", e.Message);
                    }
                    Log("Client disconnected");
                }
            }
        }

        /// <summary>Writes one time-stamped line to the console.</summary>
        internal static void Log(string format, params object[] args)
        {
            string text = args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ", CultureInfo.InvariantCulture) + text);
        }
    }

    /// <summary>
    /// The connection half of the controller: reads framed messages, hands each to Handle, sends
    /// replies and the periodic STATUS. One lock (m_lock) guards the state and the stream.
    /// </summary>
    internal partial class Controller
    {
        private readonly object m_lock = new object();
        private NetworkStream m_stream;
        private volatile bool m_quit;
        private int m_sendCounter = 1;

        /// <summary>Serves one connected client until it sends QUIT or disconnects.</summary>
        public void Serve(TcpClient client)
        {
            client.NoDelay = true;
            lock (m_lock)
            {
                m_stream = client.GetStream();
                m_quit = false;
            }
            var statusThread = new Thread(StatusLoop) { IsBackground = true };
            statusThread.Start();
            try
            {
                // Collect bytes up to each CRIEND, then hand on what follows the CRISTART before it.
                var input = new BufferedStream(client.GetStream());
                var message = new MemoryStream();
                int b;
                while (!m_quit && (b = input.ReadByte()) >= 0)
                {
                    message.WriteByte((byte)b);
                    if (b == 'D' && message.Length >= 6 && Encoding.ASCII.GetString(message.GetBuffer(), (int)message.Length - 6, 6) == "CRIEND")
                    {
                        string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                        message.SetLength(0);
                        int start = text.IndexOf("CRISTART ", StringComparison.Ordinal);
                        if (start >= 0) Receive(text.Substring(start));
                    }
                }
            }
            finally
            {
                lock (m_lock)
                {
                    m_quit = true;
                    m_stream = null;
                }
                statusThread.Join();
            }
        }

        /// <summary>Splits "CRISTART n TYPE ... CRIEND" into counter and command, logs it and runs it.</summary>
        private void Receive(string msg)
        {
            // Client format: "CRISTART" + " " + counter + " " + cmd + " " + "CRIEND"; a text line in cmd keeps its blanks.
            string body = msg.Substring("CRISTART ".Length, Math.Max(0, msg.Length - "CRISTART ".Length - " CRIEND".Length));
            int space = body.IndexOf(' ');
            if (space < 0 || !int.TryParse(body.Substring(0, space), out int counter))
            {
                Program.Log("Ignored malformed message: {0}", Shorten(msg));
                return;
            }
            string cmd = body.Substring(space + 1);
            if (!IsPeriodic(cmd)) Program.Log("<- {0} {1}", counter, Shorten(cmd));
            lock (m_lock)
            {
                try
                {
                    Handle(counter, cmd, cmd.Split(' '));
                }
                catch (Exception e)
                {
                    Program.Log("Error handling '{0}': {1}", Shorten(cmd), e.Message);
                }
            }
        }

        /// <summary>The traffic of every 50 ms to 1 s is not logged.</summary>
        private static bool IsPeriodic(string cmd)
        {
            return new[] { "ALIVEJOG", "SYSTEM GetBoardTemp", "SYSTEM GetMotorTemp", "STATUS", "RUNSTATE", "INFO BoardTemp" }
                .Any(p => cmd.StartsWith(p, StringComparison.Ordinal));
        }

        private static string Shorten(string text)
        {
            return text.Length <= 160 ? text : text.Substring(0, 160) + "... (" + text.Length + " chars)";
        }

        /// <summary>STATUS and RUNSTATE every 500 ms; also steps a running program.</summary>
        private void StatusLoop()
        {
            while (!m_quit)
            {
                lock (m_lock)
                {
                    StepProgram();
                    SendStatus();
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>Sends one framed message; counter 0 takes the stand-in's own counter (1..9999).</summary>
        private void Send(string body, int counter = 0)
        {
            lock (m_lock)
            {
                if (m_stream == null) return;
                if (counter <= 0)
                {
                    counter = m_sendCounter;
                    m_sendCounter = m_sendCounter % 9999 + 1;
                }
                if (!IsPeriodic(body)) Program.Log("-> {0} {1}", counter, Shorten(body));
                byte[] bytes = Encoding.UTF8.GetBytes("CRISTART " + counter + " " + body + " CRIEND");
                try
                {
                    m_stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    Program.Log("Could not send: {0}", e.Message);
                    m_stream = null;
                    m_quit = true;
                }
            }
        }
    }
}
