/*
 * Page that holds the shared web view in a dark stack, padded at the top by the status bar height,
 * and hides the navigation bar and back button each time it appears.
 */
using Xamarin.Forms;

namespace PelsaRix
{
    public class MainPage : ContentPage
    {
        protected override void OnAppearing()
        {
            base.OnAppearing();
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
        }

        public MainPage(PelsaRixWebView webView, IScreenMetrics screenMetrics)
        {
            var stack = new StackLayout
            {
                Padding = new Thickness(0, screenMetrics.StatusBarHeight(), 0, 0),
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("303030")
            };

            stack.Children.Add(webView);

            Content = stack;
        }
    }
}
