namespace ProductionApp.Data.MetaData
{
    /// <summary>
    /// The service's answer to a sale point key: Result tells whether the key is known.
    /// </summary>
    public class CheckProductionAppKeyResponse : IRequestResult
    {
        public bool Result { get; set; }
        public string Error { get; set; }
        public string SalePointName { get; set; }
    }
}
