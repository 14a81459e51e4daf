/*
 * Tests the cloud integration and its connection settings against the local services that
 * CloudStandIns points to. They cover registration checks before and after Register, broadcast
 * messages, an unreachable functions address, the round trip of the saved settings with their
 * encrypted secret, and ProxyServerHandler restoring HttpClient.DefaultProxy. RunUntil starts an
 * ICloudIntegration, collects the data of its DataAvailable events and ends it.
 */
using Microsoft.EntityFrameworkCore;
using Rocks.BL;
using Rocks.RocksServices;
using Xunit;

namespace Rocks.Tests;

/// <summary>Registration, broadcast messages and connection settings against the stand-ins (stubs/start-standins.sh).</summary>
public class CloudTests
{
    /// <summary>
    /// Returns the data of the first events DataAvailable events in arrival order. The completion
    /// source runs continuations asynchronously, so the test does not resume inside the handler.
    /// WaitAsync throws TimeoutException after 40 seconds if fewer events arrive, and the finally
    /// block calls End on that path too.
    /// </summary>
    private static async Task<List<CloudIntegrationData>> RunUntil(ICloudIntegration cloud, int events)
    {
        var data = new List<CloudIntegrationData>();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        cloud.DataAvailable += async (sender, e) =>
        {
            data.Add(e.Data);
            // Only the event that brings the count exactly to events ends the run; with events 2,
            // the first event only adds its data.
            if (data.Count == events)
            {
                await cloud.End(); // inside the handler: the queue takes no further function
                done.TrySetResult();
            }
        };
        await cloud.Start();
        try { await done.Task.WaitAsync(TimeSpan.FromSeconds(40)); }
        finally { await cloud.End(); }
        return data;
    }

    [Fact]
    public async Task CheckRegistration_NotRegisteredUntilRegister_AndBroadcastMessagesFollow()
    {
        using var db = await TestDb.CreateAsync();
        await CloudStandIns.SaveAsync();

        // Two events are awaited: first the registration check, then the broadcast messages, the
        // order the asserts rely on.
        var first = await RunUntil(db.Session.CloudIntegration, 2);
        Assert.Equal(CloudIntegration.FunctionTypes.CheckRegistration, first[0].Function);
        Assert.True(first[0].IsWorkingConnection);
        Assert.False(first[0].RegistrationInfo.UserRegistered);
        Assert.Equal(CloudIntegration.FunctionTypes.BroadcastMessages, first[1].Function);
        Assert.Contains("Servizio cloud locale (stand-in) attivo.", first[1].BroadcastingInfo.Messages);

        // Register is given the session's own access code, so the later registration check can
        // find this registration.
        var response = await new Functions().Register(new Functions.RegisterRequest
        {
            Nome = "Anna", Cognome = "Rossi", Professione = "Geologa", Societa = "ARPA", CategoriaAttivita = "ARPA / APPA",
            Email = "anna.rossi@example.it", AccessCode = await db.Session.Registration.GetAccessCodeAsync()
        });
        Assert.True(response.Result);

        await db.OpenSessionAsync(); // the program started again: same access code, new check
        var second = await RunUntil(db.Session.CloudIntegration, 1);
        Assert.True(second[0].RegistrationInfo.UserRegistered);
    }

    [Fact]
    public async Task CheckRegistration_FunctionsUnreachable_ReportsNoConnection()
    {
        using var db = await TestDb.CreateAsync();
        var settings = CloudStandIns.NewSettings();
        // Only the functions address is moved, to one the test expects to be unreachable; the
        // table settings stay valid.
        settings.FunzioniCloudUrl = "http://127.0.0.1:9/api";
        await RocksServiceClient.Current.SaveConnectionSettings(settings, CloudStandIns.ClientSecret, new Entities.ProxySettings());

        var data = await RunUntil(db.Session.CloudIntegration, 1);
        // Even without a connection, an event still arrives; it is flagged as not working and has
        // no registration info.
        Assert.False(data[0].IsWorkingConnection);
        Assert.Null(data[0].RegistrationInfo);
    }

    [Fact]
    public async Task ConnectionSettings_ReadBackWithSecretDecrypted_TestConnectionNeedsTheRightSecret()
    {
        using var db = await TestDb.CreateAsync();
        var settings = await CloudStandIns.SaveAsync();

        var read = RocksServiceClient.Current.GetConnectionSettings();
        // Every public property must read back equal, except UserManualUrl and TechnicalGuideUrl,
        // which are left out of the comparison.
        foreach (var property in typeof(RocksServiceClient.ConnectionSettings).GetProperties().Where(p => p.Name != nameof(settings.UserManualUrl) && p.Name != nameof(settings.TechnicalGuideUrl)))
            Assert.Equal(property.GetValue(settings), property.GetValue(read));
        Assert.Equal(CloudStandIns.ClientSecret, RocksServiceClient.Current.GetClientSecretDecrypted());
        // No stored setting holds the secret as plain text, though GetClientSecretDecrypted gives
        // it back.
        Assert.False(await db.DbContext.GlobalSettings.AnyAsync(s => s.SettingValue.Contains(CloudStandIns.ClientSecret)));

        // TestConnection takes the secret as an argument, so the same settings pass with the saved
        // secret and fail with any other.
        Assert.True(await RocksServiceClient.Current.TestConnection(read, CloudStandIns.ClientSecret, new Entities.ProxySettings()));
        Assert.False(await RocksServiceClient.Current.TestConnection(read, "wrong-secret", new Entities.ProxySettings()));
    }

    [Fact]
    public void ProxyServerHandler_OverlappingHandlersDisposedInOrder_RestoreTheOriginalProxy()
    {
        // The handlers overlap, the second made while the first is live, and are disposed in
        // creation order rather than reverse; Assert.Same then requires the very proxy instance
        // seen before.
        var original = System.Net.Http.HttpClient.DefaultProxy;
        var first = new ProxyServerHandler(new Entities.ProxySettings { ProxyHttp = "http://127.0.0.1:3128" });
        var second = new ProxyServerHandler(new Entities.ProxySettings { ProxyHttp = "http://127.0.0.1:3129" });
        first.Dispose();
        second.Dispose();
        Assert.Same(original, System.Net.Http.HttpClient.DefaultProxy);
    }
}
