/*
 * Runs the server side of one accepted connection. Until a login packet arrives, the receive
 * deadline is a fixed login deadline and no heartbeats are sent. After OnLogin clears that
 * deadline, heartbeats work as on the client. Run passes the socket to CommRun and calls the
 * logout callback after the link ends if a login was seen.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace CommunicateTool
{
    /// <summary>
    /// 用户登录回调定义
    /// </summary>
    /// <param name="server_worker">通讯交互对象</param>
    public delegate void OnClientLogin(ServerWorker server_worker);

    /// <summary>
    /// 用户退出回调定义
    /// </summary>
    /// <param name="server_worker">通讯交互对象</param>
    public delegate void OnClientLogout(ServerWorker server_worker);

    /// <summary>
    /// 服务器
    /// </summary>
    public abstract class ServerWorker : CommWorker
    {
        #region 设置回调函数
        /// <summary>
        /// 登录回调
        /// </summary>
        public OnClientLogin login_handler;
        /// <summary>
        /// 退出回调
        /// </summary>
        public OnClientLogout logout_handler;
        #endregion

        /// <summary>
        /// 登录超时
        /// </summary>
        protected DateTime? login_timeout;
        /// <summary>
        /// 是否已经登录
        /// </summary>
        protected bool has_login;

        public ServerWorker()
        {
            // Start appends the remote address to this base name.
            peer_name = "客户端";
        }

        public void SetLoginTimeout(long timeout)
        {
            // This value is in milliseconds, unlike the heartbeat values, which are in ticks. The
            // deadline is absolute and starts counting now, so call this just before Start. A
            // value of 0 means no login is required.
            login_timeout = timeout == 0 ? null : DateTime.UtcNow.AddTicks(timeout * TimeSpan.TicksPerMillisecond);
        }

        public void Start(Socket socket)
        {
            // The addresses are read on the calling thread before the worker thread starts.
            this.local_address = (socket.LocalEndPoint as IPEndPoint).Address;
            this.remote_address = (socket.RemoteEndPoint as IPEndPoint).Address;
            peer_name = peer_name + this.remote_address;
            base.Start(socket);
        }

        protected override DateTime GetSendTimeout()
        {
            // No heartbeats are sent while a login is still pending.
            return login_timeout.HasValue || heartbeat_interval == 0 ? DateTime.MaxValue : DateTime.UtcNow.AddTicks(heartbeat_interval);
        }

        protected override DateTime GetRecvTimeout()
        {
            // While the login is pending, every packet returns the same fixed deadline, so only a
            // login extends it. Once OnLogin clears login_timeout, the renewal made after that
            // packet already uses heartbeat_timeout.
            return login_timeout.HasValue ? login_timeout.Value : DateTime.UtcNow.AddTicks(heartbeat_timeout);
        }

        protected override bool OnSendTimeout()
        {
            SendPacket(new CommPacket(0, CommPacket.COMMAND_HEARTBEAT));
            return true;
        }

        protected override bool OnRecvTimeout()
        {
            LogInstance.Log.E(peer_name + (login_timeout.HasValue ? "登录超时" : "心跳超时"));
            return false;
        }

        protected override void Run(object o)
        {
            Socket socket = o as Socket;
            // Without a socket, the method returns before calling the start or stop handlers, so
            // SocketServer never registers this worker.
            if (socket == null)
                return;

            LogInstance.Log.I(peer_name + "连接");
            this.comm_start_handler?.Invoke(this);

            try
            {
                CommRun(socket);
            }
            catch (Exception ex)
            {
                LogInstance.Log.E("服务器通讯错误。" + ex.Message + "\n" + ex.StackTrace);
            }
            // The logout callback is paired with a successful login only.
            if (has_login)
                OnLogout();

            this.comm_stop_handler?.Invoke(this);
            LogInstance.Log.I(peer_name + "断开");
        }

        protected virtual void OnLogin()
        {
            login_timeout = null;
            has_login = true;
            login_handler?.Invoke(this);
        }

        protected virtual void OnLogout()
        {
            logout_handler?.Invoke(this);
        }

        protected override int OnCommPacket(CommPacket packet)
        {
            // Every login packet calls OnLogin again. Returning 0 keeps the receive loop going.
            if (packet.command == CommPacket.COMMAND_LOGIN)
                OnLogin();
            return 0;
        }
    }
}
