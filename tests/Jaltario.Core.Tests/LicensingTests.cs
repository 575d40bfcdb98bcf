/*
 * Runs the licence client and the licence rules against an in-memory store and a scripted HTTP
 * handler, so no real server or file is touched. The Client helper returns the client together
 * with its store and handler. The store's save count then shows whether anything was persisted,
 * and the handler's path list shows which endpoints were called. The last test calls the static
 * rule evaluator directly with hand-made payloads to pin the order in which failures are reported.
 */
using System.Net;
using System.Text;
using Jaltario.Core.Licensing;

namespace Jaltario.Core.Tests;

public class LicensingTests
{
    private const string Server = "http://127.0.0.1:5080";
    private const string Refusal = """{"ok":false,"token":null,"error":"المفتاح غير معروف."}""";

    /// <summary>
    /// Keeps the state in a public field and counts Save calls, so a test can assert that nothing
    /// was persisted by checking Saves is zero.
    /// </summary>
    private sealed class MemoryStore(LicenseState state) : ILicenseStore
    {
        public LicenseState State = state;
        public int Saves;
        public LicenseState Load() => State;
        public void Save(LicenseState s) { State = s; Saves++; }
    }

    /// <summary>Answers every request the way the licence server's reply is given.</summary>
    private sealed class Reply(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<string> Paths = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The path is recorded before the answer is produced, so an answer that throws still
            // leaves its request listed.
            Paths.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(answer());
        }
    }

    private static HttpResponseMessage Json(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private static (LicenseClient Client, MemoryStore Store, Reply Server) Client(LicenseState state, Func<HttpResponseMessage> answer)
    {
        var store = new MemoryStore(state);
        var server = new Reply(answer);
        return (new LicenseClient(store, new HttpClient(server), JaltarioProducts.Institutes, "DEVICE", "1.0.0",
            JaltarioPlatform.LicensePublicKeyPem), store, server);
    }

    [Fact]
    public async Task RefusedActivationKeepsTheStateAndShowsTheServersError()
    {
        var (client, store, server) = Client(new LicenseState { ActivationKey = "OLD-KEY", ServerUrl = Server, Token = "old.token" },
            () => Json(Refusal));

        // The address ends in a slash, yet the recorded path below has no doubled slash, so
        // activation joins the address and the endpoint without repeating the slash.
        Assert.False(await client.ActivateAsync(Server + "/", "new-key"));

        Assert.Equal(["/api/v1/activate"], server.Paths);
        // A refused activation keeps the earlier key and token and, with zero saves, writes
        // nothing; only LastError changes, and it carries the server's error text as given.
        Assert.Equal(("OLD-KEY", "old.token"), (client.State.ActivationKey, client.State.Token));
        Assert.Equal("المفتاح غير معروف.", client.LastError);
        Assert.Equal(0, store.Saves);
    }

    [Fact]
    public async Task RefusedRenewalSetsTheKillSwitch()
    {
        var (client, store, _) = Client(new LicenseState { ActivationKey = "KEY", ServerUrl = Server }, () => Json(Refusal));

        // Unlike a refused activation, a refused renewal is persisted: RejectedByServer is saved
        // once, and Evaluate reports Rejected even though the state holds no token.
        Assert.Equal(RenewOutcome.Rejected, await client.RenewAsync());

        Assert.True(store.State.RejectedByServer);
        Assert.Equal(1, store.Saves);
        Assert.Equal(LicenseStatus.Rejected, client.Evaluate().Status);
    }

    [Theory]
    [InlineData("unreachable")]
    [InlineData("unsigned")]
    public async Task UnreachableOrUnsignedAnswerIsOfflineNotRejection(string kind)
    {
        var (client, store, _) = Client(new LicenseState { ActivationKey = "KEY", ServerUrl = Server },
            () => kind == "unreachable"
                ? throw new HttpRequestException("no route")
                : Json("""{"ok":true,"token":"eyJ9.c2ln","error":null}"""));

        // A thrown network error and an ok reply with a token the client does not accept both give
        // Offline and false, with no save and no kill switch.
        Assert.Equal(RenewOutcome.Offline, await client.RenewAsync());
        Assert.False(await client.ActivateAsync(Server, "KEY"));

        Assert.False(store.State.RejectedByServer);
        Assert.Equal(0, store.Saves);
        Assert.Equal(LicenseStatus.NotActivated, client.Evaluate().Status);
    }

    [Fact]
    public void OfflineClockOnlyMovesForwardAndOnlyTheOldServerIsMoved()
    {
        var seen = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        var (client, store, _) = Client(new LicenseState { ActivationKey = "KEY", ServerUrl = "https://OLD.example", LastSeenUtc = seen },
            () => Json(Refusal));

        // The earlier Touch and the non-matching ReplaceServer make no save; the later Touch and
        // the replacement make the two saves. The stored address differs from the matching
        // argument only in letter case, so the comparison ignores case.
        client.Touch(seen.AddDays(-3));
        client.ReplaceServer("https://other.example", "https://new.example");
        Assert.Equal(0, store.Saves);
        client.Touch(seen.AddDays(1));
        client.ReplaceServer("https://old.example", "https://new.example");

        Assert.Equal((seen.AddDays(1), "https://new.example", 2), (store.State.LastSeenUtc, store.State.ServerUrl, store.Saves));
    }

    [Fact]
    public void EvaluateChecksInOrderAndTheFirstFailureWins()
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        LicensePayload Payload(string device = "DEVICE", double offlineHours = 60, int subscriptionDays = 30, int issuedHoursAgo = 1,
            string product = JaltarioProducts.Institutes) =>
            new(1, product, "معهد", device, now.AddHours(-issuedHoursAgo), now.AddHours(offlineHours), now.AddDays(subscriptionDays));
        LicenseEvaluation Check(LicensePayload? p, DateTime? lastSeen = null) =>
            LicenseRules.Evaluate(p, JaltarioProducts.Institutes, "DEVICE", now, lastSeen ?? now.AddHours(-2));

        Assert.Equal(LicenseStatus.NotActivated, Check(null).Status);
        Assert.Equal(LicenseStatus.NotActivated, Check(Payload(product: "other")).Status);
        // The device mismatch wins although both limits have passed and lastSeen is a day ahead,
        // so the device is checked before the clock and the expiry dates.
        Assert.Equal(LicenseStatus.WrongDevice, Check(Payload("OTHER", -1, -1), now.AddDays(1)).Status);
        // lastSeen 16 minutes ahead counts as tampering while 14 minutes ahead still validates, so
        // the allowed drift lies between those two values.
        Assert.Equal(LicenseStatus.ClockTampered, Check(Payload(offlineHours: -1, subscriptionDays: -1), now.AddMinutes(16)).Status);
        Assert.Equal(LicenseStatus.ClockTampered, Check(Payload(issuedHoursAgo: -1)).Status);
        Assert.Equal(LicenseStatus.SubscriptionExpired, Check(Payload(offlineHours: -1, subscriptionDays: -1)).Status);
        Assert.Equal(LicenseStatus.OfflineExpired, Check(Payload(offlineHours: -1)).Status);
        var valid = Check(Payload(), now.AddMinutes(14));
        Assert.True(valid.IsValid);
        // 2.5 is the 60 offline hours left divided by 24.
        Assert.Equal(2.5, valid.OfflineDaysLeft);
    }
}
