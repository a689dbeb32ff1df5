using AlviZa.Api;
using AlviZa.Models;
using AlviZa.ViewModels;
using KeyApiStub;

namespace AlviZa.Tests;

/// <summary>
/// The key API stand-in, started once for the test assembly on a fixed port. KeyApi reads
/// ALVIZA_API_URL once, so it is set here before anything touches KeyApi; the app's data
/// folder (LocalApplicationData) goes to a temp folder.
/// </summary>
internal static class StubApi
{
    public const string Url = "http://127.0.0.1:5077";
    public static readonly KeyApiStubServer Server;

    static StubApi()
    {
        Environment.SetEnvironmentVariable("ALVIZA_API_URL", Url);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Path.Combine(Path.GetTempPath(), $"alviza-tests-{Environment.ProcessId}"));
        Server = new KeyApiStubServer(Url + "/");
        Server.Start();
    }
}

[Collection("AppFiles")]
public class AppActivationPurchaseTests
{
    private readonly KeyApiStubServer _stub = StubApi.Server;

    [Theory]
    [InlineData("ZENLETEC-A7K2-9QX4-5MZ1", true)]
    [InlineData("not a key", false)]
    public async Task Activation_refusal_shows_its_message(string key, bool wellFormed)
    {
        var vm = new MainViewModel { ActivationKey = key };

        await vm.ActivateAsync();

        ApiError expected = wellFormed ? new ApiError.NotFound() : new ApiError.InvalidFormat();
        Assert.Equal(ActivationPhase.Error, vm.ActivationPhase);
        Assert.Equal(MainViewModel.Describe(expected), vm.ActivationMessage);
        Assert.False(vm.HasSession);
    }

    [Fact]
    public async Task Purchase_waits_while_unpaid_and_moves_on_once_paid()
    {
        var opened = new List<string>();
        var vm = new MainViewModel
        {
            OpenUrl = opened.Add,
            PurchasePollInterval = TimeSpan.FromMilliseconds(300),
        };

        vm.BeginPurchase("3m");
        await vm.StartPurchaseAsync(null);

        Assert.Equal(PurchasePhase.AwaitingPayment, vm.PurchasePhase);
        Assert.Equal(Tariff.ByCode("3m")!.PriceRub, vm.PurchaseAmount);
        Assert.StartsWith(_stub.BaseUrl, vm.PurchasePayUrl);
        Assert.Equal([vm.PurchasePayUrl!], opened);

        await vm.CheckPurchaseNow();
        Assert.Equal(PurchasePhase.AwaitingPayment, vm.PurchasePhase);

        // The periodic check sees the payment; the order's key goes through activation,
        // which the stand-in refuses.
        _stub.MarkPaid(vm.PurchaseOrderId!);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (vm.PurchasePhase is PurchasePhase.AwaitingPayment or PurchasePhase.Activating
               && DateTime.UtcNow < deadline)
            await Task.Delay(50);

        Assert.Equal(PurchasePhase.Error, vm.PurchasePhase);
        Assert.True(vm.IsDone);
        Assert.NotEqual("", vm.ActivationKey);
        Assert.Equal(MainViewModel.Describe(new ApiError.NotFound()), vm.ActivationMessage);
    }

    [Theory]
    [InlineData("""{"error":"device_limit_reached","detail":{"limit":3,"active":3}}""", 3, 3)]
    [InlineData("""{"detail":{"error":"device_limit_reached","limit":2,"active":1}}""", 2, 1)]
    public void Device_limit_error_carries_limit_and_active(string body, int limit, int active)
    {
        Assert.Equal(new ApiError.DeviceLimitReached(limit, active), KeyApiClient.ParseErrorBody(403, body));
    }
}
