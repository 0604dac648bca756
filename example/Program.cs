/*
 * Runs a self-contained echo demo over one host and port. It starts a SocketServer whose sessions
 * are EchoServerWorker, then connects an EchoClientWorker that uses the same head key, data key
 * and heartbeat settings. On connect, the client sends a login packet and then one text packet for
 * each argument after the second. The client prints each echoed text and counts down a
 * CountdownEvent sized to the number of texts. Main waits up to ten seconds for every reply, stops
 * the client, waits for it, then stops the server and returns 0 only if all replies came back.
 */
using System;
using System.Text;
using System.Threading;

namespace CommunicateTool.Example
{
    /// <summary>
    /// 示例服务端会话：应答登录，把每个文本包发回
    /// </summary>
    public class EchoServerWorker : ServerWorker
    {
        protected override int OnCommPacket(CommPacket packet)
        {
            base.OnCommPacket(packet);
            // A login is answered with a login packet carrying the same id. A text is rebuilt
            // through TextPacket, so the reply has id 0 and holds only the auto string read at
            // offset 0.
            if (packet.command == CommPacket.COMMAND_LOGIN)
                SendPacket(new CommPacket(packet.id, CommPacket.COMMAND_LOGIN));
            else if (packet.command == Program.COMMAND_TEXT)
                SendPacket(Program.TextPacket(packet.GetAutoString(0)));
            return 0;
        }
    }

    /// <summary>
    /// 示例客户端：打印发回的每个文本
    /// </summary>
    public class EchoClientWorker : ClientWorker
    {
        /// <summary>
        /// 每收到一个文本减一
        /// </summary>
        public CountdownEvent replies;

        protected override int OnCommPacket(CommPacket packet)
        {
            if (packet.command == Program.COMMAND_TEXT)
            {
                Console.WriteLine(packet.GetAutoString(0));
                // Each text reply signals once. A reply beyond the starting count would make
                // Signal throw, since a CountdownEvent cannot go below zero.
                replies.Signal();
            }
            return 0;
        }
    }

    /// <summary>
    /// 示例程序：启动服务器和客户端，发送参数中的文本并打印发回的文本
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// 示例的文本协议
        /// </summary>
        public const ushort COMMAND_TEXT = 100;

        /// <summary>
        /// 生成文本数据包
        /// </summary>
        public static CommPacket TextPacket(string text)
        {
            // The data is sized exactly to GetAutoStringSize, so the auto string written at offset
            // 0 fills the whole buffer.
            CommPacket packet = new CommPacket(0, COMMAND_TEXT).CreateData((uint)CommPacket.GetAutoStringSize(text));
            packet.SetAutoString(0, text);
            return packet;
        }

        /// <summary>
        /// 用法：host port 文本...
        /// </summary>
        public static int Main(string[] args)
        {
            // Host and port are required and texts are optional. With no texts, the countdown
            // starts at zero and Wait returns true at once.
            if (args.Length < 2)
            {
                Console.WriteLine("用法: host port 文本...");
                return 1;
            }
            byte[] head_key = Encoding.ASCII.GetBytes("example head key");
            byte[] data_key = Encoding.ASCII.GetBytes("example data key of 32 bytes....");

            // The server takes a factory that returns a new EchoServerWorker each time it is
            // called.
            SocketServer server = new SocketServer("示例服务器", () => new EchoServerWorker());
            server.SetHeadKey(head_key);
            server.SetDataKey(data_key);
            server.SetHeartbeatInterval(TimeSpan.TicksPerSecond * 5);
            server.SetHeartbeatTimeout(TimeSpan.TicksPerSecond * 15);
            server.SetLoginTimeout(5000);
            // The server gets the port as a string, while the client below parses it with
            // ushort.Parse, which throws on a non-numeric or out-of-range port.
            server.Start(args[0], args[1]);

            EchoClientWorker client = new EchoClientWorker { replies = new CountdownEvent(args.Length - 2) };
            client.SetHeadKey(head_key);
            client.SetDataKey(data_key);
            client.SetHeartbeatInterval(TimeSpan.TicksPerSecond * 5);
            client.SetHeartbeatTimeout(TimeSpan.TicksPerSecond * 15);
            client.SetServerAddress(args[0], ushort.Parse(args[1]));
            client.connected_handler = worker =>
            {
                // Login goes first, then the texts in argument order.
                worker.SendPacket(new CommPacket(0, CommPacket.COMMAND_LOGIN));
                for (int i = 2; i < args.Length; i++)
                    worker.SendPacket(TextPacket(args[i]));
            };
            client.Start();
            bool all_replied = client.replies.Wait(TimeSpan.FromSeconds(10));
            // The client is stopped and waited for before the server stops.
            client.Stop();
            client.Wait();
            server.Stop();
            return all_replied ? 0 : 1;
        }
    }
}
