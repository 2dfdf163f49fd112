using System;
using System.Threading;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace evderix.Example
{
    // The Photon room with the local player and a teammate who runs the mod, each player's voice object, and the
    // teammate's voice stream, fed from a decoder thread: 1.5 s of speech every 10 s, silence in between.
    public static class VoiceWorld
    {
        public const int Rate = 48000;
        public const int FramesPerSecond = 50;   // 20 ms frames, as Photon Voice decodes them
        public const float TalkStart = 1f;
        public const float TalkSeconds = 1.5f;
        public const float TalkEvery = 10f;

        public static Player Local { get; private set; }
        public static Player Teammate { get; private set; }
        public static PlayerVoiceChat LocalVoice { get; private set; }
        public static PlayerVoiceChat TeammateVoice { get; private set; }
        public static RemoteVoiceLink TeammateStream { get; private set; }

        static int _framesFed;

        public static void Build()
        {
            Local = new Player(1);
            Teammate = new Player(2);
            // What ModPresence.Publish on the teammate's own machine gives everyone in the room.
            Teammate.CustomProperties["tpbmf"] = 1;
            PhotonNetwork.JoinRoom(Local, Teammate);

            LocalVoice = NewVoice(Local, 1001);
            TeammateVoice = NewVoice(Teammate, 2001);
            TeammateStream = new RemoteVoiceLink(new VoiceInfo(Rate, 1, 2001));
            TeammateVoice.gameObject.AddComponent<Speaker>().Link(TeammateStream);

            _framesFed = (int)(Time.time * FramesPerSecond + 0.001f);
            Program.EachFrame -= FeedTeammate;
            Program.EachFrame += FeedTeammate;
        }

        // A player's voice object: its network view (id and owner) and the game's voice chat on it.
        public static PlayerVoiceChat NewVoice(Player owner, int viewId)
        {
            var go = new GameObject("Player Voice " + owner.ActorNumber);
            var view = go.AddComponent<PhotonView>();
            view.ViewID = viewId;
            view.Owner = owner;
            return go.AddComponent<PlayerVoiceChat>();
        }

        // The teammate's mic stays open: every frame of the run, the stream gets the 20 ms frames due by now.
        static void FeedTeammate()
        {
            int due = (int)(Time.time * FramesPerSecond + 0.001f);
            if (due <= _framesFed)
                return;
            var speech = new bool[due - _framesFed];
            for (int i = 0; i < speech.Length; i++)
            {
                int frame = _framesFed + i;
                speech[i] = Speaking(frame);
                if (speech[i] && !Speaking(frame - 1))
                    Console.WriteLine($"[Voice] Player {Teammate.ActorNumber} speaks for {TalkSeconds:0.0} s");
            }
            _framesFed = due;
            Raise(TeammateStream, speech);
        }

        // The teammate talks from TalkStart for TalkSeconds in every TalkEvery seconds of the stream.
        static bool Speaking(int frame)
        {
            float t = (float)frame / FramesPerSecond % TalkEvery;
            return frame >= 0 && t >= TalkStart - 0.001f && t < TalkStart + TalkSeconds - 0.001f;
        }

        // Host, for tests: that many seconds of speech, or of silence, on the stream.
        public static void Speak(RemoteVoiceLink link, float seconds) => Raise(link, Frames(seconds, true));

        public static void Hush(RemoteVoiceLink link, float seconds) => Raise(link, Frames(seconds, false));

        static bool[] Frames(float seconds, bool speech)
        {
            var frames = new bool[(int)Math.Round(seconds * FramesPerSecond)];
            Array.Fill(frames, speech);
            return frames;
        }

        // Raises one 20 ms frame per entry on a decoder thread, as Photon does, and waits for it to finish.
        // Speech is noise of mean level 0.1 (0.05 to 0.15 with random sign) on every channel; silence is zeros.
        static void Raise(RemoteVoiceLink link, bool[] speech)
        {
            int channels = link.VoiceInfo.Channels;
            int samples = link.VoiceInfo.SamplingRate / FramesPerSecond * channels;
            var decoder = new Thread(() =>
            {
                var random = new System.Random(speech.Length);
                foreach (bool voiced in speech)
                {
                    var buf = new float[samples];
                    if (voiced)
                        for (int i = 0; i < buf.Length; i++)
                            buf[i] = (float)(0.05 + random.NextDouble() * 0.1) * (random.Next(2) == 0 ? -1f : 1f);
                    link.RaiseFloatFrameDecoded(new FrameOut<float>(buf, false));
                }
            });
            decoder.Name = "Photon voice decoder";
            decoder.Start();
            decoder.Join();
        }
    }
}
