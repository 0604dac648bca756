/*
 * Listens on a TCP port and accepts connections one after another through a BeginAccept chain.
 * Each accepted socket gets a new ServerWorker from the creator delegate, configured with the
 * stored keys and the heartbeat and login settings. Workers enter worker_list through the start
 * callback on their own thread and leave it through the stop callback. Stop closes the listener,
 * then signals every worker and waits for each to finish.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace CommunicateTool
{
    /// <summary>
    /// Called once per accepted connection, on the accept callback thread.
    /// </summary>
    public delegate ServerWorker ServerWorkerCreator();

    /// <summary>
    /// 服务器类
    /// </summary>
    public class SocketServer
    {
        private readonly string server_name;
        private readonly ServerWorkerCreator server_worker_creator;
        private Socket server_socket;

        /// <summary>
        /// Heartbeat values are passed through unchanged, in ticks, as the workers expect.
        /// </summary>
        private long heartbeat_interval;
        private long heartbeat_timeout;

        /// <summary>
        /// In milliseconds, as ServerWorker.SetLoginTimeout converts it; 0 disables the login
        /// deadline.
        /// </summary>
        private long login_timeout;

        private byte[] key_head;
        private byte[] key_data;

        /// <summary>
        /// Guarded by locking on itself, because workers add and remove themselves from their own
        /// threads.
        /// </summary>
        private readonly HashSet<ServerWorker> worker_list = new HashSet<ServerWorker>();

        public SocketServer(string name, ServerWorkerCreator creator)
        {
            server_name = name;
            server_worker_creator = creator;
        }

        public void SetHeadKey(byte[] key)
        {
            key_head = key;
        }

        public void SetDataKey(byte[] key)
        {
            key_data = key;
        }

        public void SetHeartbeatInterval(long time)
        {
            heartbeat_interval = time;
        }

        public void SetHeartbeatTimeout(long timeout)
        {
            heartbeat_timeout = timeout;
        }

        public void SetLoginTimeout(long timeout)
        {
            login_timeout = timeout;
        }

        public void Start(string ip, string port)
        {
            LogInstance.Log.I("启动" + server_name);
            // An empty ip listens on every IPv4 interface. The port string must parse as a ushort,
            // or Parse throws.
            IPAddress address = string.IsNullOrEmpty(ip) ? IPAddress.Any : IPAddress.Parse(ip);
            server_socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            server_socket.Bind(new IPEndPoint(address, ushort.Parse(port)));
            server_socket.Listen(1000);
            // The listening socket is passed as state so that AcceptConnect can finish the accept
            // and start the next one.
            server_socket.BeginAccept(this.OnConnect, server_socket);
            LogInstance.Log.I("启动" + server_name + "成功");
        }

        public void Stop()
        {
            LogInstance.Log.I("停止" + server_name);
            if (server_socket != null)
                server_socket.Close();
            List<ServerWorker> workers;
            lock (worker_list)
            {
                // A copy is taken because workers remove themselves under the same lock while they
                // stop.
                workers = new List<ServerWorker>(worker_list);
            }
            foreach (ServerWorker worker in workers)
            {
                // All workers are signalled before any is joined, so they shut down at the same
                // time rather than one after another.
                worker.Stop();
            }
            foreach (ServerWorker worker in workers)
            {
                worker.Wait();
            }

            LogInstance.Log.I("停止" + server_name + "成功");
        }

        /// <summary>
        /// 接受连接处理
        /// </summary>
        protected Socket AcceptConnect(AsyncCallback accept_callback, IAsyncResult ira)
        {
            Socket listen_socket = ira.AsyncState as Socket;
            // Also returns null once the listener is no longer bound.
            if (listen_socket == null || !listen_socket.IsBound)
                return null;
            Socket client_socket = null;
            try
            {
                client_socket = listen_socket.EndAccept(ira);
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
            catch (Exception ex)
            {
                // client_socket stays null here, but the next accept below is still started.
                LogInstance.Log.E(server_name + "结束接收客户端连接失败。" + ex.Message + "\r\n" + ex.StackTrace);
            }
            try
            {
                // The next accept is started before the new client is set up, so further
                // connections can be accepted meanwhile.
                listen_socket.BeginAccept(accept_callback, listen_socket);
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
            catch (Exception ex)
            {
                LogInstance.Log.E(server_name + "重新接收客户端连接失败。" + ex.Message + "\r\n" + ex.StackTrace);
            }
            return client_socket;
        }

        /// <summary>
        /// 收到客户端连接回调函数
        /// </summary>
        public void OnConnect(IAsyncResult ira)
        {
            Socket client_socket = AcceptConnect(this.OnConnect, ira);
            if (client_socket == null)
                return;

            ServerWorker worker = server_worker_creator();
            // The worker joins the list only when its thread runs OnCommStart, so a worker that
            // never starts is never tracked.
            worker.comm_start_handler += OnCommStart;
            worker.comm_stop_handler += OnCommStop;
            worker.SetHeadKey(key_head);
            worker.SetDataKey(key_data);

            worker.SetHeartbeatInterval(heartbeat_interval);
            worker.SetHeartbeatTimeout(heartbeat_timeout);

            // The login deadline is computed here, just before the worker starts.
            worker.SetLoginTimeout(login_timeout);
            worker.Start(client_socket);
        }

        public void OnCommStart(CommWorker worker)
        {
            lock (worker_list)
            {
                // Runs on the worker's thread at the start of its Run.
                worker_list.Add(worker as ServerWorker);
            }
        }
        public void OnCommStop(CommWorker worker)
        {
            lock (worker_list)
            {
                worker_list.Remove(worker as ServerWorker);
            }
        }
    }
}
