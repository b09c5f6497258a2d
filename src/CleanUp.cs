/*
 * Deletes stale large-query result files on one background thread per process. The first
 * InstanceOf call creates the single instance and starts the thread, which sweeps the query-result
 * folder every ten minutes or as soon as the shared event is signalled. Stop sets the stop flag,
 * signals the event to end the wait, and allows ten seconds for the loop to finish before aborting
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.Library.ChannelLibrary
{
    /// <summary>CleanUp the large query files after clients no longer need.</summary>
    public class CleanUp
    {
        private static readonly ILogger Log = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        private static CleanUp m_Instance;

        private static readonly object S_lock = new();

        private bool m_bStopped;

        private readonly ManualResetEvent m_event;

        private readonly Thread m_thread;

        public static CleanUp InstanceOf()
        {
            lock (S_lock)
            {
                // Created under the lock so simultaneous first callers share one instance and one
                // thread.
                m_Instance ??= new CleanUp();
            }

            return m_Instance;
        }

        private CleanUp()
        {
            Log.LogInformation("CleanUp initialize");

            m_bStopped = false;

            // Starts signalled, so the first wait returns at once and a sweep runs right after
            // start.
            m_event = new ManualResetEvent(true);

            m_thread = new Thread(CleanUp_Run) { IsBackground = true, Name = "CleanUp_Run" };
            m_thread.Start();
        }

        public void Stop()
        {
            Log.LogInformation("Stop CleanUp thread");

            m_bStopped = true;
            // A loop waiting in WaitOne wakes now, runs one more DoClean, and only sees the flag
            // at the top of the next pass.
            m_event.Set();
            try
            {
                if (!m_thread.Join(10000))
                {
                    m_thread.Abort();
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Stop CleanUp thread");
            }
        }

        private void CleanUp_Run()
        {
            Log.LogInformation("CleanUp_Run start");

            while (true)
            {
                try
                {
                    if (m_bStopped)
                    {
                        break;
                    }

                    m_event.WaitOne(600000, true);
                    // Resetting makes the next wait last the full ten minutes again.
                    m_event.Reset();
                    DoClean();
                }
                catch (ThreadAbortException ex)
                {
                    Thread.ResetAbort();
                    Log.LogError(ex, "CleanUp_Run ThreadAbortException. Thread is aborted");
                    break;
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "CleanUp_Run Exception");
                }
            }

            Log.LogInformation("CleanUp_run end");
        }

        private static void DoClean()
        {
            var files = Directory.GetFiles(Constants.QueryResultFolderPath);
            var now = DateTime.UtcNow;

            foreach (var file in files)
            {
                // A file last accessed 100 seconds ago stays; one at 200 seconds exceeds the
                // 180-second limit and is deleted. Only files directly in the folder are listed,
                // not subfolders.
                if (now.Subtract(Directory.GetLastAccessTimeUtc(file)).TotalSeconds < Constants.QueryResultMaxSeconds)
                {
                    continue;
                }

                Disk.SafeDelete(file);
            }
        }
    }
}
