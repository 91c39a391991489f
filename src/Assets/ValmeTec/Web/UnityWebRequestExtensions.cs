/*
 * Turns Unity's callback-based and coroutine-based waits into Tasks that async code can await. The
 * AsyncOperation overload completes from the completed event. The YieldInstruction overload starts
 * a coroutine on the given MonoBehaviour, which yields the instruction and then completes the
 * task.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Assets.ValmeTec.Web
{
    public static class UnityWebRequestExtensions
    {
        public static Task Task(this AsyncOperation async)
        {
            var tcs = new TaskCompletionSource<bool>();
            async.completed += p => tcs.SetResult(true);
            return tcs.Task;
        }

        /// <summary>
        /// Awaiting a UnityWebRequestAsyncOperation with a MonoBehaviour picks this overload. If
        /// that MonoBehaviour is destroyed or deactivated first, Unity stops the coroutine and the
        /// task never completes.
        /// </summary>
        public static Task Task(this YieldInstruction async, MonoBehaviour ctx)
        {
            return new LegacyIenumeratorAsync(ctx, async).Wait();
        }

        private class LegacyIenumeratorAsync
        {
            private readonly MonoBehaviour _ctx;
            private YieldInstruction _instruction;
            private TaskCompletionSource<bool> _tcs;

            public LegacyIenumeratorAsync(MonoBehaviour ctx, YieldInstruction instruction)
            {
                _ctx = ctx;
                _instruction = instruction;
                _tcs = new TaskCompletionSource<bool>();
            }

            private IEnumerator Run()
            {
                yield return _instruction;
                _tcs.SetResult(true);
            }

            public Task Wait()
            {
                _ctx.StartCoroutine(Run());
                return _tcs.Task;
            }
        }
    }
}
