using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Quiz show job: the server asks questionsPerQuiz random questions, each shown with its answers;
/// each player on the job answers with the answer buttons, a right answer scores a point on the
/// player's desk (the desks go in the order the players joined). The scores stand for a while
/// between questions. The best score of the players still on the job wins the prize; the job
/// completes after the last question.
/// </summary>
[RequireComponent(typeof(JobMissionAnswerButton))]
public class QuizMasterJobMission : JobMission
{
    [SerializeField]
    private QuizMasterQuestionsData questionsData;

    [SerializeField]
    private int questionsPerQuiz = 5;

    [SerializeField]
    private float secondsPerQuestion = 15.0f;

    [SerializeField]
    private float secondsBetweenQuestions = 3.0f;

    [SerializeField]
    private QuizMasterDesk[] desks;

    [SerializeField]
    private QuizMasterPrize prize;

    private readonly QuizMasterJobInformation jobInformation = new QuizMasterJobInformation();
    private readonly Dictionary<PlayerController, JobAnswerButtonType> answers = new Dictionary<PlayerController, JobAnswerButtonType>();
    // The players at the start in the order they joined, each with the desk and score of its place.
    private readonly List<PlayerController> contestants = new List<PlayerController>();

    private JobMissionAnswerButton answerButton;
    private Coroutine serverQuizCoroutine;

    protected override void Awake()
    {
        base.Awake();

        answerButton = GetComponent<JobMissionAnswerButton>();
        if (answerButton)
        {
            answerButton.onPlayerSubmittedAnswer += OnPlayerSubmittedAnswer;
        }
    }

    public override void ServerJobStarted()
    {
        base.ServerJobStarted();

        // controllersOnJob is held reversed and shrinks as players leave.
        contestants.Clear();
        contestants.AddRange(controllersOnJob);
        contestants.Reverse();

        jobInformation.scores = new int[contestants.Count];
        jobInformation.questionsAsked = 0;
        jobInformation.questionIndex = -1;
        ServerSendJobInformation();

        if (serverQuizCoroutine == null)
        {
            serverQuizCoroutine = StartCoroutine(ServerQuiz());
        }
    }

    private IEnumerator ServerQuiz()
    {
        QuizMasterQuestion[] questions = questionsData ? questionsData.GetQuestions() : null;
        if (questions == null || questions.Length == 0)
        {
            serverQuizCoroutine = null;
            ServerJobCompleted();
            yield break;
        }

        List<int> remaining = new List<int>();
        for (int i = 0; i < questions.Length; i++)
        {
            remaining.Add(i);
        }

        int questionCount = Mathf.Min(questionsPerQuiz, questions.Length);
        for (int q = 0; q < questionCount; q++)
        {
            int pick = Random.Range(0, remaining.Count);
            int questionIndex = remaining[pick];
            remaining.RemoveAt(pick);

            answers.Clear();
            jobInformation.questionIndex = questionIndex;
            jobInformation.questionsAsked = q + 1;
            ServerSendJobInformation();
            answerButton.ShowAnswerButtonsAll();

            float startTime = Time.time;
            while (Time.time - startTime < secondsPerQuestion && !controllersOnJob.TrueForAll(answers.ContainsKey))
            {
                yield return null;
            }
            answerButton.HideAnswerButtonsAll();

            QuizMasterQuestion question = questions[questionIndex];
            for (int i = 0; i < contestants.Count; i++)
            {
                if (IsContestantOnJob(i) && answers.TryGetValue(contestants[i], out JobAnswerButtonType answer) && (answer & question.correctAnswer) != 0)
                {
                    jobInformation.scores[i]++;
                }
            }

            // The information goes out a moment after it is sent: the scores stand long enough
            // for the players to see them before the next question.
            jobInformation.questionIndex = -1;
            ServerSendJobInformation();
            yield return new WaitForSeconds(secondsBetweenQuestions);
        }

        ServerRewardWinners();
        serverQuizCoroutine = null;
        ServerJobCompleted();
    }

    private void ServerRewardWinners()
    {
        int bestScore = 0;
        for (int i = 0; i < contestants.Count; i++)
        {
            if (IsContestantOnJob(i))
            {
                bestScore = Mathf.Max(bestScore, jobInformation.scores[i]);
            }
        }
        if (bestScore == 0 || prize == null || !prize.reward)
        {
            return;
        }

        List<PlayerController> winners = new List<PlayerController>();
        for (int i = 0; i < contestants.Count; i++)
        {
            if (jobInformation.scores[i] == bestScore && IsContestantOnJob(i))
            {
                winners.Add(contestants[i]);
            }
        }
        prize.reward.Reward(winners);
    }

    private bool IsContestantOnJob(int index)
    {
        return contestants[index] && controllersOnJob.Contains(contestants[index]);
    }

    private void OnPlayerSubmittedAnswer(PlayerController playerController, JobAnswerButtonType answer)
    {
        if (networkObject != null && networkObject.IsServer() && playerController && jobInformation.questionIndex >= 0)
        {
            answers[playerController] = answer;
        }
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (desks != null)
        {
            for (int i = 0; i < desks.Length; i++)
            {
                if (desks[i])
                {
                    desks[i].SetScore(i < jobInformation.scores.Length ? jobInformation.scores[i] : 0);
                }
            }
        }

        QuizMasterQuestion[] questions = questionsData ? questionsData.GetQuestions() : null;
        if (objective && questions != null && jobInformation.questionIndex >= 0 && jobInformation.questionIndex < questions.Length)
        {
            // The question with its answers, one a line after the letter of its answer button.
            QuizMasterQuestion question = questions[jobInformation.questionIndex];
            string text = GetText(question.questionStr, question.question);
            for (int i = 0; question.answerSelections != null && i < question.answerSelections.Length; i++)
            {
                LocalizedString answerStr = question.answerSelectionsStr != null && i < question.answerSelectionsStr.Length ? question.answerSelectionsStr[i] : null;
                string answer = GetText(answerStr, question.answerSelections[i]);
                if (!string.IsNullOrEmpty(answer))
                {
                    text += "\n" + (char)('A' + i) + ": " + answer;
                }
            }
            objective.SetJobObjective(text, playerController);
        }
        else if (objective)
        {
            // Between questions only the scores on the desks show.
            objective.SetJobObjective("", playerController, false);
        }
    }

    private static string GetText(LocalizedString localizedString, string text)
    {
        return localizedString != null && !localizedString.IsEmpty ? localizedString.GetLocalizedString() : text;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (answerButton)
        {
            answerButton.onPlayerSubmittedAnswer -= OnPlayerSubmittedAnswer;
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }
}
