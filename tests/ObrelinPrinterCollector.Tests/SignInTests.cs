/*
 * Signs in through the login form's static method against the shared ServerStandIn and checks the
 * result. The right password gives success and the identity the server returns. A wrong password
 * or an unreachable server gives no identity and a message for the user.
 */
using WindowsPrinterDiagnostic;

namespace ObrelinPrinterCollector.Tests;

public sealed class SignInTests : IClassFixture<ServerStandIn>
{
    private readonly ServerStandIn _server;

    public SignInTests(ServerStandIn server) => _server = server;

    [Fact]
    public async Task RightPasswordReturnsTheAdministrator()
    {
        var result = await AdminLoginForm.SignInAsync(new AppSettings { ServerBaseUrl = _server.BaseUrl }, ServerStandIn.User, ServerStandIn.Password);

        Assert.True(result.Success);
        Assert.Equal(ServerStandIn.User, result.Identity?.Username);
        Assert.Equal("Administrador Obrelin", result.Identity?.Name);
    }

    [Fact]
    public async Task RefusedOrUnreachableSignInCarriesNoIdentity()
    {
        var refused = await AdminLoginForm.SignInAsync(new AppSettings { ServerBaseUrl = _server.BaseUrl }, ServerStandIn.User, "errada");
        Assert.False(refused.Success);
        Assert.Null(refused.Identity);
        Assert.Equal("Usuario ou senha invalidos.", refused.Message);

        // Port 1 on loopback is used as an address that does not answer. The message is checked
        // only by its start, so the text that follows may vary.
        var unreachable = await AdminLoginForm.SignInAsync(new AppSettings { ServerBaseUrl = "http://127.0.0.1:1" }, ServerStandIn.User, ServerStandIn.Password);
        Assert.False(unreachable.Success);
        Assert.Null(unreachable.Identity);
        Assert.StartsWith("Nao foi possivel falar com o servidor", unreachable.Message);
    }
}
