namespace Vallaza.Agent.Service.Infrastructure;

/// <summary>Registered by AddAgentCore; nothing reads hardware through it yet.</summary>
public sealed class HardwareReader
{
}
