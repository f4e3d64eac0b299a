/*
 * Blocks the program until the user deletes a marker file in the output directory, checking once a
 * second. It does nothing unless EnablePause and Out are set.
 */
using NiceIO;
using System.Threading;

namespace AlreTro
{
    internal static class Pauser
    {
        internal const string PauseFileName = "AlreTro-DeleteToResume.txt";
        const int FilePollInterval = 1000;

        internal static void PauseIfEnabled()
        {
            if (!LinkerOptions.EnablePause)
                return;
            Pause();
        }

        internal static void Pause()
        {
            if (LinkerOptions.Out == null)
                return;
            var pauseFile = LinkerOptions.Out.Combine(PauseFileName);
            // The old file is deleted first, so a stale marker cannot carry content into this
            // pause.
            pauseFile.DeleteIfExists();
            pauseFile.WriteAllText("AlreTro is paused.  Delete this file to resume execution.");
            System.Console.WriteLine(string.Format("AlreTro is paused.  To resume, delete {0}", pauseFile));
            // There is no timeout: the calling thread waits until the file is gone.
            while(pauseFile.FileExists())
                Thread.Sleep(FilePollInterval);
        }
    }
}
