/*
 * Employee record from the service; EmployeeItem keeps only its ID and FullName.
 */
namespace ProductionApp.Data.MetaData
{
    public class Employee
    {
        public long ID { get; set; }
        public string ShortName { get; set; }
        public string FullName { get; set; }
    }
}
