using System.Net.NetworkInformation;

namespace Rocks.Utils
{
    /// <summary>
    /// Informazioni sull'hardware della macchina
    /// </summary>
    public static class Hardware
    {
        /// <summary>
        /// Indirizzo MAC della prima scheda di rete attiva (non loopback); null se non ce n'è
        /// </summary>
        public static string GetMACAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up)
                .OrderBy(n => n.Id)
                .Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(a => !string.IsNullOrWhiteSpace(a) && a.Trim('0').Length > 0);
        }
    }
}
