/*
 * Provides the shared engine for one TCP connection. The engine runs on its own background thread,
 * and subclasses supply Run, the deadlines, timeout handling and packet handling. Start launches
 * the thread; Run obtains a socket and calls CommRun. CommRun waits on three events — exit, send
 * and receive — with a timeout set to the nearer deadline. Asynchronous socket operations only
 * signal those events through SocketCompleted, so all packet work happens on the worker thread.
 * HandleRecv reads a header and then its body, and HandleSend sends queued packets the same way,
 * while other threads add packets through SendPacket under the send_list lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;

namespace CommunicateTool
{
    /// <summary>
    /// 服务器连接回调定义
    /// </summary>
    /// <param name="worker">通讯交互对象</param>
    public delegate void OnCommStart(CommWorker worker);

    /// <summary>
    /// 服务器断开回调定义
    /// </summary>
    /// <param name="worker">通讯交互对象</param>
    public delegate void OnCommStop(CommWorker worker);

    public abstract class CommWorker
    {
        #region 加密连接类
        /// <summary>
        /// A single shared instance, used only to create the transforms in SetHeadKey and
        /// SetDataKey.
        /// </summary>
        private static readonly AesManaged aes = new AesManaged();
        /// <summary>
        /// Passed as the IV together with every key in SetHeadKey and SetDataKey.
        /// </summary>
        private static readonly byte[] iv = new byte[]{0xa6, 0xae, 0xea, 0xd3, 0x93, 0x9a, 0xfc, 0x25, 0x5e, 0xcc, 0x83, 0x1b, 0xb7, 0x3f, 0x54, 0xf4};
        #endregion

        #region 设置回调函数
        /// <summary>
        /// 通讯连接开始时回调函数
        /// </summary>
        public OnCommStart comm_start_handler;
        /// <summary>
        /// 通讯连接结束时回调函数
        /// </summary>
        public OnCommStop comm_stop_handler;
        #endregion

        /// <summary>
        /// 等待对象列表
        /// </summary>
        private readonly WaitHandle[] handles;

        public CommWorker()
        {
            // The order matters: WaitAny returns these indexes, which CommRun's switch reads as 0
            // exit, 1 send and 2 receive. When several are signalled, WaitAny returns the lowest
            // index, so exit wins.
            handles = new WaitHandle[] { exit_event, send_event, recv_event };
        }

        #region 连接参数
        /// <summary>
        /// 本地地址
        /// </summary>
        protected IPAddress local_address;
        /// <summary>
        /// 远程地址
        /// </summary>
        protected IPAddress remote_address;

        /// <summary>
        /// 对端名称
        /// </summary>
        protected string peer_name;

        /// <summary>
        /// 线程对象
        /// </summary>
        protected Thread thread;

        /// <summary>
        /// 数据头加密对象
        /// </summary>
        protected ICryptoTransform head_encryptor;
        /// <summary>
        /// 数据头解密对象
        /// </summary>
        protected ICryptoTransform head_decryptor;
        /// <summary>
        /// 数据内容加密对象
        /// </summary>
        protected ICryptoTransform data_encryptor;
        /// <summary>
        /// 数据内容解密对象
        /// </summary>
        protected ICryptoTransform data_decryptor;

        /// <summary>
        /// 心跳时间，0为取消心跳
        /// </summary>
        protected long heartbeat_interval;
        /// <summary>
        /// 心跳超时时间
        /// </summary>
        protected long heartbeat_timeout;

        /// <summary>
        /// 设置数据头加密密钥
        /// </summary>
        public void SetHeadKey(byte[] key)
        {
            // The header and the body can use different keys. Leaving a pair unset leaves that
            // part unencrypted, because CommPacket skips a null transform.
            head_encryptor = aes.CreateEncryptor(key, iv);
            head_decryptor = aes.CreateDecryptor(key, iv);
        }
        /// <summary>
        /// 设置数据加密密钥
        /// </summary>
        public void SetDataKey(byte[] key)
        {
            data_encryptor = aes.CreateEncryptor(key, iv);
            data_decryptor = aes.CreateDecryptor(key, iv);
        }

        /// <summary>
        /// 设置心跳时间
        /// </summary>
        /// <param name="time">心跳时间，0为取消心跳</param>
        public void SetHeartbeatInterval(long time)
        {
            // Like the timeout below, this is in ticks, because the subclasses add it with
            // AddTicks.
            heartbeat_interval = time;
        }
        /// <summary>
        /// 设置心跳超时时间
        /// </summary>
        public void SetHeartbeatTimeout(long timeout)
        {
            heartbeat_timeout = timeout;
        }
        #endregion

        /// <summary>
        /// 开始交互
        /// </summary>
        public void Start(object o)
        {
            // WaitOne(0) on the auto-reset events takes away any signal left over from an earlier
            // run. exit_event is manual-reset, so it must be cleared explicitly or the new thread
            // would exit at once.
            send_packet = null;
            recv_packet = null;
            send_event.WaitOne(0);
            recv_event.WaitOne(0);
            exit_event.Reset();
            thread = new Thread(Run);
            // As a background thread, it does not keep the process alive.
            thread.IsBackground = true;
            thread.Start(o);
        }

        /// <summary>
        /// 通讯线程
        /// </summary>
        protected abstract void Run(object o);

        /// <summary>
        /// 下线通讯
        /// </summary>
        public void Stop()
        {
            // exit_event stays set, so the CommRun wait, ClientWorker's reconnect wait and IsRun
            // all see it.
            exit_event.Set();
        }
        public void Wait()
        {
            Thread t = thread;
            if (t != null)
            {
                // Join blocks until Run returns; call it after Stop, or it may wait for the
                // connection to end on its own.
                t.Join();
                thread = null;
            }
        }
        /// <summary>
        /// 判断是否正在运行
        /// </summary>
        public bool IsRun()
        {
            // WaitOne(0) on a manual-reset event does not clear it, so this check has no side
            // effect.
            return !exit_event.WaitOne(0);
        }

        /// <summary>
        /// 发送消息包
        /// </summary>
        public void SendPacket(CommPacket packet)
        {
            lock (send_list)
            {
                // A signal is needed only when the sender is idle. If a packet is in flight, its
                // completion will signal send_event and HandleSend will take the next item from
                // the queue.
                if (send_list.Count == 0 && send_packet == null)
                    send_event.Set();
                send_list.AddLast(packet);
            }
        }

        /// <summary>
        /// 重置通讯
        /// </summary>
        protected void Reset()
        {
            // Same cleanup as Start without starting a thread; ClientWorker calls it before each
            // reconnect.
            send_packet = null;
            recv_packet = null;
            send_event.WaitOne(0);
            recv_event.WaitOne(0);
        }

        /// <summary>
        /// 收发数据线程函数
        /// </summary>
        /// <param name="socket">通讯套接字</param>
        public virtual void CommRun(Socket socket)
        {
            // Both buffers are header-sized. Body buffers are swapped in and out of the same event
            // args objects by HandleRecv and HandleSend.
            byte[] recv_buffer = new byte[CommPacket.PACKET_HEAD_SIZE];
            byte[] send_buffer = new byte[CommPacket.PACKET_HEAD_SIZE];
            SocketAsyncEventArgs recv_args = new SocketAsyncEventArgs();
            // The UserToken is how SocketCompleted knows which event to set.
            recv_args.UserToken = recv_event;
            recv_args.Completed += SocketCompleted;
            SocketAsyncEventArgs send_args = new SocketAsyncEventArgs();
            send_args.UserToken = send_event;
            send_args.Completed += SocketCompleted;
            DateTime now;
            bool is_run = true;
            send_timeout = GetSendTimeout();
            recv_timeout = GetRecvTimeout();
            try
            {
                send_args.SetBuffer(send_buffer, 0, send_buffer.Length);
                recv_args.SetBuffer(recv_buffer, 0, recv_buffer.Length);
                // When ReceiveAsync returns false, the operation finished synchronously and
                // Completed is not raised, so the handler is called directly to set the event. The
                // same pattern follows every async call here.
                if (!socket.ReceiveAsync(recv_args))
                    SocketCompleted(socket, recv_args);
                lock (send_list)
                {
                    // Packets may have been queued before this connection, for example while a
                    // client was reconnecting. Their SendPacket calls may not have signalled, so
                    // sending is started here.
                    if (send_list.Count > 0)
                        send_event.Set();
                }
                while (is_run)
                {
                    // Computes the milliseconds until the nearer deadline, with a floor of 0 so
                    // that an overdue deadline gives an immediate timeout.
                    long time_out = Math.Min(send_timeout.Ticks, recv_timeout.Ticks) - DateTime.UtcNow.Ticks;
                    int n = WaitHandle.WaitAny(handles, Math.Max((int)(time_out / TimeSpan.TicksPerMillisecond), 0));
                    switch (n)
                    {
                    case WaitHandle.WaitTimeout:
                        now = DateTime.UtcNow;
                        // The receive deadline is checked first. If its handler returns false, the
                        // send check is skipped.
                        if (recv_timeout < now)
                            is_run = OnRecvTimeout();
                        if (is_run && send_timeout < now)
                            is_run = OnSendTimeout();
                        break;
                    case 0: // 退出异步处理
                        is_run = false;
                        break;
                    case 1: // 发送数据
                        is_run = HandleSend(socket, send_args, send_buffer);
                        break;
                    case 2: // 接收数据
                        switch (HandleRecv(socket, recv_args, recv_buffer))
                        {
                        case 0:
                            break;
                        // Queued packets are flushed before closing, with the send_list lock held,
                        // so SendPacket calls from other threads wait until the flush ends. Only
                        // exit and send signals are handled while flushing.
                        case 1: // 未知包头，发送完收到的数据包，退出通讯
                            lock (send_list)
                            {
                                while (is_run && (send_packet != null || send_list.Count > 0))
                                {
                                    switch (WaitHandle.WaitAny(handles))
                                    {
                                    case 0:
                                        is_run = false;
                                        break;
                                    case 1:
                                        is_run = HandleSend(socket, send_args, send_buffer);
                                        break;
                                    }
                                }
                            }
                            is_run = false;
                            break;
                        // A return of 2, or any other nonzero value from OnCommPacket, closes the
                        // connection without flushing.
                        default:
                            is_run = false;
                            break;
                        }
                        break;
                    }
                }
            }
            finally
            {
                // The socket is disposed on every exit, including exceptions, which then reach
                // Run.
                if (socket != null)
                    socket.Dispose();
            }
        }

        /// <summary>
        /// Returns 0 to continue. A return of 1 means a checksum failure or OnCommPacket's own
        /// value, and 2 means the peer closed the connection or a socket error occurred.
        /// </summary>
        private int HandleRecv(Socket socket, SocketAsyncEventArgs e, byte[] head_buffer)
        {
            if (e.SocketError == SocketError.Success && e.BytesTransferred > 0)
            {
                // Partial reads continue in the same buffer. For example, a 48-byte header
                // arriving as 30 bytes then 18 first sets the window to offset 30, length 18; the
                // second completion reaches 48 and falls through.
                if (e.Offset + e.BytesTransferred < e.Buffer.Length) // 缓冲区未收满，继续接收剩余数据
                {
                    e.SetBuffer(e.Offset + e.BytesTransferred, e.Buffer.Length - e.Offset - e.BytesTransferred);
                    if (!socket.ReceiveAsync(e))
                        SocketCompleted(socket, e);
                    return 0;
                }
                e.SetBuffer(0, e.Buffer.Length);
                // Which buffer just filled shows the phase: the header buffer or a body buffer.
                if (e.Buffer == head_buffer)
                {
                    recv_packet = new CommPacket();
                    if (recv_packet.ParseHead(head_buffer, head_decryptor) != 0)
                    {
                        LogInstance.Log.E(peer_name + "数据包头校验失败");
                        recv_packet = null;
                        return 1;
                    }
                    // A packet with a body switches the args to the body buffer and returns;
                    // dispatch happens when that buffer is full. A packet without a body falls
                    // through, with the header buffer still in place.
                    if (recv_packet.data != null)
                    {
                        e.SetBuffer(recv_packet.data, 0, recv_packet.data.Length);
                        if (!socket.ReceiveAsync(e))
                            SocketCompleted(socket, e);
                        return 0;
                    }
                }
                else
                {
                    // A body has just completed; the header buffer is restored so the next receive
                    // reads a new header.
                    e.SetBuffer(head_buffer, 0, head_buffer.Length);
                }
                if (recv_packet.data != null && recv_packet.ParseData(data_decryptor) != 0)
                {
                    LogInstance.Log.E(peer_name + "数据正文校验失败");
                    recv_packet = null;
                    return 1;
                }
                int ret = OnCommPacket(recv_packet);
                // The receive deadline is renewed after every complete packet, so any packet
                // counts as a sign of life, not only heartbeats.
                recv_timeout = GetRecvTimeout();
                // The next receive starts only when the handler returns 0; any other value ends
                // the connection through CommRun.
                if (ret == 0)
                {
                    recv_packet = null;
                    if (!socket.ReceiveAsync(e))
                        SocketCompleted(socket, e);
                }
                return ret;
            }
            else if (e.BytesTransferred == 0)
            {
                LogInstance.Log.I(peer_name + "关闭连接");
                recv_packet = null;
                return 2;
            }
            else
            {
                LogInstance.Log.E(peer_name + "接收数据故障：" + e.SocketError);
                recv_packet = null;
                return 2;
            }
        }

        private bool HandleSend(Socket socket, SocketAsyncEventArgs e, byte[] head_buffer)
        {
            // A non-null send_packet means this signal is a completion of that packet's header or
            // body.
            if (send_packet != null)
            {
                if (e.SocketError == SocketError.Success)
                {
                    if (e.Buffer == head_buffer)
                    {
                        // After the header, a body is sent next if the packet has one. A packet
                        // without a body is finished, and the header buffer is already in place.
                        if (send_packet.data != null)
                        {
                            e.SetBuffer(send_packet.data, 0, send_packet.data.Length);
                            if (!socket.SendAsync(e))
                                SocketCompleted(socket, e);
                            return true;
                        }
                    }
                    else
                    {
                        e.SetBuffer(head_buffer, 0, head_buffer.Length);
                    }
                }
                else
                {
                    LogInstance.Log.E(peer_name + "发送数据故障：" + e.SocketError);
                    return false;
                }
            }
            lock (send_list)
            {
                if (send_list.Count > 0)
                {
                    send_packet = send_list.First.Value;
                    send_list.RemoveFirst();
                }
                else
                {
                    send_packet = null;
                }
            }
            if (send_packet == null)
            {
                // The sender is idle, so the heartbeat deadline is armed.
                send_timeout = GetSendTimeout();
            }
            else
            {
                // No heartbeat is needed while a packet is going out.
                send_timeout = DateTime.MaxValue;
                // StoreData runs first because it computes crcdata, which StoreHead then writes
                // into the header.
                send_packet.StoreData(data_encryptor);
                send_packet.StoreHead(head_buffer, head_encryptor);
                if (!socket.SendAsync(e))
                    SocketCompleted(socket, e);
            }
            return true;
        }

        /// <summary>
        /// 待发送数据包队列
        /// </summary>
        protected readonly LinkedList<CommPacket> send_list = new LinkedList<CommPacket>();
        /// <summary>
        /// 下线事件
        /// </summary>
        protected readonly EventWaitHandle exit_event = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// 发送信号
        /// </summary>
        private readonly EventWaitHandle send_event = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Auto-reset, like send_event, so each completion is consumed by exactly one WaitAny.
        /// </summary>
        private readonly EventWaitHandle recv_event = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// The packet whose header or body is being sent, or null when the sender is idle; only the
        /// worker thread changes it.
        /// </summary>
        private CommPacket send_packet;
        /// <summary>
        /// The packet whose body is still being received; it is null between packets.
        /// </summary>
        private CommPacket recv_packet;

        /// <summary>
        /// Absolute UTC deadlines. DateTime.MaxValue means no deadline.
        /// </summary>
        private DateTime send_timeout;
        private DateTime recv_timeout;

        protected abstract DateTime GetRecvTimeout();
        protected abstract DateTime GetSendTimeout();

        /// <summary>
        /// 收到协议数据包时的处理
        /// </summary>
        /// <returns>接收数据包处理结果，0正常，其他异常</returns>
        protected abstract int OnCommPacket(CommPacket packet);

        /// <summary>
        /// 发生接收数据超时处理
        /// </summary>
        /// <returns>处理正常返回true，否则返回false</returns>
        protected abstract bool OnRecvTimeout();

        /// <summary>
        /// 发生发送数据超时处理
        /// </summary>
        /// <returns>处理正常返回true，否则返回false</returns>
        protected abstract bool OnSendTimeout();

        /// <summary>
        /// Runs on an I/O completion thread or inline, and only sets the event, so the worker
        /// thread does all buffer and packet handling.
        /// </summary>
        private void SocketCompleted(object sender, SocketAsyncEventArgs e)
        {
            (e.UserToken as EventWaitHandle)?.Set();
        }
    }
}
