namespace ProductionApp
{
    /// <summary>
    /// The "completed" codes of ProductionDocument for a finished task.
    /// </summary>
    public enum SubDocType : long
    {
        SubProduct = 81364,
        Other = 80194
    }
}
