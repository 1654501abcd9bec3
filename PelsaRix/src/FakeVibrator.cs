/*
 * Stands in for a vibrator by writing a line to the console and returning a task that is already
 * complete.
 */
using System;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class FakeVibrator : IVibrator
    {
        /// <summary>
        /// One completed task, shared across all instances and reused by every call.
        /// </summary>
        private static Task completedTask = Task.FromResult(false);

        public FakeVibrator()
        {
        }

        public Task VibrateAffirm()
        {
            Console.WriteLine("BUZZZZ (affirmingly)");
            return completedTask;
        }

        public Task VibrateReject()
        {
            Console.WriteLine("BUZZ BUZZ BUZZ (Rejectingly)");
            return completedTask;
        }
    }
}
