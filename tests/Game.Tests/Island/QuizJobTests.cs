using System.Collections.Generic;
using Game.Tests.Cabinets;
using UnityEngine;
using Xunit;

namespace Game.Tests.Island
{
    /// <summary>The quiz show job, played by two local players at the studio's dispensor.</summary>
    public class QuizJobTests
    {
        [Fact]
        public void TheAnswersAreShownAndEachPlayerKeepsTheirScoreWhenAnotherLeaves()
        {
            Isolated.Run(typeof(QuizJobTests), nameof(AnswersShownAndScoresKeptBody));
        }

        private static void AnswersShownAndScoresKeptBody()
        {
            List<string> errors = IslandPlayers.BeginSession();
            QuizStudio studio = QuizStudio.Build(2,
                QuizStudio.Question("Which is red?", JobAnswerButtonType.A, "Cherry", "Grass", "Sky", "Snow"),
                QuizStudio.Question("Which is red?", JobAnswerButtonType.A, "Cherry", "Grass", "Sky", "Snow"));
            PlayerController first = QuizStudio.SpawnLocalPlayer(0);
            PlayerController second = QuizStudio.SpawnLocalPlayer(1);
            QuizMasterJobMission quiz = studio.Start(first, second);

            // The first question, shown with its answers: only the second player is right.
            Assert.True(EngineLoop.RunUntil(() => QuizStudio.Objective(first) == "Which is red?\nA: Cherry\nB: Grass\nC: Sky\nD: Snow", 60), QuizStudio.Objective(first));
            QuizStudio.Answer(first, JobAnswerButtonType.B);
            QuizStudio.Answer(second, JobAnswerButtonType.A);

            // The second question: the second player leaves the job, the first is right.
            QuizStudio.Answer(first, JobAnswerButtonType.A);
            second.GetPlayerControllerEmployment().RequestQuitJob(false);
            Assert.True(EngineLoop.RunUntil(quiz.HasJobFinished, 1200));

            Assert.Equal("1", QuizStudio.DeskScore(quiz, 0));
            Assert.Equal("1", QuizStudio.DeskScore(quiz, 1));
            Assert.True(errors.Count == 0, string.Join("\n", errors));
            CabinetSeat.StopSession();
        }
    }
}
