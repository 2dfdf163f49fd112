using System;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using evderix.Example;
using evderix.Mimic;
using evderix.Tests.Support;
using UnityEngine;
using Xunit;

namespace evderix.Tests.Jobs
{
    public class VoiceJobTests
    {
        const int Frame = 960;   // 20 ms at 48 kHz

        static float Kept(int actor) => VoiceCapture.Bank.SecondsFor(actor);

        // The example's start: the plug-in, the run on a level, the room with the teammate and the voices.
        static RunManager Start()
        {
            TestWorld.Fresh();
            Chainloader.LoadPlugin();
            var run = RunWorld.Build();
            VoiceWorld.Build();
            Host.Step(Program.Frame);
            return run;
        }

        // Another player in the room with a voice object whose speaker is linked to a new stream.
        static RemoteVoiceLink Join(int actor, bool presence, int channels)
        {
            var player = new Player(actor);
            if (presence)
                player.CustomProperties["tpbmf"] = 1;
            PhotonNetwork.CurrentRoom.AddPlayer(player);
            var voice = VoiceWorld.NewVoice(player, actor * 1000 + 1);
            var link = new RemoteVoiceLink(new VoiceInfo(48000, channels, actor * 1000 + 1));
            voice.gameObject.AddComponent<Speaker>().Link(link);
            return link;
        }

        // A phrase the teammate said, already in the bank.
        static void TeammateSaysSomething()
        {
            VoiceWorld.Speak(VoiceWorld.TeammateStream, 1f);
            VoiceWorld.Hush(VoiceWorld.TeammateStream, 0.5f);
            Host.Step(Program.Frame);
            Assert.Equal(1.5f, Kept(2), 3);
        }

        [Fact]
        public void Keeps_the_teammate_s_phrase_with_its_pre_roll_half_a_second_after_the_speech_stops()
        {
            Start();
            // Already in the room when the capture first pumped: the presence went out then.
            Assert.Equal(1, VoiceWorld.Local.CustomProperties[ModPresence.Key]);

            // The teammate speaks from 1 s to 2.5 s of the run.
            float kept = -1f;
            while (Time.time < 4f)
            {
                Program.Run(Program.Frame);
                if (kept < 0f && Kept(2) > 0f)
                    kept = Time.time;
            }
            Assert.InRange(kept, 3f, 3.1f);

            // 13 silent frames of pre-roll, the 75 spoken ones, and the 25 silent ones that closed it.
            var phrase = VoiceCapture.Bank.Pick(2, new System.Random(1))!;
            Assert.Equal(48000, phrase.SampleRate);
            Assert.Equal((13 + 75 + 25) * Frame, phrase.Samples.Length);
            Assert.All(phrase.Samples.Take(13 * Frame), s => Assert.Equal(0f, s));
            Assert.InRange(phrase.Samples.Skip(13 * Frame).Take(75 * Frame).Average(Math.Abs), 0.09f, 0.11f);
            Assert.Equal(0f, Kept(1));

            // A room joined later gets the presence on joining.
            PhotonNetwork.LeaveRoom();
            var again = new Player(1);
            PhotonNetwork.JoinRoom(again, VoiceWorld.Teammate);
            Assert.Equal(1, again.CustomProperties[ModPresence.Key]);
        }

        [Fact]
        public void Mixes_a_stereo_stream_to_mono()
        {
            Start();
            var stereo = Join(4, presence: true, channels: 2);
            VoiceWorld.Speak(stereo, 1f);
            VoiceWorld.Hush(stereo, 0.5f);
            Host.Step(Program.Frame);

            var phrase = VoiceCapture.Bank.Pick(4, new System.Random(1))!;
            Assert.Equal((50 + 25) * Frame, phrase.Samples.Length);
            Assert.InRange(phrase.Samples.Take(50 * Frame).Max(Math.Abs), 0.05f, 0.15f);
        }

        [Fact]
        public void Closes_a_phrase_at_the_end_of_the_stream_or_half_a_second_after_its_last_frame()
        {
            Start();
            var link = VoiceWorld.TeammateStream;

            // Frames stop: the open phrase waits 0.5 s of frames for more, then closes.
            VoiceWorld.Speak(link, 1f);
            Host.Run(0.4f);
            Assert.Equal(0f, Kept(2));
            Host.Run(0.2f);
            Assert.Equal(1f, Kept(2), 3);

            // The stream's last frame closes it on the next frame.
            VoiceWorld.Speak(link, 1f);
            link.RaiseFloatFrameDecoded(new FrameOut<float>(Array.Empty<float>(), true));
            Host.Step(Program.Frame);
            Assert.Equal(2f, Kept(2), 3);

            // So does the stream going away.
            VoiceWorld.Speak(link, 1f);
            link.RaiseRemoteVoiceRemoved();
            Host.Step(Program.Frame);
            Assert.Equal(3f, Kept(2), 3);
        }

        [Theory]
        [InlineData("main menu")]
        [InlineData("session leave")]
        [InlineData("left room")]
        [InlineData("player left")]
        public void Forgets_the_phrases_when_the_match_ends_or_the_player_leaves(string how)
        {
            var run = Start();
            TeammateSaysSomething();
            var other = Join(4, presence: true, channels: 1);
            VoiceWorld.Speak(other, 1f);
            VoiceWorld.Hush(other, 0.5f);
            Host.Step(Program.Frame);

            switch (how)
            {
                case "main menu": run.levelCurrent = run.levelMainMenu; break;
                case "session leave": SemiFunc.OnSessionLeave(); break;
                case "left room": PhotonNetwork.LeaveRoom(); break;
                case "player left": PhotonNetwork.CurrentRoom.RemovePlayer(VoiceWorld.Teammate); break;
            }
            Host.Step(Program.Frame);

            Assert.Equal(0f, Kept(2));
            // Only the player who left is forgotten; the end of a match forgets everyone.
            Assert.Equal(how == "player left" ? 1.5f : 0f, Kept(4), 3);
        }

        [Fact]
        public void Keeps_nothing_without_the_teammate_s_presence()
        {
            Start();
            VoiceWorld.Teammate.CustomProperties.Remove(ModPresence.Key);
            Program.Run(4f);
            Assert.Equal(0f, Kept(2));
        }
    }
}
