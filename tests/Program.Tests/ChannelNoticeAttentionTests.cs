/*
 * Checks ChannelNoticeAttention against pages of notices given as dictionaries with an id, a
 * channel and a createdAt in Unix milliseconds. Each test calls Begin with a scope and a sign-in
 * time. It then expects Accept to return the channels not yet returned, and NeedsOlderPage to ask
 * for more while a page holds nothing older than the sign-in. A different scope starts over, and
 * after Reset Accept returns nothing.
 */
using System;
using System.Collections.Generic;
using Xunit;

public class ChannelNoticeAttentionTests {
    /// <summary>
    /// Notice offsets are milliseconds from this instant, so offset 0 falls exactly on the sign-in
    /// and -1 falls one millisecond before it.
    /// </summary>
    static readonly DateTimeOffset SignIn = DateTimeOffset.FromUnixTimeMilliseconds(1800000000000);
    readonly ChannelNoticeAttention notices = new ChannelNoticeAttention();

    static object Notice(string id, string channel, long offset) {
        return new Dictionary<string, object> { { "id", id }, { "channel", channel }, { "createdAt", 1800000000000 + offset } };
    }

    [Fact]
    public void ShowsOnlyUnseenNoticesFromTheSignIn() {
        notices.Begin("A", SignIn);
        object[] page = { Notice("n2", "Shop", 5000), Notice("n1", "Mall", 0), Notice("n0", "Old", -1) };
        // n0 lies before the sign-in, so only Shop and Mall are expected, in page order. The
        // repeat returns nothing, and scope B gets nothing since Begin named A.
        Assert.Equal(new[] { "Shop", "Mall" }, notices.Accept("A", page, true));
        Assert.Empty(notices.Accept("A", page, true));
        Assert.Empty(notices.Accept("B", new[] { Notice("n3", "Other", 9000) }, true));
    }

    [Fact]
    public void AsksForOlderPagesWhileThePageIsAllNew() {
        notices.Begin("A", SignIn);
        Assert.True(notices.NeedsOlderPage("A", new[] { Notice("n2", "Shop", 5000), Notice("n1", "Mall", 0) }));
        Assert.False(notices.NeedsOlderPage("A", new[] { Notice("n2", "Shop", 5000), Notice("n0", "Old", -1) }));
        Assert.False(notices.NeedsOlderPage("A", new object[0]));
        Assert.False(notices.NeedsOlderPage("B", new[] { Notice("n2", "Shop", 5000) }));
    }

    [Fact]
    public void OnlyACompleteListForgetsNoticesThatAreGone() {
        notices.Begin("A", SignIn);
        object[] shop = { Notice("n2", "Shop", 5000) };
        notices.Accept("A", shop, true);
        // With false, an empty list leaves Shop remembered. With true, the empty list counts as
        // the whole list, so Shop is forgotten and shown again.
        notices.Accept("A", new object[0], false);
        Assert.Empty(notices.Accept("A", shop, true));
        notices.Accept("A", new object[0], true);
        Assert.Equal(new[] { "Shop" }, notices.Accept("A", shop, true));
    }

    [Fact]
    public void SameScopeKeepsItsBaselineAndAnotherStartsOver() {
        notices.Begin("A", SignIn);
        notices.Accept("A", new[] { Notice("n2", "Shop", 5000) }, true);
        notices.Begin("A", SignIn.AddMinutes(1));
        Assert.Equal(new[] { "Mall" }, notices.Accept("A", new[] { Notice("n2", "Shop", 5000), Notice("n1", "Mall", 0) }, true));
        notices.Begin("B", SignIn.AddSeconds(1));
        // B begins one second after the sign-in, so Shop at five seconds counts and Mall at zero
        // does not.
        Assert.Equal(new[] { "Shop" }, notices.Accept("B", new[] { Notice("n2", "Shop", 5000), Notice("n1", "Mall", 0) }, true));
        notices.Reset();
        Assert.Empty(notices.Accept("B", new[] { Notice("n4", "Bar", 9000) }, true));
    }
}
