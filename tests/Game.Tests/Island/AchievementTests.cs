using System.Collections.Generic;
using Game.Tests.Cabinets;
using UnityEngine;
using Xunit;

namespace Game.Tests.Island
{
    /// <summary>The achievements the local players unlock, handed on to the platform.</summary>
    public class AchievementTests
    {
        [Fact]
        public void AJobsAchievementIsUnlockedOnThePlatform()
        {
            Isolated.Run(typeof(AchievementTests), nameof(AchievementUnlockedOnThePlatformBody));
        }

        private static void AchievementUnlockedOnThePlatformBody()
        {
            List<string> errors = CabinetSeat.BeginSession();
            // A quiz of one question, whose completion carries an achievement.
            QuizStudio studio = QuizStudio.Build(1, QuizStudio.Question("Which is red?", JobAnswerButtonType.A, "Cherry", "Grass"));
            CabinetKit.Set(studio.quizPrefab.gameObject.AddComponent<JobMissionAchievement>(), "completeAchievement", WobblyAchievement.COMPLETE_JOB_NEWROUND);
            PlayerController first = CabinetSeat.SpawnLocalPlayer(0);

            QuizMasterJobMission quiz = studio.Start(first);
            QuizStudio.Answer(first, JobAnswerButtonType.A);
            Assert.True(EngineLoop.RunUntil(quiz.HasJobFinished, 600));

            // The platform's signed-in user holds the achievement.
            Assert.True(new Steamworks.Data.Achievement(nameof(WobblyAchievement.COMPLETE_JOB_NEWROUND)).State);
            Assert.True(errors.Count == 0, string.Join("\n", errors));
            CabinetSeat.StopSession();
        }
    }
}
