using SybeTix.Controls;
using Xunit;

namespace SybeTix.Tests.Controls;

// The OAuth sign-in's page read: which navigation is tracked, when its page is read, what the read gives.
public class OAuthPageReadTests
{
    [Fact]
    public void Redirect_start_is_tracked_and_its_successful_completion_read()
    {
        Assert.Equal(OAuthPageStartDecision.Track, OAuthPageRead.OnStarting(null, 7, isRedirectPage: true));
        Assert.Equal(OAuthPageReadDecision.ReadPage, OAuthPageRead.OnCompleted(7, 7, isSuccess: true, httpStatusCode: 200));
        Assert.Equal("code: 42", OAuthPageRead.DecodeScriptResult("\"code: 42\""));
    }

    [Fact]
    public void Other_navigations_are_ignored_and_a_failed_callback_keeps_the_dialog_open()
    {
        Assert.Equal(OAuthPageStartDecision.Ignore, OAuthPageRead.OnStarting(7, 8, isRedirectPage: false));
        Assert.Equal(OAuthPageStartDecision.Untrack, OAuthPageRead.OnStarting(7, 7, isRedirectPage: false));
        Assert.Equal(OAuthPageReadDecision.Ignore, OAuthPageRead.OnCompleted(7, 8, true, 200));
        Assert.Equal(OAuthPageReadDecision.StayOpen, OAuthPageRead.OnCompleted(7, 7, true, 500));
        Assert.Equal(OAuthPageReadDecision.ReadPage, OAuthPageRead.OnCompleted(7, 7, true, 0));   // no status reported
    }

    [Fact]
    public void Empty_or_non_text_page_reads_give_nothing_and_the_log_keeps_no_query()
    {
        Assert.Null(OAuthPageRead.DecodeScriptResult("null"));
        Assert.Null(OAuthPageRead.DecodeScriptResult("\"  \""));
        Assert.Null(OAuthPageRead.DecodeScriptResult("{oops"));
        Assert.Equal("https://example.com/auth/done", OAuthPageRead.AddressForLog("https://example.com/auth/done?code=secret"));
        Assert.False(OAuthPageRead.StillCurrent(7, 8, overlayCompleted: false));
    }
}
