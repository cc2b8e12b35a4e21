/*
 * Holds CarrierPigeon's mails: new mails in arrival order, and batches kept for retry under the
 * timestamp they were first sent with. A mail sits in at most one place: putting it into a retry
 * batch takes it out of any other, and discarding it removes it everywhere. TakeOut alternates
 * between a retry batch and new mails when both wait. Mails older than a day are obsolete.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dalroren.Statistics
{
    public class MailBox
    {
        private const long obsolete_seconds_ = 24 * 3600;

        private int appid_;
        private string app_key_;
        private readonly List<Mail> inbox_ = new List<Mail>();
        private readonly SortedDictionary<long, List<Mail>> retry_box_ = new SortedDictionary<long, List<Mail>>();
        private bool retry_turn_ = true;

        public void Initialize(int appid, string app_key)
        {
            appid_ = appid;
            app_key_ = app_key;
        }

        public void Receive(ref Mail mail)
        {
            inbox_.Add(mail);
        }

        /// <summary>
        /// New mails are taken out of the box; a retry batch stays in it until it is answered, and
        /// comes back with its own timestamp and retry set.
        /// </summary>
        public List<Mail> TakeOut(ref long timestamp, ref bool retry, int limit)
        {
            bool take_retry = retry_box_.Count > 0 && (retry_turn_ || inbox_.Count == 0);
            retry_turn_ = !take_retry;
            if (take_retry)
            {
                var batch = retry_box_.First();
                timestamp = batch.Key;
                retry = true;
                return batch.Value.Take(limit).ToList();
            }

            retry = false;
            List<Mail> mails = inbox_.Take(limit).ToList();
            inbox_.RemoveRange(0, mails.Count);
            return mails;
        }

        public void DeleteRetryMail(long timestamp)
        {
            retry_box_.Remove(timestamp);
        }

        public void OnDiscardMails(List<Mail> mails)
        {
            inbox_.RemoveAll(mails.Contains);
            RemoveFromRetryBox(mails);
        }

        public void ReplaceRetryBox(long timestamp, List<Mail> mails)
        {
            RemoveFromRetryBox(mails);
            retry_box_[timestamp] = new List<Mail>(mails);
        }

        public void InsertToRetryBox(long timestamp, List<Mail> mails)
        {
            RemoveFromRetryBox(mails);
            if (!retry_box_.TryGetValue(timestamp, out List<Mail> batch))
            {
                batch = new List<Mail>();
                retry_box_[timestamp] = batch;
            }
            batch.AddRange(mails);
        }

        public void CleanObsoleteMails()
        {
            long oldest = Base.Time.GetClientTime() - obsolete_seconds_;
            inbox_.RemoveAll(m => m.Time < oldest);
            RemoveFromRetryBox(retry_box_.Values.SelectMany(b => b).Where(m => m.Time < oldest).ToList());
        }

        private void RemoveFromRetryBox(List<Mail> mails)
        {
            foreach (long key in retry_box_.Keys.ToList())
            {
                retry_box_[key].RemoveAll(mails.Contains);
                if (retry_box_[key].Count == 0)
                {
                    retry_box_.Remove(key);
                }
            }
        }
    }
}
