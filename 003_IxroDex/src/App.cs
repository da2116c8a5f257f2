#pragma warning disable SMS001
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Media;
using Windows.UI.Notifications;
using System.IO.IsolatedStorage;
using System.Net.NetworkInformation;
using Microsoft.Toolkit.Uwp.Notifications;

namespace IxroDex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
    }
}
