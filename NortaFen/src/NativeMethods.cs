/*
 * Declares the Win32 entry points the client uses for job objects, closing handles and releasing
 * icons. It also declares sequential structs that mirror the job-object limit records passed to
 * SetInformationJobObject by pointer and byte length. The structs are plain data that callers fill
 * in. The extended record embeds the basic record and the IO counters at its start, so the field
 * order has to match the native layout exactly.
 */
using System;
using System.Runtime.InteropServices;

namespace NortaFen
{
    /// <summary>
    /// Windows API calls of the client. The library names carry no ".dll", so that on a machine
    /// without Windows the stand-ins in stubs/win32 can take their place.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// SetLastError is set on these imports, so Marshal.GetLastWin32Error gives the cause after
        /// a call fails.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr CreateJobObject(IntPtr jobAttributes, string name);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetInformationJobObject(IntPtr job, int infoClass, IntPtr info, uint length);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CloseHandle(IntPtr handle);

        [DllImport("user32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// UIntPtr fields follow the native pointer-sized fields, so the record's size differs
        /// between 32-bit and 64-bit processes. The length passed to SetInformationJobObject
        /// therefore has to come from Marshal.SizeOf in the running process.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct JobObjectBasicLimitInformation
        {
            public long PerProcessUserTimeLimit;
            public long PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize;
            public UIntPtr MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass;
            public uint SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct IoCounters
        {
            public ulong ReadOperationCount;
            public ulong WriteOperationCount;
            public ulong OtherOperationCount;
            public ulong ReadTransferCount;
            public ulong WriteTransferCount;
            public ulong OtherTransferCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct JobObjectExtendedLimitInformation
        {
            /// <summary>
            /// The basic record must come first; the native extended record starts with it.
            /// </summary>
            public JobObjectBasicLimitInformation BasicLimitInformation;
            public IoCounters IoInfo;
            public UIntPtr ProcessMemoryLimit;
            public UIntPtr JobMemoryLimit;
            public UIntPtr PeakProcessMemoryUsed;
            public UIntPtr PeakJobMemoryUsed;
        }
    }
}
