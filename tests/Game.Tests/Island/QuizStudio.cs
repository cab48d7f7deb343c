using System;
using Game.Tests.Cabinets;
using TMPro;
using UnityEngine;

namespace Game.Tests.Island
{
    /// <summary>
    /// The quiz show's studio on the island, in the game's session (see CabinetSeat): the quiz's
    /// job dispensor placed in the world with its quiz (the mission with its answer buttons,
    /// objective and one desk per contestant).
    /// </summary>
    public sealed class QuizStudio
    {
        public QuizMasterJobDispensor dispensor;
        public QuizMasterJobMission quizPrefab;

        public static QuizStudio Build(int desks, params QuizMasterQuestion[] questions)
        {
            var studio = new QuizStudio();
            GameObject quiz = SessionKit.NetworkPrefab("Game/Prefabs/Job/QuizMasterJob.prefab", typeof(QuizMasterJobMission), typeof(JobMissionObjective));
            studio.quizPrefab = quiz.GetComponent<QuizMasterJobMission>();
            var data = ScriptableObject.CreateInstance<QuizMasterQuestionsData>();
            CabinetKit.Set(data, "questions", questions);
            CabinetKit.Set(studio.quizPrefab, "questionsData", data);
            CabinetKit.Set(studio.quizPrefab, "questionsPerQuiz", questions.Length);
            var deskList = new QuizMasterDesk[desks];
            for (int i = 0; i < desks; i++)
            {
                GameObject desk = CabinetKit.Child(quiz, "Desk" + i, new Vector3(i * 2f, 0f, 0f));
                deskList[i] = desk.AddComponent<QuizMasterDesk>();
                CabinetKit.Set(deskList[i], "scoreText", CabinetKit.Child(desk, "Score", Vector3.zero).AddComponent<TextMeshPro>());
            }
            CabinetKit.Set(studio.quizPrefab, "desks", deskList);

            GameObject dispensor = SessionKit.NetworkPrefab("Game/Prefabs/Job/QuizMasterJobDispensor.prefab", typeof(QuizMasterJobDispensor));
            CabinetKit.Set(dispensor.GetComponent<QuizMasterJobDispensor>(), "jobMissionPrefabs", new[] { studio.quizPrefab });
            studio.dispensor = CabinetSeat.Place(dispensor).GetComponent<QuizMasterJobDispensor>();
            return studio;
        }

        public static QuizMasterQuestion Question(string text, JobAnswerButtonType correctAnswer, params string[] answers)
        {
            return new QuizMasterQuestion { question = text, correctAnswer = correctAnswer, answerSelections = answers };
        }

        /// <summary>
        /// The players, each with the character the gamemode spawns for them, take the dispensor's
        /// quiz: the first accepts the offer, the others near it join; returns the quiz once it has started.
        /// </summary>
        public QuizMasterJobMission Start(params PlayerController[] players)
        {
            Array.ForEach(players, x => x.ServerSpawnPlayerCharacter(null));
            EngineLoop.RunUntil(() => Array.TrueForAll(players, x => x.GetPlayerTransform()), 30);
            IslandJobKit.TakeJob(dispensor, players[0]);
            QuizMasterJobMission quiz = null;
            EngineLoop.RunUntil(() => (quiz = players[0].GetPlayerControllerEmployment().GetActiveJob() as QuizMasterJobMission) && quiz.IsJobStarted(), 30);
            return quiz;
        }

        public static UIJobComponentCanvas JobUI(PlayerController player)
        {
            return player.GetPlayerBasedUI().GetUIJobCanvas().GetUIJobComponentCanvas();
        }

        /// <summary>The objective text the player sees, or null while it is hidden.</summary>
        public static string Objective(PlayerController player)
        {
            UIJobComponentJobIconObjective objective = JobUI(player).GetJobIconObjective();
            return CabinetKit.Get<GameObject>(objective, "objectiveParent").activeSelf ? CabinetKit.Get<TextMeshProUGUI>(objective, "objectiveText").text : null;
        }

        /// <summary>Runs the frames until the player's answer panel opens, then clicks the answer's button.</summary>
        public static void Answer(PlayerController player, JobAnswerButtonType answer)
        {
            UIJobComponentJobAnswerButtons buttons = CabinetKit.Get<UIJobComponentJobAnswerButtons>(JobUI(player), "jobAnswerButtons");
            if (!EngineLoop.RunUntil(() => buttons.IsShowing(), 1200))
            {
                throw new InvalidOperationException("The answer panel did not open for " + player.name);
            }
            Game.Tests.Start.MenuPlayer.Press(buttons.transform.Find(answer.ToString()).GetComponent<UnityEngine.UI.Button>());
        }

        public static string DeskScore(QuizMasterJobMission quiz, int desk)
        {
            return CabinetKit.Get<TextMeshPro>(CabinetKit.Get<QuizMasterDesk[]>(quiz, "desks")[desk], "scoreText").text;
        }
    }
}
