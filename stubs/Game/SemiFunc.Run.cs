// Stand-in for the game's SemiFunc helpers: the run's level queries, read from RunManager.
public static partial class SemiFunc
{
    static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;

    public static bool IsMainMenu() => Current != null && Current == RunManager.instance.levelMainMenu;

    public static bool MenuLevel() => IsMainMenu();

    public static bool RunIsLobby() => Current != null && Current == RunManager.instance.levelLobby;

    public static bool RunIsShop() => Current != null && Current == RunManager.instance.levelShop;

    public static bool RunIsLevel() => Current != null && !IsMainMenu() && !RunIsLobby() && !RunIsShop();
}
