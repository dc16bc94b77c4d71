using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace RendaRio.Tests
{
    /// <summary>
    /// The one thread on which the tests show forms, as the program shows them on its one: Mono's
    /// WinForms posts Application.Exit's quit to the thread that used it first.
    /// </summary>
    static class Ui
    {
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Ui() { new Thread(() => { foreach (var f in Work.GetConsumingEnumerable()) f(); }) { IsBackground = true }.Start(); }

        /// <summary>Starts f on that thread; the task ends with it.</summary>
        public static Task Start(Action f)
        {
            var done = new TaskCompletionSource<bool>();
            Work.Add(() => { try { f(); done.SetResult(true); } catch (Exception e) { done.SetException(e); } });
            return done.Task;
        }
    }
}
