namespace ElraBex.Models
{
    /// <summary>
    /// What a condition publish does: skip it, write, or clear the blockers first and then write.
    /// </summary>
    public enum ExecuteAction
    {
        SkipWriting,
        Write,
        WriteButClearBlockersFirst
    }
}
