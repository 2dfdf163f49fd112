namespace evderix.Example
{
    // The level's truck screen (the greeting issue builds it).
    public static class TruckWorld
    {
        public static void Build() { }
    }
}
