/*
 * Lets shared code ask the platform to close the app.
 */
namespace ProductionApp.Interfaces
{
	public interface ICloseApplication
	{
		void CloseApplication();
	}
}
