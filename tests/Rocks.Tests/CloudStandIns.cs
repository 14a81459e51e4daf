using Rocks.RocksServices;

namespace Rocks.Tests;

/// <summary>
/// Connection settings that point the program at the stand-ins of stubs/start-standins.sh (Azurite, stubs/CloudServer),
/// with tables of their own for each test.
/// </summary>
internal static class CloudStandIns
{
    public const string ClientSecret = "rocks-standin-secret";

    public static RocksServiceClient.ConnectionSettings NewSettings()
    {
        // Azure.Identity's own authority-host setting: the token endpoint of stubs/CloudServer
        Environment.SetEnvironmentVariable("AZURE_AUTHORITY_HOST", "https://127.0.0.1:7443");
        // These are the first 10 hex digits of a new GUID, so each call gets tables such as
        // "Regioni3f2a9c01be". The "N" format has no hyphens, so names stay letters and digits as
        // Azure table names require.
        var suffix = Guid.NewGuid().ToString("N").Substring(0, 10);
        return new RocksServiceClient.ConnectionSettings
        {
            ServiceUrlIstat = "https://127.0.0.1:10002/devstoreaccount1",
            ServiceUrlSin = "https://127.0.0.1:10002/devstoreaccount1",
            TenantId = "00000000-0000-0000-0000-000000000001",
            ClientId = "00000000-0000-0000-0000-000000000002",
            AuthenticationScope = "https://storage.azure.com/.default",
            IstatTableRegioni = "Regioni" + suffix,
            IstatTableProvince = "Province" + suffix,
            IstatTableComuni = "Comuni" + suffix,
            IstatTableStats = "Stats" + suffix,
            SinTableSin = "Sin" + suffix,
            FunzioniCloudUrl = "http://127.0.0.1:7071/api",
            FunzioniCloudPing = "Ping",
            FunzioniCloudRegistrazione = "Register",
            FunzioniCloudCheckRegistrazione = "CheckRegistration",
            FunzioniCloudBroadcastMessages = "BroadcastMessages",
        };
    }

    /// <summary>Saves the settings in the working session's database and makes their (empty) tables in Azurite.</summary>
    public static async Task<RocksServiceClient.ConnectionSettings> SaveAsync(RocksServiceClient.ConnectionSettings settings = null)
    {
        // With no settings given, a fresh set with its own table names is used.
        settings ??= NewSettings();
        await RocksServiceClient.Current.SaveConnectionSettings(settings, ClientSecret, new Entities.ProxySettings());
        // CreateIfNotExistsAsync leaves an existing table as it is, so saving the same settings
        // twice is harmless.
        foreach (var table in new[] { settings.IstatTableRegioni, settings.IstatTableProvince, settings.IstatTableComuni, settings.IstatTableStats })
            await RocksServiceClient.Current.GetTableClient(RocksServiceClient.SourceTypes.Istat, table).CreateIfNotExistsAsync();
        await RocksServiceClient.Current.GetTableClient(RocksServiceClient.SourceTypes.Sin, settings.SinTableSin).CreateIfNotExistsAsync();
        return settings;
    }
}
