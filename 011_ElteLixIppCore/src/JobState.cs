namespace ElteLix.IppCore
{
    /// <summary>
    /// Protocol job-state values 3 to 9. Callers compare them with &lt;, so every state from
    /// Canceled on counts as finished.
    /// </summary>
    public enum JobState
    {
        Pending = 3,
        PendingHeld = 4,
        Processing = 5,
        ProcessingStopped = 6,
        Canceled = 7,
        Aborted = 8,
        Completed = 9,
    }
}
