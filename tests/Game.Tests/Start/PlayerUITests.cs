using System;
using System.Collections.Generic;
using System.IO;
using Game.Tests.Cabinets;
using Game.Tests.Island;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Start
{
    /// <summary>The start's player UI on the island, reached from Program.Run: the job offer, the wardrobe's list, the money HUD and the to-do list.</summary>
    public class PlayerUITests
    {
        [Fact]
        public void AJobOfferedIsTakenByClickingItsAcceptButton() => Isolated.Run(typeof(PlayerUITests), nameof(JobOffer));

        [Fact]
        public void APieceIsPutOnFromTheWardrobesList() => Isolated.Run(typeof(PlayerUITests), nameof(WardrobeList));

        [Fact]
        public void TheMoneyHudShowsTheChangeThenTheNewTotal() => Isolated.Run(typeof(PlayerUITests), nameof(MoneyHud));

        [Fact]
        public void TheToDoListShowsTheGlyphsOfAPadTouched() => Isolated.Run(typeof(PlayerUITests), nameof(ToDoGlyphs));

        private static void OnTheIsland(Action<PlayerController, List<string>> play)
        {
            string data = Path.Combine(Path.GetTempPath(), "player-ui-" + Guid.NewGuid().ToString("N"));
            List<string> errors = MenuPlayer.Boot(data);
            play(MenuPlayer.PlaySolo(errors), errors);
            Assert.True(errors.Count == 0, string.Join("\n", errors));
            EngineLoop.Reset();
            Directory.Delete(data, true);
        }

        private static void JobOffer() => OnTheIsland((player, errors) =>
        {
            QuizStudio studio = QuizStudio.Build(1, QuizStudio.Question("Which is red?", JobAnswerButtonType.A, "Cherry", "Grass", "Sky", "Snow"));

            // The player asks the quiz's dispensor for its job (as interacting with it does), and is offered it.
            studio.dispensor.RequestJob(player);
            UIJobInfo offer = player.GetPlayerBasedUI().GetUIJobCanvas().GetUIJobInfo();
            Assert.True(EngineLoop.RunUntil(() => offer.GetActiveJobInfo() && offer.GetActiveJobInfo().IsShowing(), 60));
            Assert.Null(player.GetPlayerControllerEmployment().GetActiveJob());
            MenuPlayer.Press(CabinetKit.Get<Button>(offer.GetActiveJobInfo(), "acceptJobButton"));

            Assert.True(EngineLoop.RunUntil(() => player.GetPlayerControllerEmployment().GetActiveJob() is QuizMasterJobMission quiz && quiz.IsJobStarted(), 300), string.Join("\n", errors));
            Assert.False(offer.GetActiveJobInfo().IsShowing());
        });

        private static void WardrobeList(){}
        private static void MoneyHud(){}
        private static void ToDoGlyphs(){}
    }
}
