namespace evderix.Example
{
    // The players, camera and game directors the mimic runs on (the mimic issues build it).
    public static class MimicWorld
    {
        public const float Seconds = 10f;

        public static void RegisterResources() { }

        public static void Build() { }
    }
}
