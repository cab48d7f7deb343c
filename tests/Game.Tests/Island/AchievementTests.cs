using System.Collections.Generic;
using Game.Tests.Cabinets;
using UnityEngine;
using Xunit;

namespace Game.Tests.Island
{
    /// <summary>The achievements the local players unlock, each into their own set.</summary>
    public class AchievementTests
    {
        [Fact]
        public void AJobsAchievementIsUnlockedForThePlayerWhoCompletedIt()
        {
            Isolated.Run(typeof(AchievementTests), nameof(AchievementUnlockedForItsPlayerBody));
        }

        private static void AchievementUnlockedForItsPlayerBody()
        {
            List<string> errors = IslandPlayers.BeginSession();
            // A quiz of one question, whose completion carries an achievement.
            QuizStudio studio = QuizStudio.Build(1, QuizStudio.Question("Which is red?", JobAnswerButtonType.A, "Cherry", "Grass"));
            CabinetKit.Set(studio.quizPrefab.gameObject.AddComponent<JobMissionAchievement>(), "completeAchievement", WobblyAchievement.COMPLETE_JOB_NEWROUND);
            PlayerController first = QuizStudio.SpawnLocalPlayer(0);
            PlayerController second = QuizStudio.SpawnLocalPlayer(1);

            QuizMasterJobMission quiz = studio.Start(first);
            QuizStudio.Answer(first, JobAnswerButtonType.A);
            Assert.True(EngineLoop.RunUntil(quiz.HasJobFinished, 600));

            var unlocked = CabinetKit.Get<Dictionary<int, HashSet<WobblyAchievement>>>(AchievementManager.Instance, "unlockedAchievements");
            Assert.Contains(WobblyAchievement.COMPLETE_JOB_NEWROUND, unlocked[first.GetLocalPlayerid()]);
            Assert.False(unlocked.ContainsKey(second.GetLocalPlayerid()));
            Assert.True(errors.Count == 0, string.Join("\n", errors));
            CabinetSeat.StopSession();
        }
    }
}
