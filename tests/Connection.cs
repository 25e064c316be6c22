using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NorlaLia.Core.Common;
using SOLRATRA.FX.Core.Common;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorlaLia.Tests
{
    // The plug-in joined as the example host joins it: a repository, the stand-in keyboard, and its interface handed in.
    public sealed class Connection : IDisposable
    {
        public const ushort VendorId = 0x2F5A;
        public const ushort ProductId = 0x1665;

        public readonly Keyboard Keyboard = new Keyboard(VendorId, ProductId);
        public readonly DeviceRepository Repository = new DeviceRepository();
        public readonly List<string> Events = new List<string>();
        public readonly IDeviceManager2 Device;

        public Connection(string updateServer = null)
        {
            // Null removes the variable, so an address set by an earlier test does not carry into
            // one that passes none.
            Environment.SetEnvironmentVariable("NORLALIA_UPDATE_SERVER", updateServer);
            // Handlers are registered before the interface arrives, so the Connected event and
            // cmd:DeviceConnected of the arrival are recorded.
            Repository.DeviceAdded += device =>
            {
                device.Connected += d => add("Connected");
                device.Disconnected += d => add("Disconnected");
                device.ConfigurationChanged += (d, element) => add("ConfigurationChanged:" + element);
                device.SendMessage += (d, message) => add(message);
            };
            Device = Repository.InterfaceArrived(Keyboard.InterfaceName);
            Settle();
        }

        private void add(string entry)
        {
            // Entries are appended under this lock and Received copies under it, so a check sees a
            // fixed snapshot.
            lock (Events)
            {
                Events.Add(entry);
            }
        }

        public string[] Received
        {
            get
            {
                lock (Events)
                {
                    return Events.ToArray();
                }
            }
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms, about five seconds, then asserts the condition once more
        /// so a timeout fails the test instead of passing silently.
        /// </summary>
        public static void Wait(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        // Waits until the keyboard has taken every report that the plug-in has sent so far.
        public void Settle()
        {
            int reports;
            do
            {
                reports = Keyboard.Reports;
                // Stops only once the report count stays the same across a full 200 ms, so it
                // always takes at least 200 ms.
                Thread.Sleep(200);
            }
            while (reports != Keyboard.Reports);
        }

        public void WaitFor(string message)
        {
            Wait(() => Received.Contains(message));
        }

        public void Dispose()
        {
            Repository.InterfaceRemoved(Keyboard.InterfaceName);
            Keyboard.Dispose();
        }
    }
}
