namespace evderix.Example
{
    // The golden statue template the trophy is cloned from (the trophy issue builds it).
    public static class TrophyWorld
    {
        public static void RegisterTemplate() { }
    }
}
