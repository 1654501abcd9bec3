using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace PelsaRix
{
    /// <summary>
    /// InfiniteTaskFactory creates a logical thread inside the threadpool that will restart the async task until
    /// the class is destroyed.
    /// </summary>
    public class InfiniteTaskFactory
    {
        private ActionBlock<string> taskBlock;

        /// <summary>
        /// Create an asynchronous task that will be executed in a threadpool until the returned object falls out of scope.
        /// </summary>
        /// <param name="taskName">name of the task, for debugging purposes only</param>
        /// <param name="taskProducer">Function which returns a new task that will run. This is called every time the task
        /// stops due to error or completion</param>
        public InfiniteTaskFactory(string taskName, Func<Task> taskProducer)
        {
            taskBlock = new ActionBlock<string>(async notused =>
            {
                Console.WriteLine("InfiniteTaskFactory starting task: " + taskName);
                try
                {
                    await taskProducer().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Task Exception: {e}");
                }

                Console.WriteLine("Infinite task (" + taskName + ") ended. This should never happen. Will start it again...");
                // The half-second pause keeps a task that fails at once from spinning in a tight
                // loop.
                await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
                taskBlock.Post("Start again");
            });
        }

        /// <summary>
        /// Calling this more than once queues extra runs, and each run posts its own restart.
        /// </summary>
        public void Start()
        {
            taskBlock.Post("GO!");
        }
    }
}
