using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace J1939DatalinkDiagnosticTool.UserControls
{
    /// <summary>
    /// Interaction logic for BusyIndicator.xaml
    /// </summary>
    public partial class BusyIndicator : UserControl
    {
        /// <summary>
        /// Identifies the max text width dependency property.
        /// </summary>
        public static readonly DependencyProperty MaxTextWidthProperty =
            DependencyProperty.Register("MaxTextWidth", typeof(int), typeof(BusyIndicator),
            new PropertyMetadata(MaxTextWidthChanged));

        /// <summary>
        /// Identifies the text dependency property.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(BusyIndicator),
            new PropertyMetadata(ItemChanged));

        /// <summary>
        /// Identifies the orientation dependency property.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(Orientation), typeof(BusyIndicator),
            new PropertyMetadata(ItemChanged));

        /// <summary>
        /// Identifies the show animation dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowAnimationProperty =
            DependencyProperty.Register("ShowAnimation", typeof(bool), typeof(BusyIndicator), new PropertyMetadata(ShowAnimationItemChanged));


        /// <summary>
        /// Identifies the show text dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowTextProperty =
            DependencyProperty.Register("ShowText", typeof(bool), typeof(BusyIndicator),
            new PropertyMetadata(ItemChanged));

        /// <summary>
        /// Identifies the show animation and text dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowAnimationAndTextProperty =
            DependencyProperty.Register("ShowAnimationAndText", typeof(bool), typeof(BusyIndicator), new PropertyMetadata(ShowAnimationAndTextItemChanged));







        /// <summary>
        /// Gets or sets a value indicating whether or not animation is shown.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [show animation]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowAnimation
        {
            get { return (bool)GetValue(ShowAnimationProperty); }
            set { SetValue(ShowAnimationProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not text is shown.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [show text]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowText
        {
            get { return (bool)GetValue(ShowTextProperty); }
            set { SetValue(ShowTextProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not both text and animation is shown.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [show animation and text]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowAnimationAndText
        {
            // This value is computed from the two properties, not read from
            // ShowAnimationAndTextProperty. It is true only while both are true.
            get { return ShowAnimation && ShowText; }
            set
            {
                // Setting this CLR property writes ShowAnimation and ShowText, but leaves
                // ShowAnimationAndTextProperty unchanged. Bindings bypass this setter and arrive
                // through the change callback instead.
                ShowAnimation = value;
                ShowText = value;
            }
        }

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        /// <value>The text.</value>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Gets or sets the maximum width of the text.
        /// </summary>
        /// <value>The maximum width of the text.</value>
        public int MaxTextWidth
        {
            get { return (int)GetValue(MaxTextWidthProperty); }
            set { SetValue(MaxTextWidthProperty, value); }
        }

        /// <summary>
        /// Gets or sets the orientation.
        /// </summary>
        /// <value>The orientation.</value>
        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BusyIndicator"/> class.
        /// </summary>
        public BusyIndicator()
        {
            this.InitializeComponent();
            // Only the grid gets the control as its data context, so the XAML bindings to Text and
            // Orientation resolve here while the control's own DataContext stays free for
            // consumers.
            LayoutGrid.DataContext = this;

            // Hidden matches the false default of ShowAnimation. Unlike Collapsed, it keeps the
            // image's layout space.
            this.PinwheelImage.Visibility = Visibility.Hidden;
        }





        /// <summary>
        /// Called when one of our dependency properties changes.
        /// </summary>
        /// <param name="d">The dependency object.</param>
        /// <param name="e">The property that changed.</param>
        private static void ItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Called when the show animation property changes.
        /// </summary>
        /// <param name="d">The dependency object.</param>
        /// <param name="e">The property that changed.</param>
        private static void ShowAnimationItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is static, so the instance comes from d and the image is found by name
            // in the control's namescope.
            Image pinwheel = (d as BusyIndicator).FindName("PinwheelImage") as Image;
            if ((bool?)e.NewValue == true)
            {
                pinwheel.Visibility = Visibility.Visible;
            }
            else
            {
                pinwheel.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Called when the ShowAnimationAndText property changes.
        /// </summary>
        /// <param name="d">The dependency object.</param>
        /// <param name="e">The property that changed.</param>
        private static void ShowAnimationAndTextItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BusyIndicator b = d as BusyIndicator;
            // The new value is forwarded to the CLR setter, so a binding on ShowAnimationAndText
            // drives both ShowAnimation and ShowText.
            if ((bool?)e.NewValue == true)
            {
                b.ShowAnimationAndText = true;
            }
            else
            {
                b.ShowAnimationAndText = false;
            }
        }

        /// <summary>
        /// Called when max text width property changes.
        /// </summary>
        /// <param name="d">The dependency object.</param>
        /// <param name="e">The property that changed.</param>
        private static void MaxTextWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBlock text = (d as BusyIndicator).FindName("StatusTextBlock") as TextBlock;
            // The property defaults to 0 and the callback does not run for the default, so
            // MaxWidth keeps its own default until a value is set.
            int maxWidth = (int)e.NewValue;
            text.MaxWidth = maxWidth;
        }
    }
}
