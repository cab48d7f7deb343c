// Stand-in for Unity.Jobs (JobHandle): plain; jobs run inline when scheduled, so every handle is already complete.
namespace Unity.Jobs
{
    public partial struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete()
        {
        }
    }
}
