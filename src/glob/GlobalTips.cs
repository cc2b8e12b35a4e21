/*
 * Manages one shared "please wait" Loading window plus a counter that marks background tasks as
 * cancelled. A caller takes an id from IncreaseTask, shows the window with ShowDialog, and ends it
 * with Close. When the window closes as cancelled, the counter moves on, so IsTaskCancelled
 * reports true for every earlier id. can_close_ gates Close, and ForceClose lifts that gate before
 * closing.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace dalroren.glob
{
    class GlobalTips
    {
        private components.Loading loading_;
        private UInt64 task_id_ = 0;
        private CancellationTokenSource cancellation_;
        private bool can_close_ = true;

        private static GlobalTips global_tips_;
        public static GlobalTips Get()
        {
            if (global_tips_ == null)
            {
                global_tips_ = new GlobalTips();
            }
            return global_tips_;
        }

        private GlobalTips()
        {
            cancellation_ = new CancellationTokenSource();
        }

        /// <summary>
        /// Ids only grow; a task whose id is no longer the latest counts as cancelled.
        /// </summary>
        public UInt64 IncreaseTask()
        {
            return ++task_id_;
        }

        /// <summary>
        /// For example, a task holding id 3 sees true once the counter has moved to 4.
        /// </summary>
        public bool IsTaskCancelled(UInt64 task_id)
        {
            return task_id_ != task_id;
        }

        public Dispatcher GetDispatcher()
        {
            if (loading_ == null)
            {
                return null;
            }
            return loading_.Dispatcher;
        }
        /// <summary>
        /// The window's result is inverted. Close(true) sets DialogResult to false, which becomes
        /// true here and bumps the task id; Close(false) yields false; a null result stays null.
        /// </summary>
        public bool? ShowDialog()
        {
            if (loading_ == null)
            {
                loading_ = new components.Loading("请稍候...");
            }
            bool? result = loading_.ShowDialog();
            result = !result;
            if (result == true)
            {
                IncreaseTask();
            }

            return result;
        }

        /// <summary>
        /// While SetCanClose(false) is in effect this does nothing and returns false. Otherwise it
        /// drops the window, so the next ShowDialog or UpdateTips builds a fresh one.
        /// </summary>
        public bool Close(bool cancelled)
        {
            if (CanClose())
            {
                if (loading_ != null)
                {
                    loading_.DialogResult = !cancelled;
                    loading_.Close();
                    loading_ = null;
                }
                return true;
            }
            return false;
        }

        public void ForceClose()
        {
            SetCanClose(true);
            Close(false);
            Reset();
        }

        public void Reset()
        {
            can_close_ = true;
            loading_ = null;
        }

        public void UpdateTips(string text)
        {
            if (loading_ == null)
            {
                loading_ = new components.Loading(text);
            }
            else
            {
                loading_.UpdateTips(text);
            }
        }

        public bool CanClose()
        {
            return can_close_;
        }

        public void SetCanClose(bool can_close)
        {
            can_close_ = can_close;
        }
    }
}
