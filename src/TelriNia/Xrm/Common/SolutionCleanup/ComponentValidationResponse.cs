/*
 * Data shape for the JSON that ComponentValidator reads back from the configured value field.
 */
namespace TelriNia.Xrm.Common.SolutionCleanup
{
    public class ComponentValidationResponse
    {
        public ComponentValidationResponse()
        {

        }

        public bool AnyExist { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}
