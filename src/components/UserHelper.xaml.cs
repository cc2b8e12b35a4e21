/*
 * Multi-page guide control that shows one of nine child pages at a time. Each page raises OnPre,
 * OnNext and OnExit; this control turns those into moves of current_page_ through ShowPage and
 * forwards exits through ExitEvent. ShowPage also tells MainWindow to activate the singer track
 * for later pages or leave edit view for earlier ones, so MainWindow and SingerTrackID should be
 * set before any navigation.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace dalroren.components
{
    /// <summary>
    /// UserHelper.xaml 的交互逻辑
    /// </summary>
    public partial class UserHelper : UserControl
    {
        /// <summary>
        /// Zero-based index of the visible page, 0 to 8, matching page1 to page9.
        /// </summary>
        private int current_page_ = 0;
        public MainWindow MainWindow { get; set; }
        public string SingerTrackID { get; set; }
        public EventHandler ExitEvent;

        public UserHelper()
        {
            this.DataContext = this;
            InitializeComponent();

            // page1 gets no OnPre and page9 no OnNext, as the first and last pages.
            page1.OnNext += OnNext;
            page1.OnExit += OnExit;

            page2.OnPre += OnPre;
            page2.OnNext += OnNext;
            page2.OnExit += OnExit;

            page3.OnPre += OnPre;
            page3.OnNext += OnNext;
            page3.OnExit += OnExit;

            page4.OnPre += OnPre;
            page4.OnNext += OnNext;
            page4.OnExit += OnExit;

            page5.OnPre += OnPre;
            page5.OnNext += OnNext;
            page5.OnExit += OnExit;

            page6.OnPre += OnPre;
            page6.OnNext += OnNext;
            page6.OnExit += OnExit;

            page7.OnPre += OnPre;
            page7.OnNext += OnNext;
            page7.OnExit += OnExit;

            page8.OnPre += OnPre;
            page8.OnNext += OnNext;
            page8.OnExit += OnExit;

            page9.OnPre += OnPre;
            page9.OnExit += OnExit;


            // Since current_page_ already starts at 0, this call returns at the first check and
            // touches neither MainWindow nor any page visibility.
            ShowPage(0);
        }

        public void ShowPage(int page)
        {
            // Ignores the current page and anything outside 0 to 8, so Pre on the first page and
            // Next on the last do nothing.
            if (page == current_page_ || page < 0 || page >= 9)
                return;
            // Index 5 and up (page6 to page9) activates the singer track; for example Next from
            // index 4 calls ChangedActivedSinger, then shows page6. Lower indexes leave edit view.
            // MainWindow is called before the visibility update.
            if (page >= 5)
            {
                this.MainWindow.ChangedActivedSinger(null, SingerTrackID);
            }
            else
            {
                this.MainWindow.ExitEditView();
            }
            current_page_ = page;
            page1.Visibility = current_page_ == 0 ? Visibility.Visible : Visibility.Hidden;
            page2.Visibility = current_page_ == 1 ? Visibility.Visible : Visibility.Hidden;
            page3.Visibility = current_page_ == 2 ? Visibility.Visible : Visibility.Hidden;
            page4.Visibility = current_page_ == 3 ? Visibility.Visible : Visibility.Hidden;
            page5.Visibility = current_page_ == 4 ? Visibility.Visible : Visibility.Hidden;
            page6.Visibility = current_page_ == 5 ? Visibility.Visible : Visibility.Hidden;
            page7.Visibility = current_page_ == 6 ? Visibility.Visible : Visibility.Hidden;
            page8.Visibility = current_page_ == 7 ? Visibility.Visible : Visibility.Hidden;
            page9.Visibility = current_page_ == 8 ? Visibility.Visible : Visibility.Hidden;
        }

        private void OnPre(object sender, EventArgs e)
        {
            ShowPage(current_page_ - 1);
        }

        private void OnNext(object sender, EventArgs e)
        {
            ShowPage(current_page_ + 1);
        }

        /// <summary>
        /// Passes the clicked page's sender and arguments straight to the owner's handler.
        /// </summary>
        private void OnExit(object sender, EventArgs e)
        {
            if (ExitEvent != null)
                ExitEvent(sender, e);
        }
    }
}
