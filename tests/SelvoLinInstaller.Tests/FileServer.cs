/*
 * Serves files from a fresh temporary folder over HTTP on the loopback address, so code under test
 * can download from a real URL. The constructor creates the folder, picks a free port, starts the
 * listener and starts a background thread that answers requests until Dispose closes the listener.
 * Add writes files into that folder, and each request path is looked up as a file name there.
 * TempFolder supplies unique empty folders whose paths end in a separator, so callers can append
 * file names with plain concatenation.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZENLAVO.SelvoLin.Tests
{
    /// <summary>
    /// Serves a temp folder over HTTP on 127.0.0.1, the way the download server serves its files.
    /// </summary>
    internal sealed class FileServer : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();

        internal string Folder { get; }
        internal string Url { get; }

        internal FileServer()
        {
            Folder = TempFolder.Create();
            // Binding to port 0 lets the operating system pick a free port; the probe is stopped
            // so the HTTP listener can take that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            Listener.Prefixes.Add(Url);
            Listener.Start();
            // A background thread does not keep the test process alive while Serve is blocked
            // waiting in GetContext.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        internal void Add(string fileName, string content)
        {
            File.WriteAllText(Path.Combine(Folder, fileName), content);
        }

        private void Serve()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives; once Dispose closes the listener
                    // it throws, and returning ends the thread.
                    context = Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // A request for /install7.wim maps to Folder plus install7.wim; a request for the
                // root maps to the folder itself, which File.Exists rejects, so it gets a 404.
                string path = Path.Combine(Folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    byte[] body = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            Listener.Close();
        }
    }

    internal static class TempFolder
    {
        /// <summary>
        /// A new empty folder, its path ending in a separator as the app's DataFolder does.
        /// </summary>
        internal static string Create()
        {
            // Format N gives 32 hex digits with no dashes, so each call yields a distinct folder
            // name.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder + Path.DirectorySeparatorChar;
        }
    }
}
