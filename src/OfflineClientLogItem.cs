namespace ProductionApp
{
    /// <summary>
    /// A log line kept in the local database until the service has it.
    /// </summary>
    public class OfflineClientLogItem : BaseItem
    {
        public string Message { get; set; }
        public string CallStack { get; set; }
        public bool IsError { get; set; }
        public string ErrorCode { get; set; }
    }
}
