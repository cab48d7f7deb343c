/*
 * Stores quiz questions. Each question has a plain and a localized question text, a correct-answer
 * value, and four plain and four localized answer texts. The whole list is read at once through
 * GetQuestions.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

[System.Serializable]
public class QuizMasterQuestion
{
    [SerializeField]
    public string question;

    [SerializeField]
    public LocalizedString questionStr;

    [SerializeField, EnumFlag]
    public JobAnswerButtonType correctAnswer;

    [SerializeField]
    public string[] answerSelections = new string[4];

    [SerializeField]
    public LocalizedString[] answerSelectionsStr = new LocalizedString[4];

}

[CreateAssetMenu(fileName = "QuizMasterQuestionsData", menuName = "ScriptableObjects/Job/QuizMasterQuestionsData", order = 1)]

public class QuizMasterQuestionsData : ScriptableObject
{
    [SerializeField]
    private QuizMasterQuestion[] questions = default;

    /// <summary>
    /// Forces both answer arrays of every question to exactly four slots in the editor. Extra slots
    /// are truncated, short arrays are padded with null, and a null array becomes a new array of
    /// four.
    /// </summary>
    private void OnValidate()
    {
        if(questions != null)
        {
            foreach(QuizMasterQuestion question in questions)
            {
                Array.Resize(ref question.answerSelections, 4);
                Array.Resize(ref question.answerSelectionsStr, 4);
            }
        }
    }

    public QuizMasterQuestion[] GetQuestions()
    {
        return questions;
    }
}
