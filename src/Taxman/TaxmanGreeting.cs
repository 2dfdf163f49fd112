using UnityEngine;

namespace evderix.Taxman
{
    /// <summary>
    /// Sends a greeting through the truck terminal's own chat path once the host's
    /// first page has finished typing, in the font's accented form when it has one.
    /// </summary>
    internal sealed class TaxmanGreeting : MonoBehaviour
    {
        TruckScreenText _screen;
        bool _over;

        void Update()
        {
            try
            {
                Tick();
            }
            catch (System.Exception)
            {
                // Any failure stops the greeting for this screen.
                _over = true;
            }
        }

        void Tick()
        {
            TruckScreenText screen = TruckScreenText.instance;
            if (screen == null) return;

            // A different screen instance gets a fresh clock and clears the stop flag, so each
            // level's screen can greet once.
            if (screen != _screen) { _screen = screen; _clock = new Logic.TaxmanClock(); _over = false; }
            // Only on the host, only on a level's truck screen.
            if (_over || !SemiFunc.IsMasterClientOrSingleplayer()
                || !IsTruckOfALevel(screen)) return;

            // The clock decides from the screen's typing state; this class only reads the screen
            // and acts on the result.
            switch (_clock.Tick(screen.started, screen.isTyping,
                    screen.currentPageIndex, screen.currentLineIndex, LinesOnCurrentPage(screen), Time.deltaTime))
            {
                case Logic.TaxmanStep.Send:
                    _over = true;
                    Send(screen);
                    break;
                // A page the greeting does not belong on stops this screen for good.
                case Logic.TaxmanStep.GiveUp:
                    _over = true;
                    break;
            }
        }

        static bool IsTruckOfALevel(TruckScreenText screen) =>
            RunManager.instance != null && SemiFunc.RunIsLevel() && screen.screenType == TruckScreenText.ScreenType.Generic;

        static int LinesOnCurrentPage(TruckScreenText screen)
        {
            int page = screen.currentPageIndex;
            // An index out of range counts as a page with no lines.
            return page < 0 || page >= screen.pages.Count ? 0 : screen.pages[page].textLines.Count;
        }

        static void Send(TruckScreenText screen)
        {
            TMPro.TMP_FontAsset font = screen.textMesh != null ? screen.textMesh.font : null;
            // The accented line is used only when the font has the accented glyph; otherwise the
            // plain line avoids a missing character.
            string line = Logic.TaxmanRule.LineFor(font != null && font.HasCharacter(Logic.TaxmanRule.Accented, true, true));
            screen.MessageSendCustom("", line, 0);
        }

        Logic.TaxmanClock _clock = new Logic.TaxmanClock();
    }
}
