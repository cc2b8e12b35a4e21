/*
 * Collects statistics mails and sends them to the server in batches from background workers. Post
 * hands each mail to a thread-pool thread, which stamps it with the current user and puts it into
 * the MailBox under mail_lock_. A three-second timer starts TakeOff, which sends up to 50 mails
 * once a key is ready and then cleans obsolete mails. The protocol's reply arrives in
 * SendMailCallback, which decides per error code whether a batch is dropped, kept for retry, or
 * triggers a key refresh. An Exit mail holds exit_signal_ until its batch is answered, which lets
 * Stop wait for it.
 */
using dalroren.Base;
using dalroren.User;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Timers;
using System.Windows.Threading;

using static dalroren.Statistics.CarrierPigeonProtocol;

namespace dalroren.Statistics
{
    internal class CarrierPigeon
    {
        /// <summary>
        /// Guards every MailBox call. A Mutex must be released by the thread that took it; each
        /// WaitOne and ReleaseMutex pair here sits within one method, so that holds.
        /// </summary>
        private static readonly Mutex mail_lock_ = new Mutex();
        /// <summary>
        /// Starts at one. An Exit mail takes it in Post, and SendMailCallback gives it back when a
        /// batch containing that mail is answered. Stop's Wait(3000) therefore blocks until then,
        /// or for at most three seconds.
        /// </summary>
        static SemaphoreSlim exit_signal_ = new SemaphoreSlim(1);

        /// <summary>
        /// Delay in milliseconds before the next key refresh: 7200000 (two hours) after success,
        /// 10000 (ten seconds) after failure.
        /// </summary>
        private int keyRefreshInterval_ = 7200000;
        private CarrierPigeonProtocol protocol_;
        private MailBox mail_box_;
        private ulong user_id_;
        private int vip_type_;
        /// <summary>
        /// Set true by the first successful key request and never cleared in this class. TakeOff
        /// sends nothing until then.
        /// </summary>
        private bool good_weather_;
        /// <summary>
        /// Time of the last good key. Writing the default DateTime on cookie or timestamp errors
        /// makes IsKeyReady false at once.
        /// </summary>
        private DateTime key_refresh_time_;
        private DispatcherTimer key_refresh_timer_;
        private BackgroundWorker key_refresh_worker_;
        private DispatcherTimer send_timer_;
        private BackgroundWorker send_worker_;

        /// <summary>
        /// Upper bound on mails per batch, passed to TakeOut.
        /// </summary>
        private int max_mail_limit = 50;

        public CarrierPigeon()
        {

        }
        /// <summary>
        /// Must run before Post, Stop or any timer tick, since they all use the objects created
        /// here. The first key request starts at once. The refresh timer is only started later, by
        /// RefreshKeyCompleted, with keyRefreshInterval_ as its interval.
        /// </summary>
        public bool Init()
        {
            protocol_ = new CarrierPigeonProtocol();
            mail_box_ = new MailBox();
            mail_box_.Initialize(ClientIdentify.GetAppID(), ClientIdentify.GetAppKey());


            key_refresh_timer_ = new DispatcherTimer();
            key_refresh_timer_.Tick += RefreshKey_Time_Tick;

            key_refresh_worker_ = new BackgroundWorker();
            key_refresh_worker_.DoWork += RefreshKey;
            key_refresh_worker_.RunWorkerCompleted += RefreshKeyCompleted;
            key_refresh_worker_.RunWorkerAsync();


            send_worker_ = new BackgroundWorker();
            send_worker_.DoWork += SendWork;
            send_timer_ = new DispatcherTimer();
            send_timer_.Interval = new TimeSpan(0, 0, 0, 3);
            send_timer_.Tick += Send_Time_Tick;
            send_timer_.Start();

            return true;
        }

        private void Send_Time_Tick(object sender, EventArgs e)
        {
            // A tick that finds the previous send still running is skipped, so timed sends never
            // overlap.
            if (!send_worker_.IsBusy)
            {
                send_worker_.RunWorkerAsync();
            }
        }

        private void SendWork(object sender, DoWorkEventArgs e)
        {
            TakeOff();
        }

        private void RefreshKey_Time_Tick(object sender, EventArgs e)
        {
            // The timer is stopped so only one refresh is scheduled at a time; RefreshKeyCompleted
            // restarts it.
            if (key_refresh_timer_.IsEnabled)
            {
                key_refresh_timer_.Stop();
            }
            key_refresh_worker_.RunWorkerAsync();
        }

        /// <summary>
        /// On success the key counts as valid and the next refresh is set two hours ahead. On
        /// failure the next attempt is set ten seconds ahead.
        /// </summary>
        private void RefreshKey(object sender, DoWorkEventArgs e)
        {
            bool t = protocol_.RequestKey().Result;
            if (t)
            {
                keyRefreshInterval_ = 7200000;
                SetWeather(t);
                SetKeyRefreshTime(DateTime.Now);
            }
            else
            {
                keyRefreshInterval_ = 10000;
            }
        }

        private void RefreshKeyCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            key_refresh_timer_.Interval = TimeSpan.FromMilliseconds(keyRefreshInterval_);
            key_refresh_timer_.Start();
        }

        public void SetUserLoginInfo(ulong user_id, int vip_type)
        {
            user_id_ = user_id;
            vip_type_ = vip_type;
        }

        public void OnUserChanged(UserInfo user_info)
        {
            if (user_info == null)
            {
                user_id_ = 0;
                vip_type_ = 0;
                return;
            }

            user_id_ = (user_info as UserInfo).UserID;
            vip_type_ = (user_info as UserInfo).VIPType;

        }
        

        /// <summary>
        /// Returns true at once. The work runs later on a thread-pool thread through the delegate's
        /// BeginInvoke, so the mail may enter the box after Post returns.
        /// </summary>
        public bool Post(Mail mail)
        {
            Action<Mail> task = (t) =>
            {
                // An Exit mail blocks its worker until any earlier Exit batch is answered, then
                // holds the semaphore for Stop to wait on.
                if (mail.GetStatisticsID() == StatisticsID.Exit)
                {
                    exit_signal_.Wait();
                }

                // User details are read when the worker runs, not when Post was called.
                mail.SetUserInfo(user_id_, vip_type_);


                mail_lock_.WaitOne();
                mail_box_.Receive(ref mail);
                mail_lock_.ReleaseMutex();

                // Exit mails are sent right away instead of waiting for the next tick: directly on
                // this thread if the send worker is busy, otherwise through the worker.
                if (mail.GetStatisticsID() == StatisticsID.Exit)
                {
                    if (send_worker_.IsBusy)
                    {
                        TakeOff();
                    }
                    else 
                    {
                        send_worker_.RunWorkerAsync();
                    }
                }


            };
            task.BeginInvoke(mail, null, null);
            return true;
        }

        void TakeOff()
        {
            // Sends only when a key exists and is under 239 minutes old. Either way, obsolete
            // mails are cleaned from the box afterwards.
            if (good_weather_ && IsKeyReady())
            {
                bool retry = false;
                long send_timestamp = Time.GetClientTime();
                // TakeOut can replace the timestamp and set retry through the ref parameters,
                // which decides whether a fresh batch or a batch kept for retry goes out.
                List<Mail> tempMails = TakeMailsAlternately(ref send_timestamp, ref retry);

                if (tempMails.Count > 0)
                {
                    Send(send_timestamp, ref tempMails, retry);
                }
            }

            mail_lock_.WaitOne();
            mail_box_.CleanObsoleteMails();
            mail_lock_.ReleaseMutex();
        }

        private List<Mail> TakeMailsAlternately(ref long timestamp, ref bool retry) 
        {
            List<Mail> ret = new List<Mail>();

            mail_lock_.WaitOne();
            ret = mail_box_.TakeOut(ref timestamp, ref retry, max_mail_limit);
            mail_lock_.ReleaseMutex();

            return ret;
        }
        /// <summary>
        /// Call on the UI thread before exit. It stops both timers, then waits up to three seconds
        /// for an Exit batch to be answered.
        /// </summary>
        public void Stop()
        {//告知后台即将退出
            StopTimer();
            exit_signal_.Wait(3000);
        }

        private void StopTimer()
        {//这两个定时器不能在后台进行关闭操作，只能在前台结束
            if (key_refresh_timer_.IsEnabled)
            {
                key_refresh_timer_.Stop();
            }
            if (send_timer_.IsEnabled)
            {
                send_timer_.Stop();
            }
        }

        void SetWeather(bool can_fly)
        {
            good_weather_ = can_fly;
        }

        void SetKeyRefreshTime(DateTime datetime)
        {
            key_refresh_time_ = datetime;
        }

        bool IsKeyReady()
        {
            // A key counts as usable for 239 minutes after its refresh. A refresh time set to the
            // default DateTime is always expired.
            return key_refresh_time_ + TimeSpan.FromMinutes(239) > DateTime.Now;
        }

        /// <summary>
        /// A retried batch is sent with a new client time, and its original timestamp goes out as
        /// the earlier timestamp. A first attempt sends its own timestamp and 0. PostData is not
        /// awaited, so the reply arrives later through SendMailCallback.
        /// </summary>
        void Send(long time_stamp, ref List<Mail> mails, bool retry)
        {
            long client_time = time_stamp;
            long pre_time_stamp = 0;
            if (retry)
            {
                client_time = Time.GetClientTime();
                pre_time_stamp = time_stamp;
            }
             protocol_.PostData(client_time, pre_time_stamp, mails, 0, retry, SendMailCallback);
        }


        private void SendMailCallback(bool result, int status, int error_code, long timestamp, List<Mail> mails, bool retry)
        {
            // A count of 0 means an Exit mail holds the semaphore. Finding an Exit mail in this
            // batch releases it once, whatever the result.
            if (exit_signal_.CurrentCount == 0)
            {
                foreach (var it in mails)
                {
                    if (it.GetStatisticsID() == StatisticsID.Exit)
                    {
                        exit_signal_.Release();
                        break;
                    }
                }
            }
            // The whole reply is handled under mail_lock_, so no Post or TakeOff can change the
            // box in between.
            mail_lock_.WaitOne();
            if (result)
            {//发送成功时  
                if (retry)
                {//将重试信件复盒里的这批信件删除 同时将寄走的信件列表丢弃
                    mail_box_.DeleteRetryMail(timestamp);
                }
                mail_box_.OnDiscardMails(mails);
            }
            else
            {//发送失败时
                // A first attempt that failed is put into the retry box under its timestamp. A
                // failed retry stays where it is.
                if (!retry)
                {
                    mail_box_.ReplaceRetryBox(timestamp, mails);
                }
            }


            // A transport failure arrives with error code 0, so it only gets the handling above.
            switch ((CarrierError)error_code)
            {
                case CarrierError.CE_OK:
                    break;
                // Key problems: the batch is kept for retry, the key is marked expired so TakeOff
                // stops sending, and a refresh starts unless one is already running.
                case CarrierError.CE_INVALID_TIMESTAMP://时间戳 有效期2小时
                case CarrierError.CE_INVALID_COOKIE:
                    if (!retry)
                    {
                        mail_box_.InsertToRetryBox(timestamp, mails);
                    }
                    SetKeyRefreshTime(new DateTime());
                    if (!key_refresh_worker_.IsBusy)
                    {
                        key_refresh_worker_.RunWorkerAsync();
                    }
                    break;
                // Too many requests: a retry is dropped, and a first attempt is kept for retry
                // with timestamp 0.
                case CarrierError.CE_FREQUENT_POST:
                    if (retry)
                    {
                        mail_box_.DeleteRetryMail(timestamp);
                        mail_box_.OnDiscardMails(mails);
                    }
                    else
                    {
                        mail_box_.InsertToRetryBox(0, mails);
                    }
                    break;

                // Codes where the data itself was rejected: the batch is dropped, and a retried
                // batch is also removed from the retry box.
                case CarrierError.CE_EMPTY_DATA:
                case CarrierError.CE_SIGN_ERROR:
                case CarrierError.CE_INVALID_CODE:
                case CarrierError.CE_INLALID_UUID:
                case CarrierError.CE_UNMATCH_UUID:
                case CarrierError.CE_DECRYPT_FAILED:
                case CarrierError.CE_ANALYSE_FAILED:
                case CarrierError.CE_DUPLICATE_TIMESTAMP:
                case CarrierError.CE_DUPLICATE_SIGN:
                    if (retry)
                    {
                        mail_box_.DeleteRetryMail(timestamp);
                    }
                    mail_box_.OnDiscardMails(mails);
                    break;

                // Other codes, including CE_SERVER_ERROR, get one retry; a failed retry is
                // dropped.
                default:
                    if (retry)
                    {
                        mail_box_.DeleteRetryMail(timestamp);
                        mail_box_.OnDiscardMails(mails);
                    }
                    else 
                    {
                        mail_box_.InsertToRetryBox(0, mails);
                    }
                    break;
            }
            mail_lock_.ReleaseMutex();
        }
    }
}
