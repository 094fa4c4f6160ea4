/*
 * Wraps an Employee for display, copying its ID and FullName only; ShortName is not carried over.
 */
namespace ProductionApp
{
    public class EmployeeItem
    {
        public EmployeeItem(Data.MetaData.Employee employee)
        {
            ID = employee.ID;
            FullName = employee.FullName;
        }

        public long ID { get; set; }
        public string FullName { get; set; }
    }
}
