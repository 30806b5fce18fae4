namespace BelbeTra.CNC
{
    /// <summary>
    /// The machine state from the status report; none until the first one, or for a state that is
    /// not listed here.
    /// </summary>
    public enum CurrentStatus
    {
        none,
        idle,
        Run
    }
}
