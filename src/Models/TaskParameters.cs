using System;
using System.Collections.Generic;
using System.Threading;
using Agent.Plugins.NodeInfo.Models.Configs;

namespace Agent.Plugins.NodeInfo.Models;

/// <summary>
/// Parameters of plugin task.
/// </summary>
public class TaskParameters
{
    /// <summary>
    /// Synchronization identifier for logging.
    /// </summary>
    public Guid SyncUuid { get; set; } = Guid.Empty;

    /// <summary>
    /// Source identifier of task for reply message.
    /// </summary>
    public long? ConfigItemId { get; set; }

    /// <summary>
    /// Timeout for metrics scrapping.
    /// </summary>
    public string ScrapeTimeout { get; set; } = "10s";

    /// <summary>
    /// Labels for using in metric context logging.
    /// </summary>
    public Dictionary<string, string> Labels { get; set; } = new();

    /// <summary>
    /// Ssh config for connecting to target service.
    /// </summary>
    public SshConfig? SshConfig { get; set; }

    /// <summary>
    /// Metrics scrapping config.
    /// </summary>
    public ScrapeConfigWithCategories? ScrapeConfig { get; set; }

    /// <summary>
    /// Cancellation token of current task.
    /// </summary>
    public CancellationToken CancellationToken { get; set; } = CancellationToken.None;
}
