/*
 * Covers DatabaseService history, the ClientInfoService profile and online registration,
 * LicenseSecurityService trial and serial checks, and IcleanerApiService when the server is down.
 * The network cases use LoopbackServer or a port that nothing listens on. They check both the
 * returned result and whether any request went out.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using iCleaner.Models;
using iCleaner.Services;
using Xunit;

namespace iCleaner.Tests;

public class LicenceAndClientTests
{
    [Fact]
    public async Task History_IsNewestFirstWithinTheLimit_AndLifetimeTotalsSumAllRows()
    {
        // XDG_DATA_HOME points at an empty folder. The totals below assume the database there
        // starts with no rows.
        using var folder = new TestFolder("XDG_DATA_HOME");
        var db = new DatabaseService();
        for (int i = 1; i <= 3; i++)
            await db.InsertHistoryAsync(new CleanHistoryRecord { BytesFreed = i * 100, ItemsCount = i, DurationSeconds = 1, DetailsSummary = $"run {i}" });

        // A limit of 2 over 3 rows keeps the two newest, with the newest first.
        var history = await db.GetHistoryAsync(2);
        var (totalBytes, sessions) = await db.GetLifetimeStatsAsync();

        Assert.Equal(new[] { "run 3", "run 2" }, history.ConvertAll(r => r.DetailsSummary));
        // 100 + 200 + 300 = 600 bytes over 3 sessions. The lifetime totals ignore the limit used
        // above.
        Assert.Equal(600, totalBytes);
        Assert.Equal(3, sessions);
    }

    [Fact]
    public void ClientInfo_SaveThenLoad_GivesTheSavedProfileBack()
    {
        var info = ClientInfoService.Load();
        info.CompanyName = "Oficina Teste " + Guid.NewGuid().ToString("N")[..6];
        info.DocumentNumber = "12.345.678/0001-90";
        ClientInfoService.Save(info);

        var loaded = ClientInfoService.Load();

        Assert.Equal(info.CompanyName, loaded.CompanyName);
        Assert.Equal(info.DocumentNumber, loaded.DocumentNumber);
        // The hardware UUID survives the round trip unchanged.
        Assert.Equal(info.HardwareUuid, loaded.HardwareUuid);
    }

    [Fact]
    public async Task AutoRegister_SendsOnlyDocumentsOfElevenDigitsOrMore()
    {
        using var server = new LoopbackServer(_ => (200, Encoding.UTF8.GetBytes("{\"message\":\"ok\",\"device_id\":7}")));
        var api = new IcleanerApiService(server.BaseUrl + "api");
        var info = ClientInfoService.Load();

        // This has 10 digits once punctuation is ignored, so it is refused without a request. The
        // next value has 11 digits and is accepted.
        info.DocumentNumber = "123.456.789-0";
        Assert.False(await ClientInfoService.AutoRegisterOnlineAsync(api, info));
        Assert.Empty(server.Requests);

        info.DocumentNumber = "123.456.789-01";
        Assert.True(await ClientInfoService.AutoRegisterOnlineAsync(api, info));
        Assert.Equal(new[] { "/api/register" }, server.Requests);
        // A successful registration also marks the profile as registered.
        Assert.True(info.IsRegistered);
    }

    [Fact]
    public void Licence_AfterRegistration_RunsTheSevenDayOfflineTrial()
    {
        var licenceFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iCleanerLic.dll");
        // Removing the licence file first makes RegisterMachine start a fresh trial.
        File.Delete(licenceFile);

        LicenseSecurityService.RegisterMachine(AppDomain.CurrentDomain.BaseDirectory);
        var status = LicenseSecurityService.GetLicenseStatus();

        Assert.True(status.IsTrial);
        Assert.False(status.IsActivated);
        // Right after registration, the full 7 trial days remain and the licence counts as valid.
        Assert.Equal(7, status.DaysRemaining);
        Assert.True(status.IsValid);
    }

    [Theory]
    [InlineData("")]
    [InlineData("isto-nao-e-um-serial")]
    [InlineData("QUJDREVGR0g=")]
    public void ValidateSerial_RefusesEmptyAndGarbageSerials(string serial)
    {
        var (isValid, expiration, message) = LicenseSecurityService.ValidateSerial(serial);

        Assert.False(isValid);
        Assert.Null(expiration);
        Assert.False(string.IsNullOrWhiteSpace(message));
        // ActivateWithSerial refuses the same serials that ValidateSerial rejects.
        Assert.False(LicenseSecurityService.ActivateWithSerial(serial).Success);
    }

    [Fact]
    public async Task VerifyLicense_WithTheServerUnreachable_IsOfflineNotAuthorized()
    {
        var api = new IcleanerApiService($"http://127.0.0.1:{LoopbackServer.FreePort()}/api");

        // With the server down, the result is a status of "offline_error" and not authorized,
        // rather than an exception.
        var result = await api.VerifyLicenseAsync(LicenseSecurityService.GetCurrentMachineGuid());

        Assert.Equal("offline_error", result.Status);
        Assert.False(result.IsAuthorized);
    }
}
