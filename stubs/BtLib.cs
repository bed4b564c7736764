// Stand-in for the native Bluetooth library and the speaker it talks to, neither of which can be
// had here. It simulates one connected speaker, whose address matches Assets/config.json and whose
// firmware is older than the latest, and one unconfigured audio device. A firmware write runs on a
// thread of its own, reports its progress through the callback and, when it completes, leaves the
// written file's text as the speaker's version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Wonderboom_FW_update
{
    public struct BtDevice
    {
        public ulong address;
        public uint ulClassofDevice;
        public bool connected;

        /// <summary>
        /// The 12-digit hex form that the library's calls take.
        /// </summary>
        public string Address => address.ToString("X12");
    }

    public struct BatteryInfo
    {
        public int level;
    }

    public enum StorageWriteMultipageProgressStep
    {
        Erase,
        Write,
        Apply
    }

    /// <summary>
    /// Called on the write thread; returning -1 stops the write.
    /// </summary>
    public delegate int StorageWriteMultipageProgressCallbackDelegate(StorageWriteMultipageProgressStep step, int progress);

    public static class BtLib
    {
        private static readonly BtDevice speaker = new BtDevice() { address = 0x0A1B2C000001, ulClassofDevice = 0x240414, connected = true };
        private static readonly BtDevice audioDevice = new BtDevice() { address = 0x001122334455, ulClassofDevice = 0x240404, connected = true };
        private static string speakerVersion = "1.1.0";

        /// <summary>
        /// Write threads by the handle that stands for them, and the handles terminated.
        /// </summary>
        private static readonly Dictionary<IntPtr, Thread> threads = new Dictionary<IntPtr, Thread>();
        private static readonly HashSet<IntPtr> terminated = new HashSet<IntPtr>();
        private static int lastHandle;

        public static BtDevice[] ScanDevices(byte timeoutMultiplier)
        {
            return new[] { speaker, audioDevice };
        }

        /// <summary>
        /// The speaker's firmware version; other devices give none.
        /// </summary>
        public static string GetVersion(string hwVersion, string address)
        {
            return address == speaker.Address ? speakerVersion : null;
        }

        public static BatteryInfo GetBattery(string hwVersion, string address)
        {
            return new BatteryInfo() { level = 80 };
        }

        public static bool IsBluetoothEnabled()
        {
            return true;
        }

        public static void Reload()
        {
        }

        public static void CleanNV(string hwVersion, string address, bool cleanNV)
        {
        }

        /// <summary>
        /// Starts writing the firmware file to the speaker: Erase, Write 0 to 100, Apply. Gives the
        /// handle of the write thread, or IntPtr.Zero for another device.
        /// </summary>
        public static IntPtr UpdateFirmware(string hwVersion, string address, string firmwarePath, int flags, StorageWriteMultipageProgressCallbackDelegate callback)
        {
            if (address != speaker.Address)
                return IntPtr.Zero;

            IntPtr handle = new IntPtr(Interlocked.Increment(ref lastHandle));
            var thread = new Thread(() =>
            {
                string version = File.ReadAllText(firmwarePath).Trim();
                if (callback(StorageWriteMultipageProgressStep.Erase, 0) == -1)
                    return;

                for (int progress = 0; progress <= 100; progress++)
                {
                    Thread.Sleep(30);
                    lock (threads)
                    {
                        if (terminated.Contains(handle))
                            return;
                    }
                    if (callback(StorageWriteMultipageProgressStep.Write, progress) == -1)
                        return;
                }

                if (callback(StorageWriteMultipageProgressStep.Apply, 0) == -1)
                    return;
                speakerVersion = version;
            });
            lock (threads)
            {
                threads[handle] = thread;
            }
            thread.Start();
            return handle;
        }

        /// <summary>
        /// Waits for the write thread to end; -1 waits without limit.
        /// </summary>
        public static void WaitForSingleObject(IntPtr handle, int milliseconds)
        {
            Thread thread;
            lock (threads)
            {
                threads.TryGetValue(handle, out thread);
            }
            thread?.Join(milliseconds);
        }

        /// <summary>
        /// Stops the write thread before its next step.
        /// </summary>
        public static void TerminateThread(IntPtr handle)
        {
            lock (threads)
            {
                terminated.Add(handle);
            }
        }

        public static void CloseHandle(IntPtr handle)
        {
            lock (threads)
            {
                threads.Remove(handle);
                terminated.Remove(handle);
            }
        }
    }
}
