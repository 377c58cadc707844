/*
 * Runs DesktopModel against StubServer without a window. The tests cover a checkout that stays
 * unpaid, a paid one woken by its return link, a promo code that gates split tunnelling, invite
 * codes and the save offer. Each test signs a new account in through StubServer.SignIn, so no
 * account is shared between tests.
 */
using Dalsavik.Windows.App;
using Dalsavik.Windows.Core;
using Xunit;

namespace Dalsavik.Windows.Tests;

/// <summary>
/// Premium through the app's model against the control-plane stand-in: checkout, promo code,
/// invite codes and the save offer (app-jobs J4-J7).
/// </summary>
public class PremiumJobTests
{
    [Fact]
    public async Task CheckoutOpensAndStaysUnpaid()
    {
        using var model = await StubServer.SignIn(new DesktopModel());
        // The static poll interval drops to 100 ms so that the 1.5 s wait covers many polls. The
        // finally restores it for other tests.
        var interval = DesktopModel.CheckoutPollInterval;
        DesktopModel.CheckoutPollInterval = TimeSpan.FromMilliseconds(100);
        try
        {
            var page = await model.StartCheckout("1m");
            model.WatchCheckout();
            await Task.Delay(1500);
            Assert.Equal("checkout.example", page.Host);
            // After those polls of an unpaid session the model is still waiting, with status
            // "created".
            Assert.True(model.CheckoutWaiting);
            Assert.Equal("created", model.CheckoutStatus);
            await model.Refresh();
            Assert.False(model.Premium);
            model.CancelCheckout();
        }
        finally { DesktopModel.CheckoutPollInterval = interval; }
    }

    [Fact]
    public async Task PaidSessionTurnsPremiumOnTheReturnLink()
    {
        using var model = await StubServer.SignIn(new DesktopModel());
        await model.StartCheckout("3m");
        model.WatchCheckout();
        var session = model.CheckoutSessionId!;
        await StubServer.Api().Post($"stub/checkout/{session}/paid", new { }, CancellationToken.None);
        // Paying on the server alone does not make the model premium yet.
        Assert.False(model.Premium);
        // The return link wakes the watcher before its 5 s poll.
        Assert.True(model.CheckoutReturned(WebCheckout.ReturnedSession("dalsavik://checkout?session=" + session)));
        // 30 tenths is at most 3 s of 100 ms looks, well under the 5 s poll, so passing rests on
        // the return link.
        await StubServer.Until(() => Task.FromResult(model.Premium), 30);
        Assert.True(model.Premium);
        Assert.False(model.CheckoutWaiting);
        Assert.True(model.PurchaseArrived);
    }

    [Fact]
    public async Task PromoCodeMakesTheAccountPremiumAndOnlyThenSplitTunnellingReachesTheTunnel()
    {
        using var model = await StubServer.SignIn(new DesktopModel { LocalNetworksDirect = true, ChinaServicesDirect = true });
        (bool, bool) Split()
        {
            // Builds a connect request with an empty node and the standard policy and reads its
            // two direct flags.
            var request = model.ConnectRequest(new(), null, ConnectionPolicy.Standard, false);
            return (request.LocalNetworksDirect, request.ChinaServicesDirect);
        }
        // Both preferences are on, yet a free account's request carries neither.
        Assert.Equal((false, false), Split());
        await model.Api.Post("promos/redeem", new { code = "welcome7" });
        await model.Refresh();
        Assert.True(model.Premium);
        Assert.Equal((true, true), Split());
    }

    [Fact]
    public async Task InviteCodeIsAcceptedAndABadOneRefused()
    {
        using var inviter = await StubServer.SignIn(new DesktopModel());
        await inviter.RefreshInvite(true);
        using var friend = await StubServer.SignIn(new DesktopModel());
        // AcceptInvite returns the error code for an unknown code and null once a code is
        // accepted.
        Assert.Equal("invalid_code", await friend.AcceptInvite("nosuch123"));
        Assert.Null(await friend.AcceptInvite(inviter.Invite!.Code!));
        Assert.True(friend.InviteReminder.CodeAccepted);
        await friend.Refresh();
        Assert.True(friend.Premium);
    }

    [Fact]
    public async Task SaveOfferIsFetchedAndDismissed()
    {
        using var model = await StubServer.SignIn(new DesktopModel());
        await model.RefreshPromo("plans");
        // The save offer fetched for "plans" comes with a 30 percent discount.
        Assert.Equal(30, model.Promo?.DiscountPercent);
        model.DismissPromo(true);
        Assert.True(model.PromoCardHidden);
        // The dismissal reaches the stand-in, which then offers nothing more.
        for (var i = 0; i < 50 && model.Promo != null; i++) { await Task.Delay(100); await model.RefreshPromo("plans"); }
        Assert.Null(model.Promo);
    }
}
