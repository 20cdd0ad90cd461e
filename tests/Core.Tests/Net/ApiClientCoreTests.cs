/*
 * Exercises ApiClientCore against an in-process server shared by the whole class through
 * IClassFixture, with each test registering a user under a random address so tests never see each
 * other's accounts. Calls return dictionaries whose success, status and message entries the tests
 * read directly. The cases cover session storage and the OnTokensRefreshed event, a single
 * refresh-and-retry after a 401 even under concurrent calls, clearing the session when refresh
 * fails, password recovery through captured mail, byte downloads, how HTML pages, refused
 * connections and timeouts become messages, and the JWT expiry check.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using VelviNex.Shared.Net;
using Xunit;

namespace Core.Tests.Net;

public class ApiClientCoreTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _f;

    public ApiClientCoreTests(ServerFixture fixture) => _f = fixture;

    /// <summary>
    /// Returns the raw boxed status value without converting it.
    /// </summary>
    private static object? Status(Dictionary<string, object> r) => r["status"];

    /// <summary>Whether the server still takes this refresh token (asked through a client of its own).</summary>
    private async Task<bool> RefreshTokenWorks(string refreshToken)
    {
        using var probe = _f.Client();
        probe.SetRefreshToken(refreshToken);
        return (bool)(await probe.RefreshAsync())["success"];
    }

    [Fact]
    public async Task Register_and_login_store_the_session_and_failures_store_nothing()
    {
        using var api = _f.Client();
        var raised = new List<(string?, string?)>();
        // Records every (access, refresh) pair the client announces, so the count shows exactly
        // which calls replaced the session.
        api.OnTokensRefreshed += (a, r) => raised.Add((a, r));
        var email = Guid.NewGuid().ToString("N") + "@example.com";

        var reg = await api.RegisterAsync("Ana", email, "senha1");
        Assert.True((bool)reg["success"]);
        Assert.True(api.HasAccessToken && api.HasRefreshToken);
        // Registration stores both tokens and announces them once, with the same pair the client
        // now holds.
        Assert.Equal((api.CurrentAccessToken, api.CurrentRefreshToken), raised.Single());
        Assert.Equal(email, (await api.MeAsync())["email"]);

        var login = await api.LoginAsync(email, "senha1");
        Assert.Equal((true, 200L), ((bool)login["success"], Convert.ToInt64(Status(login))));
        // A successful login replaces the session and fires the event a second time.
        Assert.Equal(2, raised.Count);
        var refresh = api.CurrentRefreshToken!;

        var wrong = await api.LoginAsync(email, "errada");
        // A wrong password is reported as 401 invalid_credentials and leaves the stored session
        // untouched; the server still accepts the old refresh token.
        Assert.Equal((false, 401, "invalid_credentials"), ((bool)wrong["success"], Status(wrong), wrong["message"]));
        Assert.Equal(refresh, api.CurrentRefreshToken);
        Assert.True(await RefreshTokenWorks(refresh));

        using var other = _f.Client();
        var taken = await other.RegisterAsync("Bia", email, "x");
        // Registering an address already in use gives 409 and stores no tokens on that client. It
        // also fires nothing on the first client, because events belong to each client instance.
        Assert.Equal((false, 409), ((bool)taken["success"], Status(taken)));
        Assert.False(other.HasAccessToken || other.HasRefreshToken);
        Assert.Equal(2, raised.Count);
    }

    [Fact]
    public async Task Json_calls_carry_the_session_and_lift_user_fields()
    {
        var (api, email) = await _f.SignedInAsync();
        // SignedInAsync hands ownership of the client to the caller, which disposes it when the
        // test ends.
        using var _ = api;

        // A path without a leading slash is accepted like "/me".
        var me = await api.GetJsonAsync("me");
        // User fields are lifted to the top level of the result, and user_id arrives as a
        // non-empty string.
        Assert.Equal((email, "Ana", "user"), (me["email"], me["nome"], me["role"]));
        Assert.False(string.IsNullOrEmpty(me["user_id"] as string));

        var put = await api.PutJsonAsync("/me", new { nome = "Ana Maria" });
        Assert.Equal("Ana Maria", put["nome"]);
        var update = await api.UpdateMeAsync(birthDate: "1999-01-02");
        // The update answer has nome at the top level and the full user object under "user", where
        // birth_date is read.
        Assert.Equal(("Ana Maria", "1999-01-02"), (update["nome"], ((JObject)update["user"])["birth_date"]!.ToString()));
        var refused = await api.UpdateMeAsync(passwordCurrent: "errada", passwordNew: "nova");
        // A password change with a wrong current password is refused with 403.
        Assert.Equal((false, 403), ((bool)refused["success"], Status(refused)));

        var posted = await api.PostJsonAsync("/login", new { email, password = "senha1" });
        // Posting to /login while already signed in still succeeds.
        Assert.True((bool)posted["success"]);

        Assert.True((bool)(await api.DeleteJsonAsync("/me"))["success"]);
        var gone = await api.MeAsync();
        // After the account is deleted, the held session no longer works and the call returns 401
        // rather than throwing.
        Assert.Equal((false, 401), ((bool)gone["success"], Status(gone)));
    }

    [Fact]
    public async Task An_expired_token_is_refreshed_once_and_the_call_retried()
    {
        // A separate server whose tokens live two seconds; disposing it at the end stops it.
        using var shortLived = new ServerFixture(TimeSpan.FromSeconds(2));
        var (api, email) = await shortLived.SignedInAsync();
        using var _ = api;
        int refreshes = 0;
        api.OnTokensRefreshed += (_, _) => refreshes++;
        var firstRefresh = api.CurrentRefreshToken;

        // Waits past the two-second lifetime so that the next call meets an expired access token.
        await Task.Delay(2100);
        var me = await api.MeAsync();
        // The call still succeeds because the client refreshed once and then retried with the new
        // token.
        Assert.Equal((true, email, 1), ((bool)me["success"], me["email"], refreshes));
        // Each refresh also issues a new refresh token.
        Assert.NotEqual(firstRefresh, api.CurrentRefreshToken);

        // Every token of a 2 s server is near expiry, so this always renews.
        await api.EnsureAccessTokenFreshAsync();
        Assert.Equal(2, refreshes);
    }

    [Fact]
    public async Task Concurrent_401s_renew_the_session_once()
    {
        var (api, _) = await _f.SignedInAsync();
        using var __ = api;
        int refreshes = 0;
        api.OnTokensRefreshed += (_, _) => refreshes++;
        // A malformed access token makes the server answer 401 while the refresh token stays
        // valid.
        api.SetAccessToken("not.a.token");

        // Four calls hit the 401 together and all succeed after a single refresh, so only one
        // renewal runs and the other calls reuse its result.
        var results = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => api.MeAsync()));
        Assert.All(results, r => Assert.True((bool)r["success"]));
        Assert.Equal(1, refreshes);

        // The token just issued has most of its 15-minute lifetime left, so no renewal follows.
        await api.EnsureAccessTokenFreshAsync();
        Assert.Equal(1, refreshes);
    }

    [Fact]
    public async Task A_failed_refresh_clears_the_session_and_returns_the_original_401()
    {
        using var api = _f.Client();
        var missing = await api.RefreshAsync();
        // Without a refresh token, the result is a failure with the message refresh_token_missing.
        Assert.Equal((false, "refresh_token_missing"), ((bool)missing["success"], missing["message"]));

        api.SetSession("not.a.token", "unknown-refresh-token");
        var me = await api.MeAsync();
        // The 401 triggers a refresh with an unknown token; when that refresh fails, the caller
        // gets the original 401 with the message unauthorized, not the refresh error.
        Assert.Equal((false, 401, "unauthorized"), ((bool)me["success"], Status(me), me["message"]));
        // Both tokens are cleared, so later calls do not retry with a dead session.
        Assert.False(api.HasAccessToken || api.HasRefreshToken);
    }

    [Fact]
    public async Task Recovering_the_password_with_the_mailed_code()
    {
        var (api, email) = await _f.SignedInAsync("antiga");
        using var _ = api;
        // Every test in the class shares the mail writer, so Code picks the last recovery code
        // sent to this address.
        string Code() => Regex.Matches(_f.Mail.ToString(), "recovery code for " + Regex.Escape(email) + ": (\\d+)").Last().Groups[1].Value;

        // A code that is not all digits is rejected with 400.
        Assert.Equal(400, Status(await api.RecoverPasswordAsync(email, "000000x", "nova")));
        Assert.True((bool)(await api.RecoverPasswordAsync(email, Code(), "nova"))["success"]);
        // The old password stops working once recovery succeeds.
        Assert.Equal(401, Status(await api.LoginAsync(email, "antiga")));
        Assert.True((bool)(await api.LoginAsync(email, "nova"))["success"]);
    }

    [Fact]
    public async Task GetBytes_returns_a_served_file_and_fails_on_404_or_an_empty_body()
    {
        Directory.CreateDirectory(Path.Combine(_f.DataDir, "vehicles"));
        // Files placed in the server's data folder are served under /download.
        File.WriteAllBytes(Path.Combine(_f.DataDir, "vehicles", "bus.zip"), new byte[] { 1, 2, 3 });
        File.WriteAllBytes(Path.Combine(_f.DataDir, "vehicles", "empty.zip"), Array.Empty<byte>());
        using var api = _f.Client();

        // The result is a tuple of (ok, message, data).
        var (ok, _, data) = await api.GetBytesAsync("/download/vehicles/bus.zip");
        Assert.True(ok);
        Assert.Equal(new byte[] { 1, 2, 3 }, data);
        // A 404 returns no data and a message naming the status.
        Assert.Equal((false, "invalid_response: 404", null), await api.GetBytesAsync("/download/vehicles/none.zip"));
        // An empty body also counts as a failure, and its message carries no status.
        Assert.Equal((false, "invalid_response", null), await api.GetBytesAsync("/download/vehicles/empty.zip"));
    }

    [Fact]
    public async Task Html_pages_dead_servers_and_timeouts_become_messages()
    {
        using var plain = _f.Client();
        var page = await plain.GetJsonAsync("/no/such/page");
        Assert.Equal((false, 404), ((bool)page["success"], Status(page)));
        // An HTML error page is not treated as JSON; the status is still reported, and the message
        // holds the status line, the content type and the start of the body.
        Assert.StartsWith("connection_error Non-JSON response. Status=404 Not Found; Content-Type=text/html; Body=<!DOCTYPE html>", (string)page["message"]);

        // The non_json_response template fills {connection_error} with that key's own text,
        // {status} with the status line, {ct} with the content type and {snippet} with the start
        // of the body, which gives the prefix asserted below.
        var texts = new Dictionary<string, string> { ["connection_error"] = "Falha de conexão", ["non_json_response"] = "{connection_error}: {status} ({ct}) {snippet}", ["timeout_error"] = "Tempo esgotado" };
        // Texts are looked up only for the network section; any other key comes back unchanged.
        using var translated = _f.Client(() => ApiClientStringFactory.Create((key, section) => section == "network" ? texts.GetValueOrDefault(key, key) : key));
        Assert.StartsWith("Falha de conexão: 404 Not Found (text/html) <!DOCTYPE", (string)(await translated.GetJsonAsync("/no/such/page"))["message"]);

        // Binding port 0 picks a free port, and stopping at once leaves nothing listening, so the
        // connection is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var deadUrl = "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using var dead = _f.Client(baseUrl: deadUrl);
        Assert.StartsWith("connection_error ", (string)(await dead.GetJsonAsync("/me"))["message"]);

        // This listener accepts TCP connections but never answers, so only the 300 ms timeout ends
        // the request.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            using var slow = _f.Client(() => ApiClientStringFactory.Create((key, _) => texts.GetValueOrDefault(key, key)), "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, TimeSpan.FromMilliseconds(300));
            // The timeout is reported with the translated timeout_error text.
            Assert.Equal("Tempo esgotado", (await slow.PostJsonAsync("/login", new { }))["message"]);
        }
        finally
        {
            // Stopped in finally so the port is released even when the assertion fails.
            silent.Stop();
        }
    }

    [Fact]
    public void JwtTokenInspector_treats_missing_malformed_and_near_expiry_tokens_as_expiring()
    {
        // Builds an unsigned token from a fixed first segment, the payload in base64url (padding
        // trimmed, + and / replaced) and a dummy signature.
        static string Token(string payload) => "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // A null token, a string without dots, an undecodable payload and a payload without exp
        // all count as expiring.
        Assert.True(JwtTokenInspector.IsExpiringSoon(null, 120));
        Assert.True(JwtTokenInspector.IsExpiringSoon("nodots", 120));
        Assert.True(JwtTokenInspector.IsExpiringSoon("a.!!!.b", 120));
        Assert.True(JwtTokenInspector.IsExpiringSoon(Token("{\"sub\":1}"), 120));
        // A token already past its exp counts as expiring even with a zero margin.
        Assert.True(JwtTokenInspector.IsExpiringSoon(Token($"{{\"exp\":{now - 10}}}"), 0));
        // Sixty seconds left falls inside the 120-second margin, while an hour left falls outside
        // it.
        Assert.True(JwtTokenInspector.IsExpiringSoon(Token($"{{\"exp\":{now + 60}}}"), 120));
        Assert.False(JwtTokenInspector.IsExpiringSoon(Token($"{{\"exp\":{now + 3600}}}"), 120));
    }
}
