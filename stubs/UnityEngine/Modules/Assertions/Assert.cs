// Stand-in for the Unity engine (UnityEngine.Assertions): real; a failed assertion throws AssertionException.
using System;

namespace UnityEngine.Assertions
{
    public partial class AssertionException : Exception
    {
        public AssertionException(string message, string userMessage) : base(userMessage != null ? message + "\n" + userMessage : message)
        {
        }
    }

    public static partial class Assert
    {
        public static void IsTrue(bool condition, string message = null)
        {
            if (!condition) throw new AssertionException("Value was False", message);
        }
    }
}
