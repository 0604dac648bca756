/*
 * Runs the client side of one connection on the worker thread. Start either resolves the
 * configured host name or uses a given endpoint, connects, and hands the socket to the shared
 * CommRun loop. While the link is idle it queues a heartbeat packet every heartbeat_interval
 * ticks, and it drops the link if no packet arrives within heartbeat_timeout ticks. After a
 * disconnect it waits reconnect_time milliseconds and tries again, until Stop sets exit_event or
 * reconnect_time is 0. SetReconnectTime resets peer_name, so call it before Start.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace CommunicateTool
{
    /// <summary>
    /// 成功连接到服务器回调定义
    /// </summary>
    /// <param name="client">通讯交互对象</param>
    public delegate void OnConnectToServer(CommWorker client);

    /// <summary>
    /// 从服务器断开回调定义
    /// </summary>
    /// <param name="client">通讯交互对象</param>
    public delegate void OnDisconnectFromServer(CommWorker client);

    /// <summary>
    /// 客户端
    /// </summary>
    public class ClientWorker : CommWorker
    {
        #region 连接参数
        /// <summary>
        /// 通讯服务器地址
        /// </summary>
        protected string server_addr;
        /// <summary>
        /// 通讯服务器端口
        /// </summary>
        protected ushort server_port;
        /// <summary>
        /// 断线重连时间，0为不重连
        /// </summary>
        protected int reconnect_time;
        #endregion

        #region 设置回调函数
        /// <summary>
        /// 连接到服务器回调
        /// </summary>
        public OnConnectToServer connected_handler;
        /// <summary>
        /// 从服务器断开回调
        /// </summary>
        public OnDisconnectFromServer disconnect_handler;
        #endregion

        /// <summary>
        /// 设置重连接时间
        /// </summary>
        public void SetReconnectTime(int time)
        {
            // Start appends the address to this base name, so calling Start again without this
            // call appends a second address.
            peer_name = "服务器";
            // Milliseconds, because Run passes it to exit_event.WaitOne(int) between attempts; 0
            // makes Run try only once.
            reconnect_time = time;
        }

        /// <summary>
        /// 设置要连接的通讯服务器地址
        /// </summary>
        public void SetServerAddress(string server_addr, ushort server_port)
        {
            this.server_addr = server_addr;
            this.server_port = server_port;
        }

        /// <summary>
        /// 连接服务器
        /// </summary>
        public void Start()
        {
            if (this.server_addr != null)
                peer_name = peer_name + "[" + server_addr + "]:" + server_port;
            // A null argument tells Run to resolve server_addr with DNS on every connection
            // attempt.
            base.Start(null);
        }

        /// <summary>
        /// Run uses this endpoint directly and skips DNS; peer_name gets the endpoint text
        /// appended.
        /// </summary>
        public void Start(IPEndPoint server_addr)
        {
            if (server_addr != null)
                peer_name = peer_name + server_addr;
            base.Start(server_addr);
        }

        protected override DateTime GetSendTimeout()
        {
            // Heartbeat values are in ticks, since AddTicks is used: 5 seconds is 50,000,000. A
            // value of 0 means no send deadline, so no heartbeat is ever queued.
            return heartbeat_interval == 0 ? DateTime.MaxValue : DateTime.UtcNow.AddTicks(heartbeat_interval);
        }

        protected override DateTime GetRecvTimeout()
        {
            return DateTime.UtcNow.AddTicks(heartbeat_timeout);
        }

        protected override bool OnSendTimeout()
        {
            // An id of 0 makes the packet take the next id from GenerateId.
            SendPacket(new CommPacket(0, CommPacket.COMMAND_HEARTBEAT));
            return true;
        }

        protected override bool OnRecvTimeout()
        {
            LogInstance.Log.E(peer_name + "心跳超时");
            // Returning false ends CommRun, which leads to OnDisconnected and then the reconnect
            // wait.
            return false;
        }

        protected override void Run(object o)
        {
            // The start and stop handlers run once per Run, not once per reconnect.
            comm_start_handler?.Invoke(this);
            // Starts as true so that the first failed attempt is logged. Later failures are logged
            // only if the attempt before them had connected. For example, if the server stays
            // down, attempt 1 is logged and sets connected to false, and attempts 2 and later stay
            // silent.
            bool connected = true;
            do
            {
                bool is_connected = false;
                // Clears the packets that were in flight on the previous connection. send_list is
                // kept, so packets queued while the link was down are sent after the reconnect.
                Reset();
                try
                {
                    IPEndPoint endpoint;
                    if (o == null)
                    {
                        IPAddress[] addresses = Dns.GetHostAddresses(server_addr);
                        if (addresses == null || addresses.Length == 0)
                            throw new ApplicationException("解析服务器地址" + server_addr + "失败");
                        // Only the first resolved address is tried. An IPv4-mapped IPv6 address is
                        // turned into plain IPv4 so the socket is created with the IPv4 family.
                        if (addresses[0].IsIPv4MappedToIPv6)
                            addresses[0] = addresses[0].MapToIPv4();
                        endpoint = new IPEndPoint(addresses[0], server_port);
                    }
                    else
                    {
                        endpoint = o as IPEndPoint;
                    }

                    Socket socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    socket.Connect(endpoint);

                    LogInstance.Log.I("连接到" + peer_name);
                    connected = true;
                    is_connected = true;
                    // The addresses are set before OnConnected so the connected handlers can read
                    // them, and they are set back to null after the link ends.
                    local_address = (socket.LocalEndPoint as IPEndPoint).Address;
                    remote_address = (socket.RemoteEndPoint as IPEndPoint).Address;
                    OnConnected();
                    // Blocks until the link ends. CommRun disposes the socket on every exit path.
                    CommRun(socket);
                }
                catch (Exception ex)
                {
                    if (is_connected || connected)
                        LogInstance.Log.E("客户端通讯错误. " + ex.Message + "\n" + ex.StackTrace);
                }
                // The disconnect callback runs only when the connect succeeded, even if CommRun
                // then threw.
                if (is_connected)
                    OnDisconnected();
                connected = is_connected;

                local_address = null;
                remote_address = null;
            } while (reconnect_time != 0 && !exit_event.WaitOne(reconnect_time));
            comm_stop_handler?.Invoke(this);
        }

        protected virtual void OnConnected()
        {
            connected_handler?.Invoke(this);
        }

        protected virtual void OnDisconnected()
        {
            disconnect_handler?.Invoke(this);
        }

        protected override int OnCommPacket(CommPacket packet)
        {
            // Returning 0 accepts each packet and keeps the receive loop going; subclasses
            // override this to handle commands.
            return 0;
        }
    }
}
