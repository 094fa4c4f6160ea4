using System.Threading.Tasks;

namespace ProductionApp.Data
{
	/// <summary>
	/// Request results carry an error text alongside their data.
	/// </summary>
	public interface IRequestResult
	{
		string Error { get; set; }
	}
}

namespace ProductionApp.Interfaces
{
	public interface ICloseApplication
	{
		void CloseApplication();
	}

	public interface IQrScanningService
	{
		/// <summary>
		/// Returns the scanned text asynchronously.
		/// </summary>
		Task<string> ScanAsync();
	}
}
