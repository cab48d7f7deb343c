using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

namespace Game.Tests
{
    /// <summary>
    /// Runs a test body in a load context of its own, with its own engine, game and networking
    /// statics, as a fresh start of the game would have them. A game session leaves statics
    /// behind (static events joined, main-thread queues of destroyed managers) that a later
    /// session or test in the same context would run into.
    /// </summary>
    public static class Isolated
    {
        private sealed class Context : AssemblyLoadContext
        {
            private readonly string directory;

            public Context(string directory, bool collectible) : base("Isolated", collectible)
            {
                this.directory = directory;
            }

            protected override Assembly Load(AssemblyName name)
            {
                string file = Path.Combine(directory, name.Name + ".dll");
                bool shared = name.Name.StartsWith("System") || name.Name.StartsWith("Microsoft") || name.Name.StartsWith("xunit") || name.Name.StartsWith("netstandard");
                return !shared && File.Exists(file) ? LoadFromAssemblyPath(file) : null;
            }
        }

        /// <summary>Runs the static method <paramref name="method"/> of <paramref name="type"/> in a fresh context.</summary>
        public static void Run(Type type, string method)
        {
            // The save files' BinaryFormatter caches the types it resolves by name for the whole
            // process; a fresh start resolves them in its own context, and the tests after it in theirs.
            void ClearNameCache() => (typeof(System.Runtime.Serialization.Formatters.Binary.BinaryFormatter).Assembly.GetType("System.Runtime.Serialization.Formatters.Binary.NameCache")
                ?.GetField("s_ht", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as System.Collections.IDictionary)?.Clear();
            ClearNameCache();
            string testAssembly = type.Assembly.Location;
            var context = new Context(Path.GetDirectoryName(testAssembly), true);
            try
            {
                MethodInfo body = context.LoadFromAssemblyPath(testAssembly).GetType(type.FullName).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                try
                {
                    // Types named at run time (the save files' BinaryFormatter) resolve in this context too.
                    using (context.EnterContextualReflection())
                    {
                        body.Invoke(null, null);
                    }
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            finally
            {
                ClearNameCache();
                context.Unload();
            }
        }

        /// <summary>
        /// The static method <paramref name="method"/> of <paramref name="type"/> in a second copy
        /// of the game, in a context of its own (as a second process would hold it) that stays.
        /// </summary>
        public static MethodInfo Load(Type type, string method)
        {
            string testAssembly = type.Assembly.Location;
            var context = new Context(Path.GetDirectoryName(testAssembly), false);
            return context.LoadFromAssemblyPath(testAssembly).GetType(type.FullName).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }
    }
}
