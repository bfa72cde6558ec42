using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DWJobs.Common
{
    /// <summary>
    /// Helper class for manipulating Excel process
    /// </summary>
    public class ExcelProcessHelper
    {
        /// <summary>
        /// Kill a process
        /// </summary>
        /// <param name="procId">process ID to kill</param>
        public static void KillProcess(int procId)
        {
            // Non-positive IDs are ignored, so the -1 "not found" result from
            // GetIdOfNewExcelProcess can be passed straight in.
            if (procId <= 0)
                return;

            // Throws ArgumentException if the process has already exited.
            Process processToKill = Process.GetProcessById(procId);
            processToKill.Kill();
        }

        /// <summary>
        /// Get list of ID's of active processes of type Excel
        /// </summary>
        /// <returns></returns>
        public static List<int> GetCurrentExcelProceses()
        {
            List<int> ids = new List<int>();

            Process[] procs = Process.GetProcesses();
            foreach (Process proc in procs)
            {
                // ProcessName has no ".exe" suffix; upper-casing makes the match case-insensitive.
                if (proc.ProcessName.ToUpper() == "EXCEL")
                    ids.Add(proc.Id);
                // The ID is read before the handle is released.
                proc.Dispose();
            }

            return ids;
        }

        /// <summary>
        /// Try to find the ID of a new Excel process. Return -1 if not found.
        /// new Excel process is an Excel process whose ID is not listed 
        /// in the param and currently running.
        /// </summary>
        /// <param name="proceesIdsCurrentExcelProcesses">List of process ID's to exclude from search</param>
        /// <returns>Process ID or -1 if not found</returns>
        public static int GetIdOfNewExcelProcess(List<int> proceesIdsCurrentExcelProcesses)
        {
            int newExcelId = -1;

            Process[] procs = Process.GetProcesses();
            foreach (Process proc in procs)
            {
                // With several new Excel processes, whichever GetProcesses lists first is
                // returned.
                if (proc.ProcessName.ToUpper() == "EXCEL" && !proceesIdsCurrentExcelProcesses.Contains(proc.Id))
                    newExcelId = proc.Id;
                proc.Dispose();
                if (newExcelId > -1)
                {
                    break;
                }
            }

            return newExcelId;
        }
    }
}
