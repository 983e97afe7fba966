/*
 * Ties child processes to a Windows job object whose processes are all killed when the job handle
 * is closed. The constructor creates the job and sets the kill-on-close limit, and AddProcess
 * attaches a process by handle or by id. Close terminates every process in the job with an exit
 * code and releases the handle, and Restart runs Close and then builds a fresh job. Dispose runs
 * Close once.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MeshLayerTool
{
    public class Job : IDisposable
    {
        /// <summary>
        /// Win32 job handle; set to zero by Close and replaced by CreateJob, so Restart leaves it
        /// pointing at a new, empty job.
        /// </summary>
        private IntPtr handle = IntPtr.Zero;
        /// <summary>
        /// Makes repeated Dispose calls close the job only once.
        /// </summary>
        private bool disposed = false;

        [DllImport("kernel32.dll", EntryPoint = "CreateJobObject", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateJobObject(IntPtr a, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetInformationJobObject(IntPtr hJob, JobObjectInfoType infoType,
                                                    IntPtr lpJobObjectInfo, UInt32 cbJobObjectInfoLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateJobObject(
             IntPtr hJob,  // handle to the job
             uint uExitCode   // exit code for all processes
             );

        public Job()
        {
            CreateJob();
        }

        private void CreateJob()
        {
            // Name from the app domain and process id, so each host process gets its own named
            // job, for example "Tool.exe_4120".
            String name = System.AppDomain.CurrentDomain.FriendlyName + "_" + Process.GetCurrentProcess().Id.ToString();

            handle = CreateJobObject(IntPtr.Zero, name);

            // The kill-on-close flag is only accepted through the extended limit structure, which
            // is why the basic limits are wrapped in it below.
            var info = new JOBOBJECT_BASIC_LIMIT_INFORMATION
            {
                LimitFlags = 0x00002000   // JobObjectLimit.KillOnJobClose
            };

            var extendedInfo = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION
            {
                BasicLimitInformation = info
            };

            // The API takes a raw pointer and byte length, so the structure is copied into an
            // unmanaged buffer of exactly its marshalled size.
            int length = Marshal.SizeOf(typeof(JOBOBJECT_EXTENDED_LIMIT_INFORMATION));
            IntPtr extendedInfoPtr = Marshal.AllocHGlobal(length);
            try
            {
                Marshal.StructureToPtr(extendedInfo, extendedInfoPtr, false);

                if (!SetInformationJobObject(handle, JobObjectInfoType.ExtendedLimitInformation,
                    extendedInfoPtr, (uint)length))
                {
                    throw new Exception(string.Format("Unable to set information.  Error: {0}", Marshal.GetLastWin32Error()));
                }
            }
            finally
            {
                // Freed in finally so the buffer is released even when SetInformationJobObject
                // fails and the exception is thrown.
                Marshal.FreeHGlobal(extendedInfoPtr);
            }
        }

        /// <summary>
        /// Processes added before the restart are terminated with jobExitCode and are not carried
        /// into the new job; callers must add new processes again.
        /// </summary>
        public void Restart(UInt32 jobExitCode)
        {
            Close(jobExitCode);
            CreateJob();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposed)
                return;
            Close();
            disposed = true;
        }

        /// <summary>
        /// TerminateJobObject ends every process still in the job with exitCode (999 by default)
        /// before the handle is closed.
        /// </summary>
        public void Close(UInt32 exitCode = 999)
        {
            TerminateJobObject(handle, exitCode);
            CloseHandle(handle);
            handle = IntPtr.Zero;
        }

        public bool AddProcess(IntPtr processHandle)
        {
            return AssignProcessToJobObject(handle, processHandle);
        }

        public bool AddProcess(int processId)
        {
            // Resolves the id to a Process and passes its handle to the overload above; the result
            // is the Win32 assignment result.
            return AddProcess(Process.GetProcessById(processId).Handle);
        }
    }
}
