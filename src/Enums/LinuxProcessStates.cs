namespace Agent.Plugins.NodeInfo.Enums;

/// <summary>
/// Process states, as ProcParser maps the kernel's one-letter states.
/// </summary>
public enum LinuxProcessStates
{
    Running,
    Sleeping,
    Waiting,
    Zombie,
    Other
}
