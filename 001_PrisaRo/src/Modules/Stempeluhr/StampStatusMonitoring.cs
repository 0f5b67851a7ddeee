/*
 * Runs a background loop that refreshes the time-clock state once a minute. Each tick updates the
 * possible nodes of an open Stempeluhr view model, refreshes the removable Zeitmeldung entries in
 * the database and the current StampStatus, and uploads time reports when a connection exists.
 * StartMonitoring launches the loop on a thread-pool task and returns at once. The static
 * IsMonitoringTimerStarted flag stops a second call from starting a second loop, and the loop
 * clears that flag itself when the Stempeluhr feature is switched off. The numbered console lines
 * only trace which thread each step runs on.
 */
using System;
using System.Threading.Tasks;
using System.Timers;

using Xamarin.Forms;

using PrisaRo.Data;
using PrisaRo.Data.Database;
using PrisaRo.Data.RestClient;
using PrisaRo.Models;
using PrisaRo.Overlays;

namespace PrisaRo.Modules.Stempeluhr
{
    public static class StampStatusMonitoring
    {
        static private bool IsMonitoringTimerStarted { get; set; } = false;

        static public void StartMonitoring()
        {
            // While a loop is running, repeated calls return here.
            if (IsMonitoringTimerStarted)
                return;

            if (!Feature.Stempeluhr)
                return;

            IsMonitoringTimerStarted = true;

            System.Console.WriteLine("Thread 1: " + System.Threading.Thread.CurrentThread.ManagedThreadId);

            // The task is not awaited, so the caller is not blocked and "Thread 6" can print
            // before the loop has begun.
            Task.Run(async () => 
            {
                System.Console.WriteLine("Thread 2: " + System.Threading.Thread.CurrentThread.ManagedThreadId);

                await MonitorStampStatus2();

                System.Console.WriteLine("Thread 5: " + System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
            );

            System.Console.WriteLine("Thread 6: " + System.Threading.Thread.CurrentThread.ManagedThreadId);
        }

        static private async Task MonitorStampStatus2()
        {
            System.Console.WriteLine("Thread 3: " + System.Threading.Thread.CurrentThread.ManagedThreadId);

            while (true)
            {
                if (!Feature.Stempeluhr)
                {
                    // Clearing the flag before leaving lets a later StartMonitoring call start a
                    // fresh loop once the feature is on again.
                    IsMonitoringTimerStarted = false;
                    return;
                }

                var nowDateTime = DateTime.Now;

                // The loop wakes one second after the minute boundary returned by Tools.RoundUp.
                // For example, at 10:15:30.5, if RoundUp gives 10:16:00, the delay is 30,500 ms
                // and the work runs at 10:16:01.
                var nextTimeTick = Tools.RoundUp(nowDateTime, TimeSpan.FromMinutes(1)) + TimeSpan.FromSeconds(1);

                System.Console.WriteLine("Thread 4: " + System.Threading.Thread.CurrentThread.ManagedThreadId);

                await Task.Delay((int)(nextTimeTick - nowDateTime).TotalMilliseconds);

                // An exception from one tick is logged and the loop carries on with the next
                // minute.
                try
                {
                // This is null when neither a Stempeluhr popup nor a Stempeluhr page is open, and
                // the node update is then skipped.
                var stempeluhrVM = GetPushedStempeluhrViewModel();

                if (stempeluhrVM != null)
					stempeluhrVM.UpdatePossibleNodes();
				Zeitmeldung.UpdateUserRemovableInDb();
                StampStatus.Current.UpdateStatus();

                if (Xamarin.Forms.DependencyService.Get<ConnectionStatus>().IsConnected())
                {
                    // Stempelungen am Server aktualisieren
                    await AttendanceRecorder.CurrentUser.UploadTimeReports();
                }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("StampStatusMonitoring: " + ex);
                }

            }

        }

        /// <summary>
        /// Does the same per-minute work as the loop, but each tick schedules the next one by
        /// calling itself at the end of a new Task.Run. The chain stops on the first call that
        /// finds the feature switched off.
        /// </summary>
        static private void MonitorStampStatus()
        {
			if (!Feature.Stempeluhr)
			{
				IsMonitoringTimerStarted = false;
				return;
			}

			IsMonitoringTimerStarted = true;

            Task.Run(async () =>
            {
                var nowDateTime = DateTime.Now;
                var nextTimeTick = Tools.RoundUp(nowDateTime, TimeSpan.FromMinutes(1)) + TimeSpan.FromSeconds(1);

                await Task.Delay((int)(nextTimeTick - nowDateTime).TotalMilliseconds);

                var stempeluhrVM = GetPushedStempeluhrViewModel();

                if (stempeluhrVM != null)
                    stempeluhrVM.UpdatePossibleNodes();

                Zeitmeldung.UpdateUserRemovableInDb();
                StampStatus.Current.UpdateStatus();

                if (Xamarin.Forms.DependencyService.Get<ConnectionStatus>().IsConnected())
                {
                    // Stempelungen am Server aktualisieren
                    await AttendanceRecorder.CurrentUser.UploadTimeReports();
                }

                MonitorStampStatus();
            });
        }

        /// <summary>
        /// Gets the event time view model that is pushed on the navigation stack
        /// </summary>
        /// <returns>The pushed event time view model.</returns>
        static private StempeluhrViewModel GetPushedStempeluhrViewModel()
        {
            // Modal pages are searched first, from the top of the stack down, so an open
            // StempeluhrPopup takes precedence over a StempeluhrPage on the navigation stack.
            var modalPages = Application.Current.MainPage.Navigation.ModalStack;
            for (int i = (modalPages.Count - 1); i >= 0; i--)
            {
                if (modalPages[i] is StempeluhrPopup)
                {
                    var stempeluhrPopup = (StempeluhrPopup)modalPages[i];
                    return stempeluhrPopup.ViewModel;
                }
            }

            var pushedPages = Application.Current.MainPage.Navigation.NavigationStack;
            for (int i = (pushedPages.Count - 1); i >= 0; i--)
            {
                if (pushedPages[i] is StempeluhrPage)
                {
                    var stempeluhrPage = (StempeluhrPage)pushedPages[i];
                    return stempeluhrPage.ViewModel;
                }
            }

            return null;
        }
    }
}
