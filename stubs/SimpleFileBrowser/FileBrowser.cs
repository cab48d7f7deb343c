// Stand-in for the Simple File Browser library (SimpleFileBrowser.FileBrowser): plain, no dialog is shown. A load dialog
// ends at once as cancelled, unless a test or the start has queued the paths to pick with SetNextResultStandIn.
using System.Collections;
using UnityEngine;

namespace SimpleFileBrowser
{
    public partial class FileBrowser : MonoBehaviour
    {
        public enum PickMode
        {
            Files = 0,
            Folders = 1,
            FilesAndFolders = 2,
        }

        public partial class Filter
        {
            public readonly string name;
            public readonly string[] extensions;

            public Filter(string name, params string[] extensions)
            {
                this.name = name;
                this.extensions = extensions;
            }
        }

        private static string[] nextResult;

        public static bool Success { get; private set; }
        public static string[] Result { get; private set; }

        /// <summary>Stand-in hook: the next dialog picks these paths (null: the next dialog is cancelled).</summary>
        public static void SetNextResultStandIn(params string[] paths)
        {
            nextResult = paths;
        }

        public static bool SetFilters(bool showAllFilesFilter, params Filter[] filters)
        {
            return true;
        }

        public static IEnumerator WaitForLoadDialog(PickMode pickMode, bool allowMultiSelection = false, string initialPath = null, string initialFilename = null, string title = "Load", string loadButtonText = "Select")
        {
            Success = nextResult != null && nextResult.Length > 0;
            Result = Success ? nextResult : null;
            nextResult = null;
            yield break;
        }

        public static void HideDialog(bool invokeCancelCallback = false)
        {
        }
    }
}
