/*
 * Wraps a hidraw device file for request-reply exchanges of fixed size. Each exchange writes one
 * 1024-byte report and reads back one 1024-byte reply under a lock on the helper, so exchanges
 * from different threads cannot interleave. After Dispose, every exchange returns false.
 */
using System;
using System.IO;

namespace NorlaLia_Common
{
    public class HidHelper : IDisposable
    {
        public const int ReportSize = 1024;

        private FileStream _device;

        public HidHelper(string interfaceName)
        {
            // A buffer size of 0 turns off FileStream buffering, so each write goes straight to
            // the device.
            _device = new FileStream(interfaceName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
        }

        public bool Exchange(byte[] report, out byte[] reply)
        {
            lock (this)
            {
                reply = new byte[ReportSize];
                if (_device == null)
                {
                    return false;
                }
                try
                {
                    byte[] buffer = new byte[ReportSize];
                    // Shorter reports are padded with zeros, and longer ones are cut to 1024
                    // bytes.
                    Array.Copy(report, buffer, Math.Min(report.Length, ReportSize));
                    _device.Write(buffer);
                    // The read blocks until 1024 bytes arrive. An early end of stream throws
                    // EndOfStreamException, which is an IOException, so the exchange returns
                    // false.
                    _device.ReadExactly(reply);
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                _device?.Dispose();
                _device = null;
            }
        }
    }
}
