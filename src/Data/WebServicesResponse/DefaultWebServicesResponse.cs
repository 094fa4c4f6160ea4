/*
 * Reply type holding only Error, for calls that return nothing else.
 */
namespace ProductionApp.Data.WebServicesResponse
{
    public class DefaultWebServicesResponse : IRequestResult
    {
        public string Error { get; set; }
    }
}
