using HawkNetworking;

/// <summary>
/// The quiz's progress sent to the players: the question being asked (-1 between questions), how
/// many have been asked and the players' scores in the order they joined the job.
/// </summary>
public class QuizMasterJobInformation : IHawkMessage
{
    public int questionIndex = -1;
    public int questionsAsked;
    public int[] scores = new int[0];

    public void Deserialize(HawkNetReader reader)
    {
        questionIndex = reader.ReadInt32();
        questionsAsked = reader.ReadInt32();
        int count = reader.ReadInt32();
        scores = new int[count];
        for (int i = 0; i < count; i++)
        {
            scores[i] = reader.ReadInt32();
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(questionIndex);
        writer.Write(questionsAsked);
        writer.Write(scores.Length);
        for (int i = 0; i < scores.Length; i++)
        {
            writer.Write(scores[i]);
        }
    }
}
