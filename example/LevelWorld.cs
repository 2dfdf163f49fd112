namespace evderix.Example
{
    // A generated level of a few rooms (the graffiti issue builds it).
    public static class LevelWorld
    {
        public static void Build(RunManager run) { }
    }
}
