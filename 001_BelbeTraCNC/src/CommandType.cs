namespace BelbeTra.CNC
{
    /// <summary>
    /// What a queued command is for. Only GCode moves the expected position.
    /// </summary>
    public enum CommandType
    {
        GCode,
        Control,
        Statistics
    }
}
