// Stand-in for the GSF.Threading namespace: delayed execution of an action.

using System;
using System.Threading;

namespace GSF.Threading
{
    public static class ActionExtensions
    {
        /// <summary>
        /// Runs the action once, on a background thread, after the delay in milliseconds.
        /// </summary>
        public static void DelayAndExecute(this Action action, int delay)
        {
            Thread thread = new Thread(() =>
            {
                Thread.Sleep(delay);
                action();
            });

            thread.IsBackground = true;
            thread.Start();
        }
    }
}
