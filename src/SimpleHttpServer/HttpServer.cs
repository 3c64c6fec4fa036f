using SimpleHttpServer.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SimpleHttpServer
{
    /// <summary>
    /// Basic Http Server class
    /// </summary>
    public class HttpServer
    {
        private int Port;
        private TcpListener Listener;
        private bool IsActive = true;
        private Exception Error;

        private HttpProcessor Processor;

        /// <summary>
        /// Construct server with given port.
        /// </summary>
        /// <param name="port">Port of the server.</param>
        /// <param name="routes">Routes of the server.</param>
        public HttpServer(int port, List<Route> routes)
        {
            Port = port;
            Processor = new HttpProcessor();
            // Add routes to processor
            foreach (var route in routes) {
                Processor.AddRoute(route);
            }
        }

        /// <summary>
        /// Listens to port
        /// </summary>
        public void Listen ()
		{
			try {
                // Setup a new TCP/IP listener on (ANY ADDRESS); with the specified port
                Listener = new TcpListener(IPAddress.Any, this.Port);
                // Start listening for connections
                Listener.Start();
                // The flag is checked only between accepts. Abort ends the blocking accept by
                // stopping the listener, which makes it throw.
                while (IsActive) {
                    // Accept an incoming Tcp connection
                    TcpClient s = Listener.AcceptTcpClient();
                    // Start a thread for processing the response from the server to the connected client
                    Thread thread = new Thread(() => Processor.HandleClient(s));
                    // Client threads are not tracked, so Abort does not wait for requests that are
                    // still running.
                    thread.Start();
                    // Sleep the main thread to avoid unnecessary overhead
                    Thread.Sleep(1);
                }
			} catch (Exception e) {
                // Abort ends the loop this way too; any other failure is handed on by Abort
                if (IsActive) Error = e;
			}
		}

        /// <summary>
        /// Stop listening on port, throwing what made listening fail.
        /// </summary>
        public void Abort ()
        {
            IsActive = false;
            Listener.Stop();
            // Error is set only when Listen failed while still active, so an ordinary stop never
            // throws here.
            if (Error != null) throw Error;
        }
    }
}
