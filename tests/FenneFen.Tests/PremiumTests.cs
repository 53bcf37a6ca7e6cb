/*
 * Checks the premium client against a faked server and checks the click handling of the pixel
 * buttons. Unpaid picks its reply by path: the entitlement call says free tier with no customer,
 * checkout answers 503, and every other path answers 404, so the client sees an install that can
 * neither buy nor manage a plan.
 */
using System.Net;
using System.Text;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Xunit;

namespace FenneFen.Tests;

public class PremiumTests
{
    private static string Temp(string name) => Path.Combine(AppEnvironment.DataDirectory, name + "-" + Guid.NewGuid() + ".json");

    /// <summary>Answers as the payments stand-in does: the free tier, checkout off, no customer.</summary>
    private static Task<HttpResponseMessage> Unpaid(HttpRequestMessage request)
    {
        // Only the path is matched, so host and query make no difference.
        var path = request.RequestUri!.AbsolutePath;
        var (status, body) = path switch
        {
            "/api/entitlement" => (HttpStatusCode.OK, "{\"payments_enabled\":true,\"tier\":\"free\",\"has_customer\":false,\"purchases\":[]}"),
            "/api/checkout" => (HttpStatusCode.ServiceUnavailable, "{\"error\":\"payments_off\"}"),
            _ => (HttpStatusCode.NotFound, "{\"error\":\"no_customer\"}"),
        };
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    [AvaloniaFact]
    public async Task AnUnpaidInstallStaysFreeAndItsCheckoutAndPortalAreRefused()
    {
        var defaults = new Defaults(Temp("payments"));
        var settings = new AppSettings(defaults);
        // The fake transport and a fixed install id keep the client off the network.
        var payments = new Payments(defaults, settings) { Transport = Unpaid, InstallID = () => "install-1" };
        // Refresh succeeds on a free reply, and that success leaves the install non-premium.
        Assert.True(await payments.Refresh());
        Assert.False(settings.IsPremium);
        Assert.False(payments.CanManage);
        // Checkout fails on the 503 reply and the portal fails on the 404 reply.
        Assert.False(await payments.OpenCheckout("premium"));
        Assert.False(await payments.OpenPortal());
    }

    [AvaloniaFact]
    public void APixelButtonRunsItsActionWhenClicked()
    {
        int clicks = 0;
        var button = new PixelLabelButton("Go", PixelButtonKind.Primary, 2, null, () => clicks++);
        button.PerformClick();
        // A disabled button ignores PerformClick, so clicks stays at 1.
        button.IsEnabled = false;
        button.PerformClick();
        Assert.Equal(1, clicks);
    }

    [AvaloniaFact]
    public void AQuietPixelButtonTakesAClickAnywhereInItsBox()
    {
        int clicks = 0;
        var window = new Avalonia.Controls.Window
        {
            Width = 100, Height = 60,
            Content = new PixelButton(new Avalonia.Controls.Panel { Width = 40, Height = 20 }, PixelButtonKind.Quiet, PixelButtonTone.Normal, 1.5, () => clicks++)
            {
                // Top-left alignment places the 40x20 content at the window origin, so the press
                // at (20,10) lands inside its box.
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            },
        };
        window.Show();
        // A press and a release at the same point make exactly one click.
        window.MouseDown(new Avalonia.Point(20, 10), Avalonia.Input.MouseButton.Left);
        window.MouseUp(new Avalonia.Point(20, 10), Avalonia.Input.MouseButton.Left);
        Assert.Equal(1, clicks);
        window.Close();
    }
}
