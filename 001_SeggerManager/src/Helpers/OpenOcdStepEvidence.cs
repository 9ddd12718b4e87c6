namespace SeggerManager.Helpers;

/// <summary>
/// Phases of one outermost operation, shared by its nested SeggerOperationContext scopes: the
/// phase last begun names where a failure happened, and the completed phases say how far it got.
/// </summary>
internal sealed class OpenOcdStepEvidence
{
    private readonly List<string> _completed = [];

    /// <summary>
    /// The phase last begun, completed or not; null before any phase.
    /// </summary>
    internal string? Phase { get; private set; }

    internal string CompletedPhases => _completed.Count == 0 ? "none" : string.Join(", ", _completed);

    internal string EraseResult => AppendTo("J-Link main/work flash erased");

    internal string ProgramResult => AppendTo("J-Link target programmed");

    internal void BeginPhase(string name) => Phase = name;

    /// <summary>
    /// Completes the phase last begun; a phase never completed stays out of the list, so a failed
    /// phase is named by Phase only.
    /// </summary>
    internal void CompletePhase()
    {
        if (Phase is not null) _completed.Add(Phase);
    }

    internal string AppendTo(string message) => $"{message}; completed phases: {CompletedPhases}";
}
