namespace evderix.Taxman.Logic
{
    /// <summary>
    /// The greeting line and the pages it may be sent on.
    /// </summary>
    public static class TaxmanRule
    {
        public const int StartPage = 0;
        public const int NotEnoughPage = 1;

        /// <summary>
        /// How long after the page has finished typing the greeting is sent.
        /// </summary>
        public const float SecondsAfterFinish = 1.5f;

        /// <summary> The accented character the line needs from the font. </summary>
        public const char Accented = '\u00E3';

        const string Line = "Se divirtam muito, pouco não pode";
        const string LineWithoutAccent = "Se divirtam muito, pouco nao pode";

        public static string LineFor(bool fontHasAccent) => fontHasAccent ? Line : LineWithoutAccent;

        /// <summary>
        /// Only pages 0 and 1 allow the greeting; any other page ends it.
        /// </summary>
        public static bool CanTalkOn(int page) => page == StartPage || page == NotEnoughPage;
    }

    /// <summary>
    /// Decides, one frame at a time, when the greeting is sent.
    /// </summary>
    public sealed class TaxmanClock
    {
        int _page;
        float _waited;
        bool _over;

        /// <summary>
        /// What the caller does with one Update.
        /// </summary>
        public TaxmanStep Tick(bool started, bool typing, int page, int line, int linesOnPage, float deltaSeconds)
        {
            // Once over, the clock keeps answering Wait, so Send and GiveUp each come at most
            // once.
            if (_over || !started) return TaxmanStep.Wait;
            if (!TaxmanRule.CanTalkOn(page)) { _over = true; return TaxmanStep.GiveUp; }
            // A new page restarts the wait.
            if (page != _page) { _page = page; _waited = 0f; }
            // Still typing, or lines left on the page: the wait starts over.
            if (typing || line < linesOnPage) { _waited = 0f; return TaxmanStep.Wait; }
            // The wait only grows while the page is fully typed; with a 1.5 s limit at 0.5 s
            // frames, Send comes on the third such frame.
            _waited += deltaSeconds;
            if (_waited < TaxmanRule.SecondsAfterFinish) return TaxmanStep.Wait;
            _over = true;
            return TaxmanStep.Send;
        }
    }
}
