/*
 * Checks that TaxmanClock sends once after a page stays fully typed for more than 1 s, and gives
 * up for good on any other page.
 */
using evderix.Taxman.Logic;
using Xunit;

namespace evderix.Tests.Logic;

public class TaxmanLogicTests
{
    /// <summary>
    /// A finished page: the first flag true, the second false, and 3 of 3 lines.
    /// </summary>
    static TaxmanStep Done(TaxmanClock clock, int page, float dt) => clock.Tick(true, false, page, 3, 3, dt);

    [Fact]
    public void Sends_once_after_the_page_has_sat_fully_typed_long_enough()
    {
        var clock = new TaxmanClock();
        Assert.Equal(TaxmanStep.Wait, clock.Tick(false, false, 0, 3, 3, 5f));
        Assert.Equal(TaxmanStep.Wait, Done(clock, 0, 0.5f));
        Assert.Equal(TaxmanStep.Wait, Done(clock, 0, 0.5f));

        // Typing again, or a line still to come, starts the wait over.
        Assert.Equal(TaxmanStep.Wait, clock.Tick(true, true, 0, 3, 3, 0.5f));
        Assert.Equal(TaxmanStep.Wait, Done(clock, 0, 0.5f));
        Assert.Equal(TaxmanStep.Wait, Done(clock, 0, 0.5f));
        Assert.Equal(TaxmanStep.Wait, clock.Tick(true, false, 0, 2, 3, 0.5f));
        Assert.Equal(TaxmanStep.Wait, Done(clock, 0, 0.5f));
        Assert.Equal(TaxmanStep.Wait, Done(clock, 0, 0.5f));
        // The 2-of-3 tick restarted the wait without adding its 0.5 s, so this third step reaches
        // 1.5 s and sends, where 1.0 s did not.
        Assert.Equal(TaxmanStep.Send, Done(clock, 0, 0.5f));

        // After one Send, even 5 s more does not send again.
        Assert.Equal(TaxmanStep.Wait, Done(clock, 0, 5f));
    }

    [Fact]
    public void A_new_page_restarts_the_wait()
    {
        var clock = new TaxmanClock();
        Done(clock, 0, 1f);
        // The page-1 tick's own 1 s counts, so 0.5 s more reaches 1.5 s and sends.
        Assert.Equal(TaxmanStep.Wait, Done(clock, 1, 1f));
        Assert.Equal(TaxmanStep.Send, Done(clock, 1, 0.5f));
    }

    [Fact]
    public void Any_other_page_gives_up_once_and_for_good()
    {
        var clock = new TaxmanClock();
        // Page 2 gives up at once; after that only Wait follows, even for page 0.
        Assert.Equal(TaxmanStep.GiveUp, Done(clock, 2, 0.1f));
        Assert.Equal(TaxmanStep.Wait, Done(clock, 2, 0.1f));
        Assert.Equal(TaxmanStep.Wait, Done(clock, 0, 5f));
    }
}
