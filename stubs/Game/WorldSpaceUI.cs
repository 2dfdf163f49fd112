// Stand-in for the game's world-space UI: the canvas parent with its player-name prefab, and the children it places over world points.
using TMPro;
using UnityEngine;

public partial class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;

    // A RectTransform object with a WorldSpaceUIPlayerName and its text.
    public GameObject playerNamePrefab;

    void Awake()
    {
        instance = this;
    }
}

// A UI element kept over a point of the world: each frame it moves to where that point shows on the canvas.
public partial class WorldSpaceUIChild : MonoBehaviour
{
    public Vector3 worldPosition;

    void LateUpdate()
    {
        if (transform is RectTransform rect) rect.anchoredPosition = SemiFunc.UIWorldToCanvasPosition(worldPosition);
    }
}

// A player's name floating over them.
public partial class WorldSpaceUIPlayerName : WorldSpaceUIChild
{
    public TextMeshProUGUI text;
}
