// Stand-in for the game's TruckScreenText: the truck's screen typing its pages line by line, and chat lines sent to it.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class TruckScreenText : MonoBehaviour
{
    public enum ScreenType
    {
        Generic,
        Shop,
    }

    [Serializable]
    public class TextPages
    {
        public List<string> textLines = new List<string>();
    }

    public static TruckScreenText instance;

    const float SecondsPerLine = 0.5f;

    public ScreenType screenType = ScreenType.Generic;
    public TextMeshProUGUI textMesh;
    public List<TextPages> pages = new List<TextPages>();

    // The host sets started when the screen is to begin typing its current page.
    public bool started;
    public bool isTyping;
    public int currentPageIndex;
    public int currentLineIndex;

    [NonSerialized] float _typed;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // Types the current page's lines one after another; isTyping stays true until its last line is on the screen.
    void Update()
    {
        if (!started || currentPageIndex < 0 || currentPageIndex >= pages.Count)
        {
            isTyping = false;
            return;
        }

        List<string> lines = pages[currentPageIndex].textLines;
        if (currentLineIndex >= lines.Count)
        {
            isTyping = false;
            return;
        }

        isTyping = true;
        _typed += Time.deltaTime;
        if (_typed < SecondsPerLine)
            return;
        _typed = 0f;
        Show(lines[currentLineIndex]);
        currentLineIndex++;
        isTyping = currentLineIndex < lines.Count;
    }

    // A chat line sent to the screen under the given player name (emoji is the game's icon index, not shown here).
    public void MessageSendCustom(string playerName, string message, int emoji)
    {
        Show(string.IsNullOrEmpty(playerName) ? message : playerName + ": " + message);
    }

    void Show(string line)
    {
        if (textMesh != null)
            textMesh.text += (textMesh.text.Length > 0 ? "\n" : "") + line;
        Console.WriteLine("[Truck screen] " + line);
    }
}
