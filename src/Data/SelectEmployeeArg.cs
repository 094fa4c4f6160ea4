/*
 * Carries a document item, an optional employee ID and an action flag.
 */
namespace ProductionApp.Data
{
    public class SelectEmployeeArg
    {
        public ProductionDocumentItem DocumentItem { get; set; }
        public long? EmployeeID { get; set; }
        public bool IsTakeFromShowcaseAction { get; set; }
    }
}
