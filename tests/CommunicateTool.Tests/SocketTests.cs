/*
 * Runs a SocketServer and ClientWorker subclasses over loopback TCP, on a port found free just
 * before each test. EchoWorker answers logins and echoes every other non-heartbeat packet. It
 * records "login", "logout" and "packet <size>" in a queue shared by all sessions, which tests
 * read with a ten-second limit. TestClient queues every received packet and releases a semaphore
 * on each connect and disconnect. The tests cover echoing through two ways of addressing the
 * server, a multi-megabyte packet, login timeout, a head-key mismatch, heartbeat keep-alive, and a
 * packet queued while disconnected.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CommunicateTool.Tests
{
    /// <summary>服务器和客户端通过本机回环套接字的测试</summary>
    public class SocketTests
    {
        const ushort COMMAND_TEXT = 100;
        static readonly byte[] head_key = Encoding.ASCII.GetBytes("0123456789abcdef");
        static readonly byte[] data_key = Encoding.ASCII.GetBytes("0123456789abcdefghijklmn");
        /// <summary>
        /// This limit bounds every blocking take in these tests.
        /// </summary>
        static readonly TimeSpan wait = TimeSpan.FromSeconds(10);

        /// <summary>应答登录，把其他数据包原样发回</summary>
        class EchoWorker : ServerWorker
        {
            /// <summary>服务器事件记录</summary>
            public BlockingCollection<string> events;

            protected override int OnCommPacket(CommPacket packet)
            {
                base.OnCommPacket(packet);
                if (packet.command == CommPacket.COMMAND_LOGIN)
                    SendPacket(new CommPacket(packet.id, CommPacket.COMMAND_LOGIN));
                else if (packet.command != CommPacket.COMMAND_HEARTBEAT)
                {
                    // The event holds the data size. For example, Text("queued") gives "packet 7":
                    // six text bytes plus a one-byte descriptor.
                    events.Add("packet " + packet.size);
                    // The reply keeps the id and command, sets result 0 and copies exactly size
                    // bytes.
                    CommPacket reply = new CommPacket(packet.id, packet.command, 0, packet.size);
                    Array.Copy(packet.data, reply.data, packet.size);
                    SendPacket(reply);
                }
                return 0;
            }
        }

        /// <summary>
        /// Test client that keeps every packet, including heartbeats and login replies, and signals
        /// connects and disconnects.
        /// </summary>
        class TestClient : ClientWorker
        {
            /// <summary>收到的数据包</summary>
            public readonly BlockingCollection<CommPacket> packets = new BlockingCollection<CommPacket>();
            /// <summary>连接信号</summary>
            public readonly SemaphoreSlim connected = new SemaphoreSlim(0);
            /// <summary>断开信号</summary>
            public readonly SemaphoreSlim disconnected = new SemaphoreSlim(0);

            /// <summary>设置密钥和心跳，连接后按需发送登录</summary>
            public TestClient(byte[] key, bool login, long heartbeat_interval = TimeSpan.TicksPerSecond)
            {
                // Only the head key varies between clients, so a mismatched head key can be tested
                // on its own.
                SetHeadKey(key);
                SetDataKey(data_key);
                SetHeartbeatInterval(heartbeat_interval);
                SetHeartbeatTimeout(TimeSpan.TicksPerSecond * 5);
                connected_handler = c =>
                {
                    if (login)
                        c.SendPacket(new CommPacket(0, CommPacket.COMMAND_LOGIN));
                    connected.Release();
                };
                disconnect_handler = c => disconnected.Release();
            }

            protected override int OnCommPacket(CommPacket packet)
            {
                // Heartbeats are queued too, so the heartbeat test can count them.
                packets.Add(packet);
                return 0;
            }

            /// <summary>等待下一个指定命令的数据包</summary>
            public CommPacket Next(ushort command)
            {
                CommPacket packet;
                // Packets of other commands are dropped. Each take waits up to ten seconds, so the
                // timeout fires only after a ten-second gap with no packet of any command.
                while (packets.TryTake(out packet, wait))
                    if (packet.command == command)
                        return packet;
                throw new TimeoutException("未收到命令" + command);
            }
        }

        static int FreePort()
        {
            // Port 0 lets the system choose. The listener is stopped at once so the server can
            // bind the same port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Heartbeat intervals are in ticks. The login timeout is in milliseconds, as the 900 ms
        /// lower bound in the timeout test shows for a value of 1000.
        /// </summary>
        static SocketServer StartServer(int port, BlockingCollection<string> events, long heartbeat_interval = TimeSpan.TicksPerSecond, long login_timeout = 5000)
        {
            SocketServer server = new SocketServer("测试服务器", () =>
            {
                // Every session shares the same events queue, so tests see all sessions' events in
                // arrival order.
                EchoWorker worker = new EchoWorker { events = events };
                worker.login_handler = w => events.Add("login");
                worker.logout_handler = w => events.Add("logout");
                return worker;
            });
            server.SetHeadKey(head_key);
            server.SetDataKey(data_key);
            server.SetHeartbeatInterval(heartbeat_interval);
            server.SetHeartbeatTimeout(TimeSpan.TicksPerSecond * 5);
            server.SetLoginTimeout(login_timeout);
            server.Start("127.0.0.1", port.ToString());
            return server;
        }

        static string Take(BlockingCollection<string> events)
        {
            string value;
            // Fails the test if no event arrives within ten seconds.
            Assert.True(events.TryTake(out value, wait), "服务器没有事件");
            return value;
        }

        static CommPacket Text(string text)
        {
            CommPacket packet = new CommPacket(0, COMMAND_TEXT).CreateData((uint)CommPacket.GetAutoStringSize(text));
            packet.SetAutoString(0, text);
            return packet;
        }

        /// <summary>交换数据包，登录、退出，服务器停止时结束会话</summary>
        [Fact]
        public void ServerAndClientsExchangeLoginLogoutAndStop()
        {
            int port = FreePort();
            BlockingCollection<string> events = new BlockingCollection<string>();
            SocketServer server = StartServer(port, events);
            TestClient by_name = new TestClient(head_key, true);
            by_name.SetServerAddress("127.0.0.1", (ushort)port);
            by_name.Start();
            // Waiting for each login before starting the next client keeps the event order fixed.
            Assert.Equal("login", Take(events));
            TestClient by_endpoint = new TestClient(head_key, true);
            by_endpoint.Start(new IPEndPoint(IPAddress.Loopback, port));
            Assert.Equal("login", Take(events));

            by_name.SendPacket(Text("你好 server"));
            Assert.Equal("你好 server", by_name.Next(COMMAND_TEXT).GetAutoString(0));
            by_endpoint.SendPacket(Text("by endpoint"));
            Assert.Equal("by endpoint", by_endpoint.Next(COMMAND_TEXT).GetAutoString(0));
            // Both echoes have already returned, so both packet events are queued by now.
            Assert.StartsWith("packet", Take(events));
            Assert.StartsWith("packet", Take(events));

            by_name.Stop();
            by_name.Wait();
            // Stopping a client ends its session, and the server logs logout.
            Assert.Equal("logout", Take(events));
            // Stopping the server ends the remaining session on both sides.
            server.Stop();
            Assert.True(by_endpoint.disconnected.Wait(wait));
            Assert.Equal("logout", Take(events));
            by_endpoint.Stop();
            by_endpoint.Wait();
        }

        /// <summary>超过一次读取的大数据包完整往返</summary>
        [Fact]
        public void LargePacketArrivesWhole()
        {
            int port = FreePort();
            SocketServer server = StartServer(port, new BlockingCollection<string>());
            TestClient client = new TestClient(head_key, true);
            client.Start(new IPEndPoint(IPAddress.Loopback, port));
            // 3 MiB plus 3 bytes, filled from a fixed seed so the data repeats between runs.
            byte[] bytes = new byte[3 * 1024 * 1024 + 3];
            new Random(1).NextBytes(bytes);
            CommPacket sent = new CommPacket(0, COMMAND_TEXT, 0, (uint)bytes.Length);
            Array.Copy(bytes, sent.data, bytes.Length);
            client.SendPacket(sent);
            CommPacket received = client.Next(COMMAND_TEXT);
            Assert.Equal((uint)bytes.Length, received.size);
            // Only the first size bytes are compared, since the data buffer may be longer than
            // size.
            Assert.True(bytes.AsSpan().SequenceEqual(received.data.AsSpan(0, bytes.Length)));
            client.Stop();
            client.Wait();
            server.Stop();
        }

        /// <summary>未登录的客户端在登录超时后断开，密钥不同的客户端被断开</summary>
        [Fact]
        public void UnauthenticatedClientsAreDropped()
        {
            int port = FreePort();
            BlockingCollection<string> events = new BlockingCollection<string>();
            // 2-second heartbeats and a 1000 ms login timeout.
            SocketServer server = StartServer(port, events, TimeSpan.TicksPerSecond * 2, 1000);
            TestClient silent = new TestClient(head_key, false, TimeSpan.TicksPerSecond * 2);
            TestClient logged_in = new TestClient(head_key, true, TimeSpan.TicksPerSecond * 2);
            // This head key differs from the server's.
            TestClient wrong_key = new TestClient(Encoding.ASCII.GetBytes("fedcba9876543210"), true);
            DateTime start = DateTime.UtcNow;
            silent.Start(new IPEndPoint(IPAddress.Loopback, port));
            logged_in.Start(new IPEndPoint(IPAddress.Loopback, port));
            wrong_key.Start(new IPEndPoint(IPAddress.Loopback, port));

            Assert.True(wrong_key.disconnected.Wait(wait));
            Assert.True(silent.disconnected.Wait(wait));
            // The silent client is dropped between 0.9 and 5 seconds after start, in line with the
            // 1000 ms login timeout.
            Assert.InRange(DateTime.UtcNow - start, TimeSpan.FromMilliseconds(900), TimeSpan.FromSeconds(5));
            // Only the logged-in client produces a login event.
            Assert.Equal("login", Take(events));
            // The logged-in client must survive another 2.5 seconds, longer than the login
            // timeout.
            Assert.False(logged_in.disconnected.Wait(2500));
            foreach (TestClient client in new[] { silent, logged_in, wrong_key })
            {
                client.Stop();
                client.Wait();
            }
            server.Stop();
        }

        /// <summary>心跳保持连接，心跳时间为0时不发心跳</summary>
        [Fact]
        public void HeartbeatKeepsConnectionAndZeroIntervalCancelsIt()
        {
            // First with 200 ms server heartbeats, then with 0, which sends none.
            foreach (long server_interval in new[] { TimeSpan.TicksPerMillisecond * 200, 0 })
            {
                int port = FreePort();
                SocketServer server = StartServer(port, new BlockingCollection<string>(), server_interval);
                TestClient client = new TestClient(head_key, true, TimeSpan.TicksPerMillisecond * 200);
                // The client's 2-second timeout can only pass if something arrives from the
                // server.
                client.SetHeartbeatTimeout(TimeSpan.TicksPerSecond * 2);
                client.Start(new IPEndPoint(IPAddress.Loopback, port));
                client.Next(CommPacket.COMMAND_LOGIN);
                bool dropped = client.disconnected.Wait(4000);
                int heartbeats = 0;
                foreach (CommPacket packet in client.packets.ToArray())
                    if (packet.command == CommPacket.COMMAND_HEARTBEAT)
                        heartbeats++;
                // With 200 ms heartbeats, about 20 arrive in 4 seconds and the test accepts 5 to
                // 100. With interval 0, none arrive and the client's timeout drops the connection.
                Assert.Equal(server_interval == 0, dropped);
                if (server_interval == 0)
                    Assert.Equal(0, heartbeats);
                else
                    Assert.InRange(heartbeats, 5, 100);
                client.Stop();
                client.Wait();
                server.Stop();
            }
        }

        /// <summary>断线时排队的数据包在重连后发出</summary>
        [Fact]
        public void PacketQueuedWhileDisconnectedIsSentAfterReconnect()
        {
            int port = FreePort();
            BlockingCollection<string> events = new BlockingCollection<string>();
            SocketServer server = StartServer(port, events, TimeSpan.TicksPerSecond, 1500);
            TestClient client = new TestClient(head_key, true);
            // Reconnect attempts every 500 ms after the drop.
            client.SetReconnectTime(500);
            client.Start(new IPEndPoint(IPAddress.Loopback, port));
            Assert.Equal("login", Take(events));
            server.Stop();
            Assert.True(client.disconnected.Wait(wait));
            Assert.Equal("logout", Take(events));
            // Sent while disconnected, so it waits until a connection exists.
            client.SendPacket(Text("queued"));
            Thread.Sleep(1000);
            // The same server object restarts on the same port after a one-second gap.
            server.Start("127.0.0.1", port.ToString());
            // The queued text arrives before the login sent by the connected handler.
            Assert.Equal("packet 7", Take(events));
            Assert.Equal("login", Take(events));
            Assert.Equal("queued", client.Next(COMMAND_TEXT).GetAutoString(0));
            client.Stop();
            client.Wait();
            server.Stop();
        }
    }
}
