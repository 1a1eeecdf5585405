/*
 * Lets XAML set HTML text or a Uri on a WPF WebBrowser through two attached properties. Each
 * property has a change callback that navigates the browser when a value arrives and collapses it
 * when the value is cleared, so an empty binding hides the control instead of leaving the old page
 * on screen. The getters and setters only read and write the dependency property; all navigation
 * happens in the callbacks.
 */
using System.Windows;
using System.Windows.Controls;

namespace J1939DatalinkDiagnosticTool.Helper
{
    public class BrowserBehavior
    {
        /// <summary>
        /// WPF calls the change callback only when the stored value actually changes, so setting
        /// the same HTML twice does not reload the page.
        /// </summary>
        public static readonly DependencyProperty HtmlProperty = DependencyProperty.RegisterAttached("Html", typeof(string), typeof(BrowserBehavior),
            new FrameworkPropertyMetadata(OnHtmlChanged));

        [AttachedPropertyBrowsableForType(typeof(WebBrowser))]
        public static string GetHtml(WebBrowser browser)
        {
            return (string)browser.GetValue(HtmlProperty);
        }

        public static void SetHtml(WebBrowser browser, string value)
        {
            browser.SetValue(HtmlProperty, value);
        }

        /// <summary>
        /// Targets that are not a WebBrowser are ignored. A non-empty string is rendered and the
        /// browser is shown. Null or empty navigates to a page holding only a non-breaking space,
        /// which replaces the previous content, and then collapses the control.
        /// </summary>
        private static void OnHtmlChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            WebBrowser browser = dependencyObject as WebBrowser;
            if (browser != null)
            {
                string newValue = e.NewValue as string;
                if (!string.IsNullOrEmpty(newValue))
                {
                    browser.NavigateToString(newValue);
                    browser.Visibility = Visibility.Visible;
                }
                else if (string.IsNullOrEmpty(newValue))
                {
                    browser.NavigateToString("&nbsp;");
                    browser.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Registered as System.Uri, as its get and set accessors are; a null Uri collapses the
        /// browser.
        /// </summary>
        public static readonly DependencyProperty UriProperty = DependencyProperty.RegisterAttached("Uri", typeof(System.Uri), typeof(BrowserBehavior),
            new FrameworkPropertyMetadata(OnUriChanged));

        [AttachedPropertyBrowsableForType(typeof(WebBrowser))]
        public static System.Uri GetUri(WebBrowser browser)
        {
            return (System.Uri)browser.GetValue(UriProperty);
        }

        public static void SetUri(WebBrowser browser, System.Uri value)
        {
            browser.SetValue(UriProperty, value);
        }

        /// <summary>
        /// Follows the same pattern as the HTML callback: a Uri is navigated to and the browser is
        /// shown, while null blanks the browser and collapses it.
        /// </summary>
        private static void OnUriChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            WebBrowser browser = dependencyObject as WebBrowser;
            if (browser != null)
            {
                System.Uri newValue = e.NewValue as System.Uri;

                if (newValue != null)
                {
                    browser.Navigate(newValue);
                    browser.Visibility = Visibility.Visible;
                }
                else
                {
                    browser.NavigateToString("&nbsp;");
                    browser.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}
