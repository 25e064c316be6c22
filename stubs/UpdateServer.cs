// Stand-in for the keyboard's firmware update server: an HttpListener on 127.0.0.1 that serves the update metadata
// of one keyboard ({vid}_{pid}.json, the ids in decimal) and the update package, a zip that holds the stand-in updater.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class UpdateServer : IDisposable
    {
        // The stand-in updater: it prints its progress in percent, one number a line, and exits with 0.
        private const string Updater = "#!/bin/sh\necho \"updating the $1 keyboard at $2\"\nfor progress in 25 50 75 100; do echo $progress; done\nexit 0\n";

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        public string BaseAddress { get; }

        // The metadata names packageName; the server holds only update.zip, with the updater in it or not.
        public UpdateServer(ushort vendorId, ushort productId, string version, bool packageHoldsUpdater = true, string packageName = "update.zip")
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseAddress = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            _files[vendorId + "_" + productId + ".json"] = Encoding.UTF8.GetBytes("{ \"Version\": \"" + version + "\", \"BaseURL\": \"" + BaseAddress + "\", \"File\": \"" + packageName + "\" }");
            using (MemoryStream package = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(package, ZipArchiveMode.Create))
                {
                    ZipArchiveEntry entry = archive.CreateEntry(packageHoldsUpdater ? "updater.exe" : "readme.txt");
                    entry.ExternalAttributes = unchecked((int)(0x81EDu << 16)); // a regular file, rwxr-xr-x
                    using (StreamWriter writer = new StreamWriter(entry.Open()))
                    {
                        writer.Write(packageHoldsUpdater ? Updater : "no updater here\n");
                    }
                }
                _files["update.zip"] = package.ToArray();
            }

            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            new Thread(serve) { IsBackground = true, Name = "Update server" }.Start();
            Console.WriteLine("update server: serves version " + version + " at " + BaseAddress);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    string name = context.Request.Url.AbsolutePath.TrimStart('/');
                    if (_files.TryGetValue(name, out byte[] file))
                    {
                        context.Response.ContentLength64 = file.Length;
                        context.Response.OutputStream.Write(file);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    Console.WriteLine("update server: GET /" + name + " -> " + context.Response.StatusCode);
                    context.Response.Close();
                }
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
            }
        }
    }
}
