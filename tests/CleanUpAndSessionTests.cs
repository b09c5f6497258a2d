/*
 * Tests CleanUp and SessionContext. The first test backdates one file's last access time past
 * QueryResultMaxSeconds, then polls until CleanUp removes it, and checks that a fresh file
 * survives. The second test checks that a new thread sees no session context, while the current
 * thread reads back the id it set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PELDEBEX.Library.ChannelLibrary;
using Xunit;

namespace PELDEBEX.Library.ChannelLibrary.Tests
{
    public class CleanUpAndSessionTests
    {
        [Fact]
        public void CleanUp_DeletesStaleFilesAndKeepsFreshOnes()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), Constants.QueryResultFolderName);
            Directory.CreateDirectory(folder);
            Constants.QueryResultFolderPath = folder;
            var stale = Path.Combine(folder, "stale.zip");
            var fresh = Path.Combine(folder, "fresh.zip");
            File.WriteAllText(stale, "old");
            File.WriteAllText(fresh, "new");
            // The file is aged 60 seconds beyond the limit, so it is stale by a clear margin
            // rather than at the edge.
            File.SetLastAccessTimeUtc(stale, DateTime.UtcNow.AddSeconds(-Constants.QueryResultMaxSeconds - 60));

            var cleanUp = CleanUp.InstanceOf();
            Assert.Same(cleanUp, CleanUp.InstanceOf());
            var watch = Stopwatch.StartNew();
            // Deletion happens while the test waits, so the file is polled every 50 ms for up to
            // 10 seconds; if it is still there at the timeout, the later Assert.False fails.
            while (File.Exists(stale) && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }

            cleanUp.Stop();
            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(fresh));
        }

        [Fact]
        public void SessionContext_IsKeptForTheCall()
        {
            // The value starts non-null, so Assert.Null proves that the other thread really
            // assigned null.
            SessionContext none = new SessionContext(Guid.Empty);
            var other = new Thread(() => none = SessionContext.GetSessionContext());
            other.Start();
            other.Join();
            Assert.Null(none);

            var id = Guid.NewGuid();
            SessionContext.SetSessionContext(new SessionContext(id));
            Assert.Equal(id, SessionContext.GetSessionContext().SessionId);
        }
    }
}
