/*
 * Carries the outcome of one cloud call to DataAvailable subscribers. Function names the call, and
 * only the matching nested info is filled in on success; on failure both stay null.
 */
namespace Rocks.BL
{
    public class CloudIntegrationData
    {
        public bool IsWorkingConnection { get; set; }
        public RegistrationData RegistrationInfo { get; set; }

        public BroadcastingData BroadcastingInfo { get; set; }

        public CloudIntegration.FunctionTypes Function { get; set; }

        public class RegistrationData
        {
            public bool UserRegistered { get; set; }

            public bool isEmailWaitingToBeConfirmed { get; set; } 
        }

        public class BroadcastingData
        {
            public string[] Messages { get; set; }
        }
    }
}
