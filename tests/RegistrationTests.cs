/*
 * Tests that the device register info reports fixed identity values and a metadata object, and
 * that a threaded queue holds values until Start. The queue tests also check that it runs the
 * values of all callbacks in call order, drops a value when that callback's finder returns true,
 * and discards pending values on Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NorlaLia_Common;
using Xunit;

namespace NorlaLia.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void RegisterInfoGivesTheIdentityOfTheMetadata()
        {
            DeviceRegisterInfo registerInfo = new DeviceRegisterInfo();

            Assert.Equal("0x1665", registerInfo.PID);
            Assert.Equal("0x2F5A", registerInfo.VID);
            Assert.Equal("Cyberel", registerInfo.Model);
            Assert.Equal("Cyberel Gaming Keyboard", registerInfo.Description);
            Assert.Equal(7, registerInfo.SupportedInterfaces);
            Assert.Equal(1, registerInfo.DeviceType);
            Assert.IsType<NorlaLia_Metadata.Classes.DeviceMetadata>(registerInfo.MeteData);
        }
    }

    public class ThreadedQueueTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with an empty queue and
        /// list.
        /// </summary>
        private readonly ThreadedQueue _queue = new ThreadedQueue();
        private readonly List<int> _processed = new List<int>();

        private Action<int> register(Func<int, int[], IEnumerable<object>, bool> duplicateFinder)
        {
            return _queue.RegisterCallBack<int>(duplicateFinder, value =>
            {
                // The lock is needed because the test thread reads this list while callbacks add
                // to it.
                lock (_processed)
                {
                    _processed.Add(value);
                }
            });
        }

        [Fact]
        public void EntriesQueuedBeforeStartAreProcessedInOrderAfterIt()
        {
            Action<int> first = register((value, pending, all) => false);
            Action<int> second = register((value, pending, all) => false);
            first(1);
            second(2);
            first(3);
            // The pause gives any early processing time to show up, so the empty check proves
            // nothing runs before Start.
            Thread.Sleep(100);
            Assert.Empty(_processed);

            _queue.Start();

            Connection.Wait(() => _processed.Count == 3);
            Assert.Equal(new[] { 1, 2, 3 }, _processed);
            _queue.Stop();
        }

        [Fact]
        public void TheFinderSeesThePendingValuesAndDropsADuplicate()
        {
            List<(int[] Pending, object[] All)> seen = new List<(int[], object[])>();
            Action<int> other = register((value, pending, all) => false);
            Action<int> queued = register((value, pending, all) =>
            {
                seen.Add((pending, all.ToArray()));
                return pending.Contains(value);
            });
            queued(1);
            other(2);
            queued(1);
            queued(3);

            // seen[1] is the finder call for the second queued(1): pending holds only this
            // callback's earlier 1, while all holds 1 and 2 from both callbacks. Returning true
            // drops it, so 1 is processed once.
            Assert.Equal(new[] { 1 }, seen[1].Pending);
            Assert.Equal(new object[] { 1, 2 }, seen[1].All);
            _queue.Start();
            Connection.Wait(() => _processed.Count == 3);
            Assert.Equal(new[] { 1, 2, 3 }, _processed);
            _queue.Stop();
        }

        [Fact]
        public void StopDropsWhatIsPending()
        {
            Action<int> queued = register((value, pending, all) => false);
            queued(1);
            // Stop discards the pending 1, so after the restart only 2 is processed.
            _queue.Stop();
            _queue.Start();
            queued(2);

            Connection.Wait(() => _processed.Count == 1);
            // The pause gives a wrongly kept 1 time to appear before the check.
            Thread.Sleep(100);
            Assert.Equal(new[] { 2 }, _processed);
            _queue.Stop();
        }
    }
}
