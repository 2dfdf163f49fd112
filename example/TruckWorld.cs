/*
 * Builds a truck screen: a TruckScreenText with a TextMeshProUGUI child, a font whose character
 * set is given here, and one generic page of two lines. It is marked started straight away. Screen
 * keeps the component for any later lookup.
 */
using TMPro;
using UnityEngine;

namespace evderix.Example
{
    // The level's truck screen: it types its first page, then sits done.
    public static class TruckWorld
    {
        public static TruckScreenText Screen { get; private set; }

        public static void Build()
        {
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "Truck Screen Font";
            // The set includes every character on the page, among them the space and the colon in
            // NEXT STOP.
            font.characters = " !,.:?0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyzãáéíóúç";

            var text = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            text.font = font;

            Screen = new GameObject("Truck Screen").AddComponent<TruckScreenText>();
            text.transform.SetParent(Screen.transform, false);
            Screen.textMesh = text;
            Screen.screenType = TruckScreenText.ScreenType.Generic;
            var page = new TruckScreenText.TextPages();
            page.textLines.Add("TRUCK ONLINE");
            page.textLines.Add("NEXT STOP: THE LEVEL");
            Screen.pages.Add(page);
            Screen.started = true;
        }
    }
}
