using System.Text.RegularExpressions;
using Photon.Pun;
using Photon.Realtime;
using evderix.Example;
using evderix.Tests.Support;
using UnityEngine;
using Xunit;

namespace evderix.Tests.Jobs
{
    public class TruckJobTests
    {
        const string Accented = "Se divirtam muito, pouco não pode";
        const string Plain = "Se divirtam muito, pouco nao pode";

        // The example's start: the plug-in, the run on a level, the truck screen, the room the local player hosts.
        static RunManager Start()
        {
            TestWorld.Fresh();
            Chainloader.LoadPlugin();
            var run = RunWorld.Build();
            TruckWorld.Build();
            VoiceWorld.Build();
            return run;
        }

        [Fact]
        public void Greets_once_1_5_s_after_the_first_page_is_typed_and_again_on_the_next_level_s_screen()
        {
            Start();
            var screen = TruckWorld.Screen;
            float typed = -1f, sent = -1f;
            string output = TestWorld.Output(() =>
            {
                while (Time.time < 5f)
                {
                    Program.Run(Program.Frame);
                    if (typed < 0f && !screen.isTyping && screen.currentLineIndex == 2)
                        typed = Time.time;
                    if (sent < 0f && screen.textMesh.text.Contains(Accented))
                        sent = Time.time;
                }
            });
            Assert.InRange(sent - typed, 1.45f, 1.55f);
            Assert.Single(Regex.Matches(output, Regex.Escape("[Truck screen] " + Accented)));

            // The next level's screen, in a font without 'ã', greets again in the plain line.
            Object.Destroy(screen.gameObject);
            TruckWorld.Build();
            TruckWorld.Screen.textMesh.font.characters = "abcdefghijklmnopqrstuvwxyz ,";
            output = TestWorld.Output(() => Program.Run(3f));
            Assert.Single(Regex.Matches(output, Regex.Escape("[Truck screen] " + Plain)));
            Assert.DoesNotContain(Accented, output);
        }

        [Theory]
        [InlineData("client")]
        [InlineData("shop")]
        [InlineData("not generic")]
        public void Stays_silent_off_the_host_s_level_truck_screen(string where)
        {
            var run = Start();
            switch (where)
            {
                case "client":
                    // Actor 1 joined first, so it hosts; this machine plays actor 3.
                    PhotonNetwork.LeaveRoom();
                    PhotonNetwork.JoinRoom(new Player(3), new Player(1));
                    break;
                case "shop": run.levelCurrent = run.levelShop; break;
                case "not generic": TruckWorld.Screen.screenType = TruckScreenText.ScreenType.Shop; break;
            }

            string output = TestWorld.Output(() => Program.Run(5f));
            Assert.Contains("[Truck screen] NEXT STOP: THE LEVEL", output);
            Assert.DoesNotContain("pouco n", output);
        }
    }
}
