/*
 * A Slider that exposes two commands that step its Value up or down by a tenth of the range,
 * clamped to the bounds. They are meant for step buttons whose visibility comes from IsShowButton.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using dalroren.ViewModel;

namespace dalroren.CommonControl
{
    public class KSlider: Slider
    {
        public KSlider()
        {
            // The commands are created per instance because each works on this slider's own Value,
            // Minimum and Maximum.
            ZoomIn = new RelayCommand(ZoomIn_Executed, ZoomIn_CanExecute);
            ZoomOut = new RelayCommand(ZoomOut_Executed, ZoomOut_CanExecute);
        }

        public static readonly DependencyProperty IsShowButtonProperty =
            DependencyProperty.Register("IsShowButton", typeof (Visibility), typeof (KSlider), new PropertyMetadata(Visibility.Collapsed));

        /// <summary>
        /// The command properties have private setters, so only the constructor assigns them and
        /// outside code can only bind to them.
        /// </summary>
        public static readonly DependencyProperty ZoomInProperty = DependencyProperty.Register("ZoomIn", typeof(ICommand), typeof(KSlider), new PropertyMetadata());
        public static readonly DependencyProperty ZoomOutProperty = DependencyProperty.Register("ZoomOut", typeof(ICommand), typeof(KSlider), new PropertyMetadata());

        /// <summary>
        /// 是否显示增减按钮
        /// </summary>
        public Visibility IsShowButton
        {
            get { return (Visibility)GetValue(IsShowButtonProperty); }
            set { SetValue(IsShowButtonProperty, value); }
        }

        /// <summary>
        /// 增加数值命令
        /// </summary>
        public ICommand ZoomIn
        {
            get { return (ICommand)GetValue(ZoomInProperty); }
            private set { SetValue(ZoomInProperty, value); }
        }

        /// <summary>
        /// 减少数值命令
        /// </summary>
        public ICommand ZoomOut
        {
            get { return (ICommand)GetValue(ZoomOutProperty); }
            private set { SetValue(ZoomOutProperty, value); }
        }

        private bool ZoomIn_CanExecute(object sender)
        {
            return Value < Maximum;
        }

        private void ZoomIn_Executed(object sender)
        {
            // Example: with Minimum 0, Maximum 50 and Value 47 the step is 5, giving 52, which is
            // clamped to 50; when Minimum equals Maximum the step is 0.
            double value = Value + (Maximum - Minimum) / 10;
            if (value > Maximum)
            {
                value = Maximum;
            }
            Value = value;
        }

        private bool ZoomOut_CanExecute(object sender)
        {
            return Value > Minimum;
        }

        private void ZoomOut_Executed(object sender)
        {
            // Mirrors the increase step: with a range of 0 to 50 and Value 3, 3 - 5 = -2 is
            // clamped to 0.
            double value = Value - (Maximum - Minimum) / 10;
            if (value < Minimum)
            {
                value = Minimum;
            }
            Value = value;
        }
    }
}
