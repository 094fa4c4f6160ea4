/*
 * Shared by reply types so any reply's Error is read alike.
 */
namespace ProductionApp.Data
{
	public interface IRequestResult
	{
		string Error { get; set; }
	}
}
