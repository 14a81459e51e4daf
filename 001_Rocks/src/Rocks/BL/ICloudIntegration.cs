/*
 * Contract for a component that is started and ended asynchronously, accepts enqueued work and
 * raises an event when data is available.
 */
using Rocks.Entities;
using System.Text.Json;
using System.Threading.Tasks;

namespace Rocks.BL
{
    public interface ICloudIntegration
    {
        public event CloudIntegration.CloudIntegrationHandler DataAvailable;
        public void EnqueueFunctions(CloudIntegration.EnqueueInfo enqueueInfo);
        public Task Start();
        public Task End();
    }
}
