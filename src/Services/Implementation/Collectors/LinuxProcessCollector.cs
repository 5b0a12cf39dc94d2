/*
 * Collects per-process metrics on Linux, either from the local machine or through an SSH client,
 * for each process filter in the scrape configuration. GetMetricsCore first stores the clock tick
 * rate and boot time in fields. It then lists candidate processes, through a ps pipeline over SSH
 * or the numeric directories under /proc locally, and parses /etc/passwd into user/UID pairs. For
 * every filter config it runs ProcessSinglePid over all candidates, at most two at a time, and
 * GenerateMetrics turns the ones that pass into labelled series in one dictionary keyed by metric
 * name. The same ProcessInfo objects are reused across filter configs, so fields filled in one
 * pass stay set for later passes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Agent.Plugins.NodeInfo.Enums;
using Agent.Plugins.NodeInfo.Exeptions;
using Agent.Plugins.NodeInfo.Models;
using Agent.Plugins.NodeInfo.Models.Configs;
using Agent.Plugins.NodeInfo.Parsers;
using Agent.Plugins.NodeInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using Monq.ShellProvider.Models;
using Renci.SshNet;

namespace Agent.Plugins.NodeInfo.Services.Implementation.Collectors
{
    /// <summary>
    /// Registers under the category "process" with the base class, which supplies Logger and
    /// Category.
    /// </summary>
    internal class LinuxProcessCollector : SystemMetricCollectorBase
    {
        private const string ProcPath = "/proc";
        /// <summary>
        /// Over SSH, prints one line per process with nine space-separated fields: pid, user, uid,
        /// command name, vsz, rss, state, thread count and the VmSwap value from its status file,
        /// written as 0 when the status file is unreadable or has no VmSwap line.
        /// </summary>
        private const string ProcBaseInfoCommand =
            """
            ps -e -o pid,user,uid,comm,vsz,rss,state,thcount=nw_threads --no-headers | while read pid user uid comm vsz rss state thcount; do
                swap=$(grep 'VmSwap:' /proc/$pid/status 2>/dev/null | awk '{print $2}');
                echo "$pid $user $uid $comm $vsz $rss $state $thcount ${swap:-0}";
            done
            """;

        private const string ProcCommonStatPath = "/proc/stat";
        private const string UserPasswordsPath = "/etc/passwd";
        
        /// <summary>
        /// Per-process path templates; string.Format replaces {0} with the pid, so pid 42 gives
        /// "/proc/42/status".
        /// </summary>
        private const string ProcStatusPath = "/proc/{0}/status";
        private const string ProcCmdlinePath = "/proc/{0}/cmdline";
        private const string ProcStatPath = "/proc/{0}/stat";
        private const string ProcIoPath = "/proc/{0}/io";
        private const string ProcFdCountPath = "/proc/{0}/fd";
        private const string GetClockTicksPerSecondCommand = "getconf CLK_TCK";

        /// <summary>
        /// Size of the semaphore created in GetMetricsCore, so at most two ProcessSinglePid calls
        /// run at once.
        /// </summary>
        private const int MaxConcurrency = 2;
        
        /// <summary>
        /// Both fields are refreshed at the start of each GetMetricsCore call and then read by
        /// CalcProcUptime and GenerateMetrics; null means the value could not be obtained.
        /// </summary>
        private long? _bootTime;
        private double? _clockTicksPerSecond;
        
        private readonly ISystemCommandProvider _commandProvider;
        private readonly IProcReadService _procReadService;


        public LinuxProcessCollector(
            ILogger<LinuxProcessCollector> logger,
            ISystemCommandProvider commandProvider,
            IProcReadService procReadService) : base(logger, "process")
        {
            _commandProvider = commandProvider;
            _procReadService = procReadService;
        }

        /// <summary>
        /// Returns an empty dictionary when there are no process configs, no candidate processes or
        /// no /etc/passwd content; otherwise each metric name maps to the items added by every
        /// config pass.
        /// </summary>
        protected override async Task<IDictionary<string, IList<MetricItem>>> GetMetricsCore(
            MetricCollectorOptions options,
            SshClient? client = null)
        {
            Stopwatch totalStopwatch = Stopwatch.StartNew();
            var metrics = new Dictionary<string, IList<MetricItem>>();
            Logger.LogDebug("Start retrieve {Category} metrics", Category);

            ProcessesMetricConfig? config = options.ScrapeConfig?.ScrapeProcesses;

            // Nothing is read from the machine unless at least one process filter is configured.
            if (config is null || !config.Configs.Any())
            {
                return metrics;
            }

            Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(config));
            
            // Every name of LinuxProcessStates becomes a value of the proc_state "state" label, so
            // each process gets one proc_state series per enum member.
            string[] states = Enum.GetNames(typeof(LinuxProcessStates));

            var clockTicksTime = totalStopwatch.ElapsedMilliseconds;
            // Must run before any process is handled, because CalcProcUptime and the CPU metrics
            // divide tick counts by this value and skip their work while it is null.
            _clockTicksPerSecond = await GetClockTicksPerSecond(options, client);
            Logger.LogDebug("Get clock ticks (CLK_TCK) time: {ClockTicksMs}ms", totalStopwatch.ElapsedMilliseconds - clockTicksTime);
            
            var statTime = totalStopwatch.ElapsedMilliseconds;
            string cpuStat = await _procReadService.GetRawFileContent(ProcCommonStatPath, options.CancellationToken, client);
            // The boot time is the base to which CalcProcUptime adds each process's start ticks,
            // so it is read once per collection, not per process.
            _bootTime = ProcParser.GetBootTime(cpuStat);
            Logger.LogDebug("Get stat data from /proc/stat time: {StatMs}ms", totalStopwatch.ElapsedMilliseconds - statTime);

            AddConfigLabels(config);

            var procBaseInfoStopwatch = Stopwatch.StartNew();
            // The configured names are passed only to the ps parser; the local branch of
            // GetProcBaseInfos ignores them and returns every pid.
            IEnumerable<ProcParser.ProcessInfo> procsBaseInfoEnumerable =
                await GetProcBaseInfos(
                    config.Configs.Select(x => x.Name).ToArray(),
                    options,
                    client);
            var procsBaseInfo = procsBaseInfoEnumerable.ToList();
            procBaseInfoStopwatch.Stop();
            Logger.LogDebug(
                "Get procs base info time: {PidsMs}ms, found {PidsCount} processes",
                procBaseInfoStopwatch.ElapsedMilliseconds,
                procsBaseInfo.Count);

            // An empty candidate list ends the collection with no metrics, before /etc/passwd is
            // read.
            if (!procsBaseInfo.Any())
            {
                return metrics;
            }
            
            var usersTime = totalStopwatch.ElapsedMilliseconds;
            List<ProcParser.ProcessesUserItem> processesWithUserUids = [];
            string passwords = await _procReadService.GetRawFileContent(
                UserPasswordsPath,
                options.CancellationToken,
                client);
            // Without the password file no UID can be turned into a user name, so the collection
            // stops with an empty result.
            if (string.IsNullOrEmpty(passwords))
            {
                return metrics;
            }

            // Splitting on both '\n' and '\r' with empty entries removed handles both LF and CRLF
            // line endings.
            string[] lines = passwords.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
            var users = new List<(string UserName, int Uid)>();
            foreach (string line in lines)
            {
                string[] fields = line.Split(':');
                // Each line has the form name:password:uid:...; for
                // "root:x:0:0:root:/root:/bin/bash", fields[0] is "root" and fields[2] parses to
                // 0. Lines with fewer than three fields or a non-numeric UID are skipped.
                if (fields.Length >= 3 && int.TryParse(fields[2], out int uid))
                {
                    users.Add((fields[0], uid));
                }
            }

            // Builds the cross product of configs and users, e.g. 2 configs and 30 users give 60
            // items, so the user filter can look up a UID by config name and user name together.
            foreach (ProcessConfig processConfig in config.Configs)
            {
                foreach ((string? userName, int uid) in users)
                {
                    processesWithUserUids.Add(new ProcParser.ProcessesUserItem(processConfig.Name, userName, uid));
                }
            }
            Logger.LogDebug("Get users data from /etc/passwd time: {UsersMs}ms", totalStopwatch.ElapsedMilliseconds - usersTime);
            
            // One semaphore is shared by all configs; since ProcessProcs waits for all its tasks
            // before returning, configs are still handled one after another.
            var semaphore = new SemaphoreSlim(MaxConcurrency);
            foreach (ProcessConfig filterConfig in config.Configs)
            {
                // Cancellation stops before the next config, so metrics already generated for
                // earlier configs are still returned.
                if (options.CancellationToken.IsCancellationRequested)
                {
                    break;
                }

                var configProcessTime = totalStopwatch.ElapsedMilliseconds;
                // Returns only the processes that passed this config's filters; the ProcessInfo
                // objects in procsBaseInfo are updated in place.
                ConcurrentBag<ProcParser.ProcessInfo> processesData = await ProcessProcs(
                    procsBaseInfo,
                    filterConfig,
                    processesWithUserUids,
                    options.CancellationToken,
                    semaphore,
                    client);
                Logger.LogDebug("Process '{ConfigName}' time: {ConfigMs}ms", filterConfig.Name, totalStopwatch.ElapsedMilliseconds - configProcessTime);
                
                Logger.LogDebug(
                    "Raw result for {Category} metrics: {Raw}",
                    Category,
                    JsonSerializer.Serialize(processesData));
                
                Logger.LogDebug("Parsing result for {Category} metrics", Category);
                
                var generateMetricsTime = totalStopwatch.ElapsedMilliseconds;
                // Appends this config's series to the shared metrics dictionary; the name label
                // tells configs apart within the same metric name.
                GenerateMetrics(
                    metrics,
                    processesData,
                    filterConfig,
                    config.Labels,
                    states,
                    options);
                Logger.LogDebug("Generate metrics for '{ConfigName}' time: {GenerateMs}ms", filterConfig.Name, totalStopwatch.ElapsedMilliseconds - generateMetricsTime);
            }
            
            totalStopwatch.Stop();
            Logger.LogDebug("Total metrics collection time: {TotalMs}ms", totalStopwatch.ElapsedMilliseconds);

            return metrics;
        }

        /// <summary>
        /// Runs "getconf CLK_TCK" over SSH when a client is given, otherwise in a local shell, and
        /// parses the output as a double, e.g. "100" gives 100.
        /// </summary>
        private async Task<double?> GetClockTicksPerSecond(MetricCollectorOptions options, SshClient? client)
        {
            try
            {
                if (client != null)
                {
                    SshResult result = await _commandProvider.ProcessSshCommand(
                        client: client,
                        command: GetClockTicksPerSecondCommand,
                        cancellationToken: options.CancellationToken);

                    // Any text on the error stream counts as failure even if output was also
                    // produced; the exception is caught below.
                    if (!string.IsNullOrEmpty(result.Error))
                    {
                        throw new SshProcessException(result.Error);
                    }

                    return double.Parse(result.Output);
                }

                ShellResult shellResult = await _commandProvider.ProcessShellCommand(
                    command: GetClockTicksPerSecondCommand,
                    cancellationToken: options.CancellationToken);

                if (!string.IsNullOrEmpty(shellResult.Error))
                {
                    throw new SshProcessException(shellResult.Error);
                }

                return double.Parse(shellResult.Output);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(
                    ex,
                    "{Category} metrics: There was exception while collect metrics. Details: {ErrorMessage}",
                    Category,
                    ex.Message);
                
                // Any failure, including an unparsable output, is logged and turned into null, so
                // collection carries on without uptime and CPU metrics.
                return null;
            }
        }
        
        /// <summary>
        /// Calculates the process uptime.
        /// </summary>
        /// <remarks>
        /// Uptime(also called process age) is computed in relation to the boot time of operating system. That's because
        /// Linux reports the start time in clock ticks since the boot time (see: https://lwn.net/Articles/11016/).
        /// The earliest computed start time is kept.
        /// </remarks>
        /// <param name="info">Process info.</param>
        private void CalcProcUptime(ProcParser.ProcessInfo info)
        {
            // Lifted nullable arithmetic: if boot time or tick rate is null the result is null.
            // Example: boot time 1700000000, 12345 start ticks and 100 ticks per second give
            // 1700000123.45.
            double? result = _bootTime + info.StartTimeTicks / _clockTicksPerSecond;

            // A null result compares as false, so MinStartTime is left unchanged when the inputs
            // are missing.
            if (result < info.MinStartTime)
            {
                info.MinStartTime = result.Value;
            }
        }

        /// <summary>
        /// Over SSH, runs ProcBaseInfoCommand and lets ProcParser build the list from its output;
        /// the error stream of that command is not checked here.
        /// </summary>
        private async Task<IEnumerable<ProcParser.ProcessInfo>> GetProcBaseInfos(
            string[] procNames,
            MetricCollectorOptions options,
            SshClient? client)
        {
            if (client != null)
            {
                string? procBaseInfoOutput = (await _commandProvider.ProcessSshCommand(
                    client,
                    ProcBaseInfoCommand,
                    options.CancellationToken)).Output;
                return ProcParser.FillProcessBaseInfoFromPs(procNames, procBaseInfoOutput);
            }
            
            // Locally, every directory under /proc whose name is all digits is a pid; these
            // entries carry only Pid, so ProcessSinglePid later reads each status file to fill the
            // rest.
            IEnumerable<ProcParser.ProcessInfo> procs = Directory.EnumerateDirectories(ProcPath)
                .Select(Path.GetFileName)
                .Where(name => !string.IsNullOrEmpty(name) && name.All(char.IsDigit))
                .Select(name => new ProcParser.ProcessInfo {Pid = int.Parse(name!)});

            // ToArray takes a snapshot, so processes that start later are not included in this
            // collection.
            return procs.ToArray();
        }

        /// <summary>
        /// Starts one ProcessSinglePid task per candidate and returns the bag of processes that
        /// passed the filters once all tasks end; the bag tolerates concurrent adds from the tasks.
        /// </summary>
        private async Task<ConcurrentBag<ProcParser.ProcessInfo>> ProcessProcs(
            List<ProcParser.ProcessInfo> baseProcessInfos,
            ProcessConfig filterConfig,
            IEnumerable<ProcParser.ProcessesUserItem> processesWithUserUids,
            CancellationToken cancellationToken,
            SemaphoreSlim semaphore,
            SshClient? client)
        {
            List<Task> tasks = [];
            var processesData = new ConcurrentBag<ProcParser.ProcessInfo>();
            var timer = Stopwatch.StartNew();
            for (var i = 0; i < baseProcessInfos.Count; i++)
            {
                // Stops starting new tasks once cancellation is requested; tasks already started
                // are still awaited below.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                
                ProcParser.ProcessInfo info = baseProcessInfos[i];
                // The slot taken here is released by ProcessSinglePid in its finally block, so the
                // number of running tasks never exceeds the semaphore count. WaitAsync throws
                // OperationCanceledException if the token is cancelled while waiting.
                await semaphore.WaitAsync(cancellationToken);
                
                tasks.Add(ProcessSinglePid(
                    info,
                    filterConfig,
                    processesWithUserUids,
                    cancellationToken,
                    semaphore,
                    processesData,
                    client));
            }

            // Every started task catches its own exceptions, so this wait returns after all of
            // them have finished.
            await Task.WhenAll(tasks);

            timer.Stop();
            Logger.LogDebug("Total time for {Config}: {TotalSeconds:F2} sec",
                filterConfig.Name,
                timer.Elapsed.TotalSeconds);
            
            return processesData;
        }

        /// <summary>
        /// Fills one ProcessInfo from /proc files, applying the config's name, user and
        /// command-line filters in that order, and adds it to processesData only if it passed them
        /// and has a state.
        /// </summary>
        private async Task ProcessSinglePid(
            ProcParser.ProcessInfo info,
            ProcessConfig filterConfig,
            IEnumerable<ProcParser.ProcessesUserItem> processesWithUserUids,
            CancellationToken cancellationToken,
            SemaphoreSlim semaphore,
            ConcurrentBag<ProcParser.ProcessInfo> processesData,
            SshClient? client)
        {
            // Set only once all filters pass; the finally block uses it to decide whether the
            // process is reported.
            var isProcessFiltered = false;
            
            try
            {
                // The ps output supplies virtual memory, so the status file is read only for
                // entries that lack it, such as those from the local /proc listing.
                if (!info.VirtualMemoryBytes.HasValue)
                {
                    string status = await _procReadService.GetRawFileContent(
                        string.Format(ProcStatusPath, info.Pid), cancellationToken, client);
                    ProcParser.FillProcessInfoFromStatus(info, status);
                }

                // Only a warning: the swapped series is still emitted later with a value of 0.
                if (!info.SwappedMemoryBytes.HasValue)
                {
                    Logger.LogWarning(
                        $"Process {info.ProcessName} is not support swap or value of VmSwap is not accessible on your kernel (version < 3.14).");
                }

                // Name match ignores case; an empty config name lets every process through this
                // check.
                if (!string.IsNullOrEmpty(filterConfig.Name) &&
                    !string.Equals(info.ProcessName, filterConfig.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Unless the user is "all" (any case), the UID must equal that of the configured
                // user for this config name. First throws when no such user exists in /etc/passwd;
                // the catch below logs it and the process is not reported.
                if (!string.Equals(filterConfig.User, "all", StringComparison.OrdinalIgnoreCase) &&
                    info.Uid != processesWithUserUids.First(x => filterConfig.Name == x.ProcessName && filterConfig.User == x.UserName).UserUid)
                {
                    return;
                }

                // Looks up the name by UID across all pairs, so when two passwd entries share a
                // UID the first one listed wins.
                info.UserName = processesWithUserUids.FirstOrDefault(x => x.UserUid == info.Uid).UserName;

                // The command line is read only when a regex is configured, so unfiltered configs
                // avoid one file read per process.
                if (!string.IsNullOrEmpty(filterConfig.CommandLineMatchRegex))
                {
                    string cmdline = await _procReadService.GetRawFileContent(
                        string.Format(ProcCmdlinePath, info.Pid), cancellationToken, client);

                    // A process with an empty command line never matches a command-line filter.
                    if (string.IsNullOrEmpty(cmdline))
                    {
                        return;
                    }

                    // Regex.IsMatch is not anchored, so the pattern may match anywhere in the
                    // command line; a whitespace-only pattern rejects every process.
                    if (string.IsNullOrWhiteSpace(filterConfig.CommandLineMatchRegex) ||
                        !Regex.IsMatch(cmdline, filterConfig.CommandLineMatchRegex))
                    {
                        return;
                    }
                }

                // Set before the remaining reads, so a process that passed the filters is still
                // reported with partial data if a later read fails.
                isProcessFiltered = true;
                string stat = await _procReadService.GetRawFileContent(
                    string.Format(ProcStatPath, info.Pid), cancellationToken, client);
                // Must come before CalcProcUptime, which uses the start ticks parsed from the stat
                // file.
                ProcParser.FillProcessInfoFromStat(info, filterConfig.Name, stat);

                CalcProcUptime(info);

                // Stored in FilesCount, which GenerateMetrics emits as proc_open_filedesc when it
                // is not null.
                info.FilesCount = await _procReadService.GetProcFilesCount(
                    string.Format(ProcFdCountPath, info.Pid), cancellationToken, client);

                string ioStat = await _procReadService.GetRawFileContent(
                    string.Format(ProcIoPath, info.Pid), cancellationToken, client);
                ProcParser.FillProcessInfoFromIo(info, ioStat);
            }
            
            catch (Exception e)
            {
                // Errors for one process are logged and do not stop the others or the config.
                Logger.LogWarning("Error while scrape data for {Category} metrics: {Message}", Category, e.Message);
            }
            finally
            {
                // A process without a state is dropped even when it passed the filters, since the
                // proc_state series could not mark any state for it.
                if (isProcessFiltered && !string.IsNullOrEmpty(info.State))
                {
                    processesData.Add(info);
                }
                
                isProcessFiltered = false;
                // Releasing here, on every exit path, returns the slot taken by ProcessProcs.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Adds this config's series to metrics. Every series carries the config name and common
        /// labels; per-process series add pid, and from proc_uptime on also user when it is known.
        /// </summary>
        private void GenerateMetrics(
            IDictionary<string, IList<MetricItem>> metrics,
            IEnumerable<ProcParser.ProcessInfo> processesData,
            ProcessConfig filterConfig,
            IDictionary<string, string> commonLabels,
            string[] states,
            MetricCollectorOptions options)
        {
            // TryAdd keeps the config name when common labels also contain a "name" key.
            var commonCriteriaLabels = new Dictionary<string, string>
            {
                ["name"] = filterConfig.Name
            };

            foreach (KeyValuePair<string, string> label in commonLabels)
            {
                commonCriteriaLabels.TryAdd(label.Key, label.Value);
            }
            
            // proc_num holds the number of processes that passed this config; no series is written
            // when none did.
            if (processesData.Any())
            {
                var procNumMetric = new MetricItem
                {
                    Labels = commonCriteriaLabels,
                    Value = processesData.Count(),
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds,
                };
                
                if (!metrics.ContainsKey("proc_num"))
                {
                    metrics.Add("proc_num", []);
                }
                metrics["proc_num"].Add(procNumMetric);
            }
            
            // One set of series is built per process; labels present in both dictionaries keep the
            // value added first.
            foreach (ProcParser.ProcessInfo procInfo in processesData)
            {
                var procCriteriaLabels = new Dictionary<string, string>
                {
                    ["pid"] = $"{procInfo.Pid}"
                };

                foreach (KeyValuePair<string, string> label in commonCriteriaLabels)
                {
                    procCriteriaLabels.TryAdd(label.Key, label.Value);
                }

                // proc_num_threads holds this same dictionary instance, so the "user" label added
                // below also shows up on it.
                if (procInfo.ThreadsCount is not null)
                {
                    var procNumThreads = new MetricItem
                    {
                        Labels = procCriteriaLabels,
                        Value = procInfo.ThreadsCount.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds,
                    };
               
                    if (!metrics.ContainsKey("proc_num_threads"))
                    {
                        metrics.Add("proc_num_threads", []);
                    }

                    metrics["proc_num_threads"].Add(procNumThreads);
                }

                if (!string.IsNullOrEmpty(procInfo.UserName))
                {
                    procCriteriaLabels.Add("user", procInfo.UserName);
                }

                // The value is MinStartTime as set by CalcProcUptime, the earliest computed start
                // time in seconds on the boot-time scale.
                var procUptimeMetric = new MetricItem
                {
                    Labels = procCriteriaLabels,
                    Value = procInfo.MinStartTime,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds,
                };

                if (!metrics.ContainsKey("proc_uptime"))
                {
                    metrics.Add("proc_uptime", []);
                }
                metrics["proc_uptime"].Add(procUptimeMetric);

                // Writes one series per known state: for example, with three state names and a
                // matching State, one series is 1 and the other two are 0; a State that matches no
                // name gives all zeros.
                foreach (string state in states)
                {
                    bool currentState = string.Equals(state, procInfo.State, StringComparison.OrdinalIgnoreCase);
                    
                    // A fresh dictionary per series, with "state" added first so process labels
                    // cannot replace it.
                    var procStateMetric = new MetricItem
                    {
                        Labels = new Dictionary<string, string>
                        {
                            ["state"] = state,
                        },
                        Value = currentState ? 1 : 0,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds,
                    };

                    foreach (KeyValuePair<string, string> label in procCriteriaLabels)
                    {
                        procStateMetric.Labels.TryAdd(label.Key, label.Value);
                    }
                    
                    if (!metrics.ContainsKey("proc_state"))
                    {
                        metrics.Add("proc_state", []);
                    }
                    metrics["proc_state"].Add(procStateMetric);
                }
                
                /* CPU */
                if (string.Equals(filterConfig.Type, "system", StringComparison.OrdinalIgnoreCase) &&
                    procInfo.SystemTime is not null &&
                    _clockTicksPerSecond is not null)
                {
                    // Type "system" reports kernel-mode ticks divided by the tick rate, so 50
                    // ticks at 100 per second give 0.5 seconds. A Type other than system, user or
                    // total gives no CPU series.
                    var procCpuSysMetric = new MetricItem
                    {
                        Labels = new Dictionary<string, string>
                        {
                            ["mode"] = "system",
                        },
                        Value = procInfo.SystemTime.Value / _clockTicksPerSecond.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds,
                    };
              
                    foreach (KeyValuePair<string, string> label in procCriteriaLabels)
                    {
                        procCpuSysMetric.Labels.TryAdd(label.Key, label.Value);
                    }
              
                    if (!metrics.ContainsKey("proc_cpu_seconds_total"))
                    {
                        metrics.Add("proc_cpu_seconds_total", []);
                    }
              
                    metrics["proc_cpu_seconds_total"].Add(procCpuSysMetric);
                }
              
                if (string.Equals(filterConfig.Type, "user", StringComparison.OrdinalIgnoreCase) &&
                    procInfo.UserTime is not null &&
                    _clockTicksPerSecond is not null)
                {
                    // Type "user" reports user-mode ticks converted to seconds in the same way,
                    // under mode "user".
                    var procCpuUserMetric = new MetricItem
                    {
                        Labels = new Dictionary<string, string>
                        {
                            ["mode"] = "user",
                        },
                        Value = procInfo.UserTime.Value / _clockTicksPerSecond.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds,
                    };
              
                    foreach (KeyValuePair<string, string> label in procCriteriaLabels)
                    {
                        procCpuUserMetric.Labels.TryAdd(label.Key, label.Value);
                    }
              
                    if (!metrics.ContainsKey("proc_cpu_seconds_total"))
                    {
                        metrics.Add("proc_cpu_seconds_total", []);
                    }
              
                    metrics["proc_cpu_seconds_total"].Add(procCpuUserMetric);
                }
              
                if (string.Equals(filterConfig.Type, "total", StringComparison.OrdinalIgnoreCase) &&
                    procInfo.SystemTime is not null &&
                    procInfo.UserTime is not null &&
                    _clockTicksPerSecond is not null)
                {
                    // Type "total" sums both tick counts before dividing: 250 user and 50 system
                    // ticks at 100 per second give 3.0 seconds.
                    var procCpuTotalMetric = new MetricItem
                    {
                        Labels = new Dictionary<string, string>
                        {
                            ["mode"] = "total",
                        },
                        Value = (procInfo.SystemTime.Value + procInfo.UserTime.Value) / _clockTicksPerSecond.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds,
                    };
                    
                    foreach (KeyValuePair<string, string> label in procCriteriaLabels)
                    {
                        procCpuTotalMetric.Labels.TryAdd(label.Key, label.Value);
                    }
                    
                    if (!metrics.ContainsKey("proc_cpu_seconds_total"))
                    {
                        metrics.Add("proc_cpu_seconds_total", []);
                    }
                    
                    metrics["proc_cpu_seconds_total"].Add(procCpuTotalMetric);
                }
              
                /* Memory */
                var procMemoryResidentBytesMetric = new MetricItem
                {
                    Labels = new Dictionary<string, string>
                    {
                        ["type"] = "resident",
                    },
                    Value = procInfo.ResidentMemoryBytes ?? 0,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds,
                };
              
                // The resident, virtual and swapped series are always written, with 0 standing in
                // when a value could not be read.
                foreach (KeyValuePair<string, string> label in procCriteriaLabels)
                {
                    procMemoryResidentBytesMetric.Labels.TryAdd(label.Key, label.Value);
                }
              
                if (!metrics.ContainsKey("proc_memory_bytes"))
                {
                    metrics.Add("proc_memory_bytes", []);
                }
                metrics["proc_memory_bytes"].Add(procMemoryResidentBytesMetric);
              
                var procMemoryVirtualBytesMetric = new MetricItem
                {
                    Labels = new Dictionary<string, string>
                    {
                        ["type"] = "virtual",
                    },
                    Value = procInfo.VirtualMemoryBytes ?? 0,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds,
                };
              
                foreach (KeyValuePair<string, string> label in procCriteriaLabels)
                {
                    procMemoryVirtualBytesMetric.Labels.TryAdd(label.Key, label.Value);
                }
              
                if (!metrics.ContainsKey("proc_memory_bytes"))
                {
                    metrics.Add("proc_memory_bytes", []);
                }
                metrics["proc_memory_bytes"].Add(procMemoryVirtualBytesMetric);
              
                var procMemorySwappedMetric = new MetricItem
                {
                    Labels = new Dictionary<string, string>
                    {
                        ["type"] = "swapped",
                    },
                    Value = procInfo.SwappedMemoryBytes ?? 0,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds,
                };
              
                foreach (KeyValuePair<string, string> label in procCriteriaLabels)
                {
                    procMemorySwappedMetric.Labels.TryAdd(label.Key, label.Value);
                }
              
                if (!metrics.ContainsKey("proc_memory_bytes"))
                {
                    metrics.Add("proc_memory_bytes", []);
                }
                metrics["proc_memory_bytes"].Add(procMemorySwappedMetric);
              
                // Read and write byte totals, parsed from /proc/<pid>/io, are written only when
                // they were read.
                if (procInfo.ReadBytes is not null)
                {
                    var procReadBytesMetric = new MetricItem
                    {
                        Labels = procCriteriaLabels,
                        Value = procInfo.ReadBytes.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds,
                    };
              
                    if (!metrics.ContainsKey("proc_read_bytes_total"))
                    {
                        metrics.Add("proc_read_bytes_total", []);
                    }
                    metrics["proc_read_bytes_total"].Add(procReadBytesMetric);
                }
              
                if (procInfo.WriteBytes is not null)
                {
                    var procWriteBytesMetric = new MetricItem
                    {
                        Labels = procCriteriaLabels,
                        Value = procInfo.WriteBytes.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds,
                    };
              
                    if (!metrics.ContainsKey("proc_write_bytes_total"))
                    {
                        metrics.Add("proc_write_bytes_total", []);
                    }
                    metrics["proc_write_bytes_total"].Add(procWriteBytesMetric);
                }
                // Open descriptor count is written only when GetProcFilesCount returned a value.
                if (procInfo.FilesCount is not null)
                {
                    var procFilesCountMetric = new MetricItem
                    {
                        Labels = procCriteriaLabels,
                        Value = procInfo.FilesCount.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds,
                    };
              
                    if (!metrics.ContainsKey("proc_open_filedesc"))
                    {
                        metrics.Add("proc_open_filedesc", []);
                    }
                    metrics["proc_open_filedesc"].Add(procFilesCountMetric);
                }
            }
        }
    }
}
