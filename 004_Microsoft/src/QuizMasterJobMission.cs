using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Quiz show job: the server asks questionsPerQuiz random questions; each player on the job
/// answers with the answer buttons, a right answer scores a point on the player's desk. The best
/// score wins the prize; the job completes after the last question.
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
    private QuizMasterDesk[] desks;

    [SerializeField]
    private QuizMasterPrize prize;

    private readonly QuizMasterJobInformation jobInformation = new QuizMasterJobInformation();
    private readonly Dictionary<PlayerController, JobAnswerButtonType> answers = new Dictionary<PlayerController, JobAnswerButtonType>();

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

        jobInformation.scores = new int[controllersOnJob.Count];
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
            while (Time.time - startTime < secondsPerQuestion && answers.Count < controllersOnJob.Count)
            {
                yield return null;
            }
            answerButton.HideAnswerButtonsAll();

            QuizMasterQuestion question = questions[questionIndex];
            for (int i = 0; i < controllersOnJob.Count && i < jobInformation.scores.Length; i++)
            {
                if (answers.TryGetValue(controllersOnJob[i], out JobAnswerButtonType answer) && (answer & question.correctAnswer) != 0)
                {
                    jobInformation.scores[i]++;
                }
            }

            jobInformation.questionIndex = -1;
            ServerSendJobInformation();
        }

        ServerRewardWinners();
        serverQuizCoroutine = null;
        ServerJobCompleted();
    }

    private void ServerRewardWinners()
    {
        int bestScore = 0;
        for (int i = 0; i < jobInformation.scores.Length; i++)
        {
            bestScore = Mathf.Max(bestScore, jobInformation.scores[i]);
        }
        if (bestScore == 0 || prize == null || !prize.reward)
        {
            return;
        }

        List<PlayerController> winners = new List<PlayerController>();
        for (int i = 0; i < controllersOnJob.Count && i < jobInformation.scores.Length; i++)
        {
            if (jobInformation.scores[i] == bestScore && controllersOnJob[i])
            {
                winners.Add(controllersOnJob[i]);
            }
        }
        prize.reward.Reward(winners);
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
            QuizMasterQuestion question = questions[jobInformation.questionIndex];
            string text = question.questionStr != null ? question.questionStr.GetLocalizedString() : question.question;
            objective.SetJobObjective(text, playerController);
        }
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
