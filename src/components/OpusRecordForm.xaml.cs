/*
 * Shows a dialog that lists a user's works. Each work is wrapped in an OpusItem, so the list binds
 * to a numbered row with a title, a time, a review-status label and an optional tooltip. The
 * constructor builds the rows from the works collection and sets them as the list's source. It
 * then uses the resulting item count to show either the list with its management hint or the
 * empty-state tip.
 */
using NLog;
using System.Collections.Generic;
using System.Windows;

namespace dalroren.components
{
    public partial class OpusRecordForm : CommonControl.KForm
    {
        private readonly static Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read-only row view over one work. Every display property is computed from the wrapped
        /// work each time the binding reads it, so a row reflects that object's state at read time.
        /// </summary>
        public class OpusItem
        {
            /// <summary>
            /// 辅助字段
            /// </summary>
            public string id { get; set; }

            public string title => opus_.title;

            /// <summary>
            /// Works that are not submitted, under review or rejected show their creation time, and
            /// approved works show their release time. Any other status gives an empty string.
            /// </summary>
            public string time
            {
                get
                {
                    switch (opus_.review_status)
                    {
                        case User.UserOpus.REVIEW_STATUS.NOT_SUBMIT:
                        case User.UserOpus.REVIEW_STATUS.APPROVING:
                        case User.UserOpus.REVIEW_STATUS.NOT_PASS:
                            return opus_.created_time;
                        case User.UserOpus.REVIEW_STATUS.PASS:
                            return opus_.released_time;
                        default:
                            return "";
                    }
                }
            }

            public string status
            {
                get
                {
                    // Not-submitted works and unrecognized statuses both fall through to an empty
                    // label, so those rows show no status text.
                    switch (opus_.review_status)
                    {
                        case User.UserOpus.REVIEW_STATUS.APPROVING:
                            return "审核中";
                        case User.UserOpus.REVIEW_STATUS.PASS:
                            return "已发布";
                        case User.UserOpus.REVIEW_STATUS.NOT_PASS:
                            return "不通过";
                        case User.UserOpus.REVIEW_STATUS.NOT_SUBMIT:
                        default:
                            return "";
                    }
                }
            }

            public string tooltips
            {
                get
                {
                    // Only rejected works get a tooltip, telling the user to edit the sensitive
                    // wording and retry. Null for every other status means no tooltip is shown.
                    if (opus_.review_status == User.UserOpus.REVIEW_STATUS.NOT_PASS)
                    {
                        return "作品或名称简介含敏感词，请修改后重试";
                    }
                    return null;
                }
            }

            public OpusItem(User.UserOpus.Opus opus)
            {
                opus_ = opus;
            }

            private User.UserOpus.Opus opus_ = null;
        }

        public OpusRecordForm(User.UserOpus user_opus)
        {
            InitializeComponent();

            formBack = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 56, 55, 77));

            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            Owner = System.Windows.Application.Current.MainWindow;

            if (user_opus != null)
            {
                List<OpusItem> opus_source = new List<OpusItem>();
                
                {
                    // Numbering starts at 1 and follows the collection order, so three works get
                    // the ids "1", "2" and "3".
                    int index = 1;
                    foreach (var opus in user_opus.opus)
                    {
                        opus_source.Add(new OpusItem(opus) { id = (index++).ToString() });
                    }
                }

                opus_list.ItemsSource = opus_source;
            }

            // When user_opus is null the source is never set, so the count is zero and only the
            // empty-state tip shows; an empty works collection gives the same result.
            var has_opus = opus_list.Items.Count > 0;
            NoOpusTips.Visibility = has_opus? Visibility.Collapsed : Visibility.Visible;
            opus_list.Visibility = has_opus ? Visibility.Visible : Visibility.Collapsed;
            ManageTips.Visibility = has_opus ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
