/*
 * Runs enter and leave animation callbacks on background threads, making sure only one of them
 * runs at a time. Each new request first interrupts and waits for any unfinished animation thread,
 * then starts a fresh thread for the requested callback. An interrupt ends the callback quietly,
 * because the thread body catches ThreadInterruptedException.
 */
using System;
using System.Threading;

namespace RALVEREL.Views
{
    /// <summary>
    /// Interaplation between animations.
    /// Cancles animation when scenario view switched.
    /// </summary>
    public class AnimationIcons
    {
        /// <summary>
        /// At most one of these two threads is left running after any onEnter or onLeave call.
        /// </summary>
        private Thread th_animate_enter;
        private Thread th_animate_leave;

        private Action enter_delegate;
        private Action leave_delegate;

        public AnimationIcons(Action animation_enter_delegate, Action animation_leave_delegate)
        {
            this.enter_delegate = animation_enter_delegate;
            this.leave_delegate = animation_leave_delegate;
        }

        public void onEnter()
        {
            // The running animation is stopped before the new one starts, so enter and leave never
            // run at the same time.
            cancel_animations();

            th_animate_enter = new Thread(() => {
                try
                {
                    enter_delegate?.Invoke();
                }
                catch (ThreadInterruptedException) { }
            });
            th_animate_enter.Start();
        }

        public void onLeave()
        {
            cancel_animations();

            th_animate_leave = new Thread(() => {
                try
                {
                    leave_delegate?.Invoke();
                }
                catch (ThreadInterruptedException) { }
            });
            th_animate_leave.Start();
        }

        private void cancel_animations()
        {
            // Interrupt only takes effect when the thread blocks in a sleep, wait or join. Join
            // then blocks the caller until the delegate returns, so a callback that never blocks
            // keeps the caller waiting until it finishes.
            if (th_animate_enter != null && th_animate_enter.ThreadState != ThreadState.Stopped)
            {
                th_animate_enter.Interrupt();
                th_animate_enter.Join();
                th_animate_enter = null;
            }
            if (th_animate_leave != null && th_animate_leave.ThreadState != ThreadState.Stopped)
            {
                th_animate_leave.Interrupt();
                th_animate_leave.Join();
                th_animate_leave = null;
            }
        }
    }
}
