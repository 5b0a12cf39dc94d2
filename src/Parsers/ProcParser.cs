/*
 * Turns raw Linux process text, from ps output and from the per-process status, stat and io files
 * under /proc, into ProcessInfo objects. FillProcessBaseInfoFromPs creates entries only for
 * requested names. The FillProcessInfoFrom methods then overwrite fields on an existing object, so
 * whichever runs last wins for the fields they share, such as ThreadsCount, Uid and the memory
 * sizes. Each public method throws ProcParseException on null input. Malformed numbers or short
 * lines surface as the framework's parse or index exceptions. Sizes reported in KiB are multiplied
 * by 1024, so every size is stored in bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Agent.Plugins.NodeInfo.Enums;
using Agent.Plugins.NodeInfo.Exeptions;

namespace Agent.Plugins.NodeInfo.Parsers;

/// <summary>
/// Proc folder /proc content parser.
/// </summary>
internal static class ProcParser
{
    /// <summary>
    /// Parse full “ps -o uid,pid,user,comm,vsz,rss,etimes,thcount,swap” data to <see cref="ProcessInfo"/>.
    /// </summary>
    public static IEnumerable<ProcessInfo> FillProcessBaseInfoFromPs(string[] procNames, string rawData)
    {
        // A null string is treated as an error, but empty text is not: it yields an empty list.
        if (rawData is null)
        {
            throw new ProcParseException("Wrong parsing file with ps command.");
        }

        var info = rawData.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var currentProcessInfo = new List<ProcessInfo>();

        foreach (string rawProcess in info)
        {
            // Splits on any run of spaces or tabs, so column widths do not matter; the fourth
            // field is read for filtering, so every line needs at least four fields.
            string[] processInfo = rawProcess.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Only exact, case-sensitive name matches are kept; any other line, such as one whose
            // fourth field is a column heading, is skipped before its numbers are parsed.
            if (!procNames.Contains(processInfo[3]))
            {
                continue;
            }

            // Columns are read by position: 0 Pid, 1 UserName, 2 Uid, 3 name, 4 and 5 virtual and
            // resident size, 7 threads, 8 swap; column 6 is not read. Sizes are in KiB, so 2048
            // becomes 2097152 bytes.
            var process = new ProcessInfo
            {
                // PID The process id
                Pid = int.Parse(processInfo[0]),

                // User name
                UserName = processInfo[1],
                Uid = int.Parse(processInfo[2]),

                // COMM The filename of the executable
                ProcessName = processInfo[3],

                // VIRT Virtual Memory Size (KiB)
                VirtualMemoryBytes = long.Parse(processInfo[4]) * 1024,

                // RSS Resident Set Size (KiB)
                ResidentMemoryBytes = long.Parse(processInfo[5]) * 1024,

                // NLWP Number of threads in the process
                ThreadsCount = int.Parse(processInfo[7]),

                // Swapped memory size
                SwappedMemoryBytes = long.Parse(processInfo[8]) * 1024
            };

            currentProcessInfo.Add(process);
        }

        return currentProcessInfo;
    }

    /// <summary>
    /// Parse /proc/[pid]/status data to <see cref="ProcessInfo"/>.
    /// </summary>
    public static void FillProcessInfoFromStatus(ProcessInfo processInfo, string rawData)
    {
        if (rawData is null)
        {
            throw new ProcParseException($"Wrong parsing file /proc/{processInfo.Pid}/status.");
        }

        // Empty lines are dropped and each remaining line is tested against every prefix below; a
        // field keeps its previous value when its line is absent.
        var specifies = rawData.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        foreach (string specify in specifies)
        {
            if (specify.StartsWith("Name:"))
            {
                // Drops the five characters of "Name:" and trims the surrounding whitespace, so
                // "Name:\tsshd" gives "sshd".
                string data = specify[5..];
                processInfo.ProcessName = data.Trim();
            }

            if (specify.StartsWith("Uid:"))
            {
                // The Uid line holds several ids; only the first after the label, uidParts[1], is
                // taken, and an unparsable value leaves Uid unchanged.
                string[] uidParts = specify.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (uidParts.Length >= 2 && int.TryParse(uidParts[1], out int uidValue))
                {
                    processInfo.Uid = uidValue;
                }
            }
            // VmRSS: 808 kB
            if (specify.StartsWith("VmRSS:"))
            {
                processInfo.ResidentMemoryBytes = ParseMemoryLine(specify);
            }
            // VmSize: 2427632 kB
            if (specify.StartsWith("VmSize:"))
            {
                processInfo.VirtualMemoryBytes = ParseMemoryLine(specify);
            }
            // VmSwap: 0 kB
            if (specify.StartsWith("VmSwap:"))
            {
                processInfo.SwappedMemoryBytes = ParseMemoryLine(specify);
            }
        }
    }

    public static void FillProcessInfoFromStat(ProcessInfo processInfo, string configProcessName,
        string rawData)
    {
        if (rawData is null)
        {
            throw new ProcParseException($"Wrong parsing file /proc/{processInfo.Pid}/stat.");
        }

        /*
         https://man7.org/linux/man-pages/man5/proc.5.html
         https://github.com/prometheus/procfs/blob/master/proc_stat.go

         (14) utime %lu
                      Amount of time that this process has been scheduled in user mode
                      (divide by sysconf() _SC_CLK_TCK). This time includes guest_time.

         (15) stime  %lu
                      Amount of time that this process has been scheduled in kernel mode
                      (divide by sysconf() _SC_CLK_TCK).

         (20) num_threads %ld
                      Number of threads in this process.

         (22) starttime %llu
                      The time the process started after system boot. In kernel
                      versions before Linux 2.6, this value was expressed in jiffies.
                      Since Linux 2.6, the value is expressed in clock ticks
                      (divide by sysconf(_SC_CLK_TCK)).
        */

        // The command name, field (2), may hold spaces, so everything from its opening to its last
        // closing parenthesis becomes "()" before the split.
        string[] processTimes = Regex.Replace(rawData, @"\(.*\)", "()", RegexOptions.Singleline)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Tokens are zero-based, so state, field (3), is index 2 and only its first letter is
        // mapped; utime, stime, num_threads and starttime, fields 14, 15, 20 and 22, are indexes
        // 13, 14, 19 and 21. Times stay in clock ticks.
        processInfo.State = GetParsedState(processTimes[2][0].ToString());
        processInfo.UserTime = long.Parse(processTimes[13]);
        processInfo.SystemTime = long.Parse(processTimes[14]);
        processInfo.ThreadsCount = int.Parse(processTimes[19]);
        processInfo.StartTimeTicks = long.Parse(processTimes[21]);
    }

    public static void FillProcessInfoFromIo(ProcessInfo processInfo, string rawData)
    {
        if (rawData is null)
        {
            throw new ProcParseException($"Wrong parsing file /proc/{processInfo.Pid}/io.");
        }

        /*
        rchar: 1082994570
        wchar: 2577764078
        syscr: 4250164
        syscw: 1929907
        read_bytes: 72904704
        write_bytes: 828375040
        cancelled_write_bytes: 2734776320
        */

        string[] specifies = rawData.Split('\n');

        // Only read_bytes and write_bytes are taken; cancelled_write_bytes does not start with
        // "write_bytes:", so it cannot overwrite WriteBytes, and blank lines match nothing.
        foreach (string specify in specifies)
        {
            if (specify.StartsWith("read_bytes:"))
            {
                //In bytes
                processInfo.ReadBytes = long.Parse(specify.Split(':')[1].Trim());
            }
            else if (specify.StartsWith("write_bytes:"))
            {
                //In bytes
                processInfo.WriteBytes = long.Parse(specify.Split(':')[1].Trim());
            }
        }
    }

    /// <summary>
    /// Returns the number after the btime label of /proc/stat; First throws
    /// InvalidOperationException when no line starts with btime, and the number must follow the
    /// label after exactly one space.
    /// </summary>
    public static long GetBootTime(string rawData)
    {
        if (rawData is null)
        {
            throw new ProcParseException("Wrong parsing file /proc/stat.");
        }

        string[] rows = rawData.Split('\n');
        string bootTimeRaw = rows.First(l => l.StartsWith("btime")).Split(' ')[1];

        return long.Parse(bootTimeRaw);
    }

    /// <summary>
    /// Takes the second token, split on spaces and tabs, and converts KiB to bytes, so "VmRSS: 808 kB" gives
    /// 827392; a missing or non-numeric token returns 0, which looks the same as a real zero.
    /// </summary>
    private static long ParseMemoryLine(string line)
    {
        string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length >= 2 && long.TryParse(parts[1], out long memory))
        {
            return memory * 1024L;
        }

        return 0;
    }

    /// <summary>
    /// Maps the one-letter kernel state to an enum name string: R, S, D and Z have their own
    /// states, and every other letter becomes Other.
    /// </summary>
    private static string GetParsedState(string state)
    {
        return state switch
        {
            "R" => LinuxProcessStates.Running.ToString(),
            "S" => LinuxProcessStates.Sleeping.ToString(),
            "D" => LinuxProcessStates.Waiting.ToString(),
            "Z" => LinuxProcessStates.Zombie.ToString(),
            _ => LinuxProcessStates.Other.ToString()
        };
    }

    /// <summary>
    /// Filled step by step by the methods above; nullable fields stay null until a source that
    /// carries them has been parsed.
    /// </summary>
    public class ProcessInfo
    {
        public int Pid { get; set; }

        public string ProcessName { get; set; }

        public int? Uid { get; set; }

        public string UserName { get; set; }

        public long? UserTime { get; set; }

        public long? SystemTime { get; set; }

        public int? ThreadsCount { get; set; }

        public string State { get; set; }

        public long? StartTimeTicks { get; set; }

        /// <summary>
        /// Starts at double.MaxValue, so the first real start time compared against it as a minimum
        /// replaces it.
        /// </summary>
        public double MinStartTime { get; set; } = double.MaxValue;

        public int? FilesCount { get; set; }

        public long? ReadBytes { get; set; }

        public long? WriteBytes { get; set; }

        public double? ResidentMemoryBytes { get; set; }

        public double? VirtualMemoryBytes { get; set; }

        public double? SwappedMemoryBytes { get; set; }
    }

    /// <summary>
    /// An immutable set of process name, user name and uid, fixed by the constructor.
    /// </summary>
    public readonly struct ProcessesUserItem
    {
        public string ProcessName { get; }

        public string UserName { get; }

        public int UserUid { get; }

        public ProcessesUserItem(string processName, string userName, int userUid)
        {
            ProcessName = processName;
            UserName = userName;
            UserUid = userUid;
        }
    }
}
