namespace evderix.Example
{
    // The Photon room, the players' voice objects and a teammate's speech (the voice capture issue builds it).
    public static class VoiceWorld
    {
        public static void Build() { }
    }
}
