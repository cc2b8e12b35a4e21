/*
 * A numeric text box with up and down buttons whose Value is kept as a rounded double and mirrored
 * into the text. Typed characters are filtered against a pattern built from Minimum and Decimal.
 * The text is parsed on change and again on losing focus, and only the focus-loss path clamps
 * Value into Minimum to Maximum and raises ValueChanged. The Value setter always rewrites the text
 * first through MakeText, so every assignment to Value also updates the display.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using dalroren.ViewModel;
namespace dalroren.CommonControl
{
    public partial class KSpinBox : UserControl
    {
        public KSpinBox()
        {
            InitializeComponent();

            // These local values replace the metadata defaults, so Maximum is effectively
            // int.MaxValue, not 100, unless a caller sets it; Decimal is set after Minimum because
            // its setter builds the patterns from the current Minimum.
            Maximum = int.MaxValue;
            Minimum = 0;
            Decimal = 0;
            textbox.Text = "0";
            text_validator_ = new Regex("^\\d+$");
            input_validator_ = new Regex("^\\d*$");
        }

        private Regex text_validator_;

        private Regex input_validator_;

        /// <summary>
        /// Set once the text matches the full pattern; LostFocus parses it into Value and raises
        /// ValueChanged only while it is true.
        /// </summary>
        private bool value_changed_ = false;



        /// <summary>
        /// Uses Minimum when it is positive, otherwise 0, then selects everything so the next
        /// keystroke replaces it.
        /// </summary>
        private void ResetText(TextBox tb)
        {
            tb.Text = 0 < Minimum ? Minimum.ToString() : "0";
            tb.SelectAll();
        }



        private void PreprocessTextInput(object sender, TextCompositionEventArgs e)
        {
            // input_validator_はMinimumプロパティの値によって変わるため、
            // このイベントが呼ばれるたびに毎回構築する。
            // パフォーマンスは気にしない前提。必要に応じて最適化する。

            string pattern = "^";
            if (Minimum < 0)
            {
                pattern = "^-?";
            }
            
            if(Decimal == 0)
            {
                text_validator_ = new Regex(pattern + "\\d+$");
                input_validator_ = new Regex(pattern + "\\d*$");
            }
            else
            {
                text_validator_ = new Regex(pattern + "\\d+\\.\\d{" + Decimal.ToString() + "}$");
                input_validator_ = new Regex(pattern + "\\d*(\\.\\d{0," + Decimal.ToString() + "})?$");
            }
           

            // Builds the text as it would be after this keystroke: the selection is removed first,
            // then the typed text is inserted at the caret. Example: with text 12, the caret
            // between the digits and a typed a, the result is 1a2, which fails and is swallowed.
            TextBox tb = (TextBox)sender;
            string input_fully = tb.Text;

            if (0 < tb.SelectionLength)
            {
                input_fully = input_fully.Remove(tb.SelectionStart, tb.SelectionLength);
            }

            input_fully = input_fully.Insert(tb.CaretIndex, e.Text);

            // Setting Handled stops the character from reaching the TextBox, so rejected input
            // never appears.
            e.Handled = (input_validator_.IsMatch(input_fully) == false);
        }

        private void OnValueTextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = (TextBox)sender;

            if (text_validator_.IsMatch(tb.Text) == false) return;

            if (input_validator_.IsMatch(tb.Text))
            {
                // LostFocusでの処理と被るためelseを使う
                value_changed_ = true;
            }
            else
            {
                try
                {

                    Value = Math.Round(Convert.ToDouble(tb.Text), Decimal);


                }
                catch (OverflowException)
                {
                    // A number too large for double falls back to int.MaxValue, and the setter
                    // rewrites the text to match.
                    Value = int.MaxValue;
                }
                catch (FormatException)
                {
                    // つまり'-'のみが入力されたとき
                    // 制御の中System.FormatExceptionが発生するので
                    // 例外は出力しない
                    return;
                }

                value_changed_ = true;
            }
        }

        private void Increase_Click(object sender, RoutedEventArgs e)
        {
            if (Value < Maximum) {
                // Steps by exactly 1 whatever Decimal is, and only while Value is still below
                // Maximum.
                Value += 1;
            }
        }

        private void Decrease_Click(object sender, RoutedEventArgs e)
        {


            if (Value > Minimum)
            {
                Value -= 1;
            }
        }

        private void MakeText(double value)
        {
            // Only the upper bound is applied to the text; the lower bound is enforced on focus
            // loss.
            if (value > Maximum)
            {
                value = Maximum;
            }
            double rounded = Math.Round(value, Decimal);
            string text = "";
            // With no decimals, the invariant G format prints a whole number, so 42.0 becomes 42.
            // Otherwise F with Decimal digits pads the fraction, so with Decimal 2, 3.1 becomes
            // 3.10, using a dot as the separator.
            if (Decimal == 0){
                text = ((decimal)rounded).ToString("G", CultureInfo.InvariantCulture);
            } else {
                text = rounded.ToString("F" + ((decimal)Decimal).ToString("G"), CultureInfo.InvariantCulture);
            }
            
            // Skipping an unchanged text avoids raising TextChanged again, which would re-enter
            // OnValueTextChanged.
            if (text != this.textbox.Text)
            {
                this.textbox.Text = text;
            }
        }
        
        public double Value
        {
            // Rounds on read as well, so a stored value follows a later change of Decimal.
            get { 
                double value = (double)GetValue(ValueProperty);
                return Math.Round(value, Decimal);
            }
            set {
                MakeText(value);
                double rounded = Math.Round(value, Decimal);
                SetValue(ValueProperty, rounded); 
            }
        }

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(KSpinBox),
                new PropertyMetadata(0.0, new PropertyChangedCallback(OnSomeValuePropertyChanged)));


        private static void OnSomeValuePropertyChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
           
        }


        /// <summary>
        /// 増減する最大値
        /// </summary>
        public int Maximum
        {
            get { return (int)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(int), typeof(KSpinBox),
                new UIPropertyMetadata(100)
               );

        /// <summary>
        /// 増減する最小値
        /// </summary>
        public int Minimum
        {
            get { return (int)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(int), typeof(KSpinBox),
                new UIPropertyMetadata(0)
               );

        /// <summary>
        /// 小数位数
        /// </summary>
        public int Decimal
        {
            get { return (int)GetValue(DecimalProperty); }
            set {
                // Rebuilds both patterns together, allowing a leading minus sign only when Minimum
                // is negative at this moment.
                SetValue(DecimalProperty, value);
                string pattern = "^";
                if (Minimum < 0)
                {
                    pattern = "^-?";
                }
                if (value == 0)
                {
                    text_validator_ = new Regex(pattern + "\\d+$");
                    input_validator_ = new Regex(pattern + "\\d*$");
                }
                else
                {
                    text_validator_ = new Regex(pattern + "\\d+\\.\\d{" + value.ToString() + "}$");
                    input_validator_ = new Regex(pattern + "\\d*(\\.\\d{0," + value.ToString() + "})?$");
                }
            }
        }

        public static readonly DependencyProperty DecimalProperty =
            DependencyProperty.Register("Decimal", typeof(int), typeof(KSpinBox),
                new UIPropertyMetadata(0)
               );


        /// <summary>
        /// Change event
        /// </summary>
        public event RoutedEventHandler ValueChanged
        {
            add { this.AddHandler(ValueChangedEvent, value); }
            remove { this.RemoveHandler(ValueChangedEvent, value); }
        }

        private static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent("ValueChanged",
                RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(KSpinBox));

        private void PreprocessKeyDown(object sender, KeyEventArgs e)
        {
            // The arrow keys step exactly like the buttons, by 1 within the same bound checks.
            if (e.IsDown && e.Key == Key.Up && Value < Maximum)
            {
                Value += 1;
            }
            else if (e.IsDown && e.Key == Key.Down && Value > Minimum)
            {
                Value -= 1;
            }
        }

        private void Textbox_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            // Text that fails the full pattern is replaced by the current Value first, so the
            // parse below reads the restored text.
            if (text_validator_.IsMatch(tb.Text) == false)
            {
                MakeText(Value);
            }
            try
            {
                Value = Math.Round(Convert.ToDouble(tb.Text, CultureInfo.InvariantCulture), Decimal);


            }
            catch (OverflowException)
            {
                Value = int.MaxValue;
            }
            // Clamping happens only here. Example: with Maximum 100 and a typed 250, the setter
            // first shows 100 while storing 250, then this branch stores 100.
            if (Value < Minimum)
            {
                Value = Minimum;
            }
            else if (Value > Maximum)
            {
                Value = Maximum;
            }
            if(value_changed_)
            {
                RaiseEvent(new RoutedEventArgs(KSpinBox.ValueChangedEvent));
            }
        }
    }
}
