using System;
using Game.Tests.Cabinets;
using HawkNetworking;
using TMPro;
using UnityEngine;

namespace Game.Tests.Island
{
    /// <summary>
    /// The quiz show's studio on the island, in a game session hosted offline (see CabinetSeat):
    /// the quiz's job dispensor placed in the world with its quiz (the mission with its answer
    /// buttons, objective and one desk per contestant), and local players who can work.
    /// </summary>
    public sealed class QuizStudio
    {
        public QuizMasterJobDispensor dispensor;
        public QuizMasterJobMission quizPrefab;

        public static QuizStudio Build(int desks, params QuizMasterQuestion[] questions)
        {
            var studio = new QuizStudio();
            GameObject quiz = EngineLoop.NewPrefab("QuizMasterJob", typeof(QuizMasterJobMission), typeof(JobMissionObjective));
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
            IslandPlayers.Register(studio.quizPrefab);

            GameObject dispensor = EngineLoop.NewPrefab("QuizMasterJobDispensor", typeof(QuizMasterJobDispensor));
            CabinetKit.Set(dispensor.GetComponent<QuizMasterJobDispensor>(), "jobMissionPrefabs", new[] { studio.quizPrefab });
            studio.dispensor = (QuizMasterJobDispensor)HawkNetworkManager.DefaultInstance.InstantiateNetworkPrefab(IslandPlayers.Register(dispensor.GetComponent<QuizMasterJobDispensor>()).gameObject, (Vector3?)null);
            return studio;
        }

        public static QuizMasterQuestion Question(string text, JobAnswerButtonType correctAnswer, params string[] answers)
        {
            return new QuizMasterQuestion { question = text, correctAnswer = correctAnswer, answerSelections = answers };
        }

        /// <summary>A local player who can take jobs.</summary>
        public static PlayerController SpawnLocalPlayer(int localPlayerid)
        {
            return IslandPlayers.SpawnLocalPlayer<PlayerController>(localPlayerid, typeof(PlayerControllerEmployment));
        }

        /// <summary>The players take the dispensor's quiz; returns the quiz once it has started.</summary>
        public QuizMasterJobMission Start(params PlayerController[] players)
        {
            JobMission started = null;
            dispensor.StartJob(quizPrefab, x => started = x, players);
            EngineLoop.RunUntil(() => started && started.IsJobStarted(), 30);
            return (QuizMasterJobMission)started;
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

        /// <summary>Runs the frames until the player's answer panel opens, then presses the answer's button.</summary>
        public static void Answer(PlayerController player, JobAnswerButtonType answer)
        {
            UIJobComponentJobAnswerButtons buttons = CabinetKit.Get<UIJobComponentJobAnswerButtons>(JobUI(player), "jobAnswerButtons");
            if (!EngineLoop.RunUntil(() => buttons.IsShowing(), 1200))
            {
                throw new InvalidOperationException("The answer panel did not open for " + player.name);
            }
            buttons.gameObject.SendMessage("On" + answer + "ButtonClicked");
            EngineLoop.Run(2);
        }

        public static string DeskScore(QuizMasterJobMission quiz, int desk)
        {
            return CabinetKit.Get<TextMeshPro>(CabinetKit.Get<QuizMasterDesk[]>(quiz, "desks")[desk], "scoreText").text;
        }
    }
}
