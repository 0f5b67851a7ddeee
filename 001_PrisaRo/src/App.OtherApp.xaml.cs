/*
 * Starts the application by loading the markup-defined parts of the app object and then installing
 * a shell as the root page the user sees.
 */
using MsgReader.Exceptions;
using MsgReader.Outlook;

using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

using System.Net.Http;
using System.Diagnostics.CodeAnalysis;

using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;

using Microsoft.Extensions.DependencyInjection;

using EvviMex.DataForms;
using LabelMobile.Databases;
using PrisaRo.Controls;
using DataLayer.Extensions;
using LabelMobile.Attributes;
using LabelMobile.CloudInterface;
using LabelMobile.DataStructures;
using DataLayer.ViewModels.Settings;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Xamarin.Essentials;

using FFImageLoading;
using ZXing.Net.Mobile.Forms;

using static PrisaRo.Databases.DataAccessLayer;

namespace PrisaRo
{
    /// <summary>
    /// Hauptelement der Applikation.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Xamarin.Forms.Application
    {
        /// <summary>
        /// Hauptelement der Applikation
        /// </summary>
        public App()
        {
            // Runs first so that whatever the paired XAML file declares already exists when the
            // shell page below is created.
            InitializeComponent();

            // Assigning MainPage makes AppShell the root page, replacing any page shown before.
            MainPage = new AppShell();
        }
    }
}
