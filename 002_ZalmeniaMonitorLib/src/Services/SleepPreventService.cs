using System.Runtime.InteropServices;
using System.Threading;

namespace Zalmenia.Monitor.Lib.Services
{
    /// <summary>
    /// Keeps the PC and the display awake while a firmware update runs.
    /// </summary>
    internal class SleepPreventService
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint esFlags);

        private static SleepPreventService instance;
        private SleepPreventService() { }
        internal static SleepPreventService Instance => instance ?? (instance = new SleepPreventService());

        private Thread thread;
        private readonly ManualResetEventSlim exit = new ManualResetEventSlim(false);

        internal void StartSleepPreventThread(int intervalMs)
        {
            ExitSleepPreventThread();
            exit.Reset();
            thread = new Thread(() =>
            {
                // Renewed each interval until ExitSleepPreventThread is called.
                do
                {
                    SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
                }
                while (!exit.Wait(intervalMs));
            })
            { IsBackground = true, Name = nameof(SleepPreventService) };
            thread.Start();
        }

        internal void ExitSleepPreventThread()
        {
            if (thread == null)
            {
                return;
            }

            exit.Set();
            thread.Join();
            thread = null;
            SetThreadExecutionState(ES_CONTINUOUS);
        }
    }
}
