// Stand-in for Cysharp's UniTask: a task the host can await, with ContinueWith. A completed task
// continues at once.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    public readonly struct UniTask
    {
        readonly Task _task;

        public UniTask(Task task) { _task = task; }

        public UniTask ContinueWith(Action continuationFunction)
        {
            var task = _task ?? Task.CompletedTask;
            if (task.IsCompletedSuccessfully)
            {
                continuationFunction();
                return new UniTask(Task.CompletedTask);
            }
            return new UniTask(task.ContinueWith(t => { t.GetAwaiter().GetResult(); continuationFunction(); },
                TaskContinuationOptions.ExecuteSynchronously));
        }

        public TaskAwaiter GetAwaiter() { return (_task ?? Task.CompletedTask).GetAwaiter(); }
    }
}
