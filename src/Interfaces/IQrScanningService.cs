/*
 * Scanner abstraction; ScanAsync yields the read text, or null when nothing was read.
 */
using System.Threading.Tasks;

namespace ProductionApp.Interfaces
{
	public interface IQrScanningService
	{
		Task<string> ScanAsync();
	}
}
