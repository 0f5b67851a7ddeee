/*
 * A sidebar entry with text, image, group name and a command that runs when the entry is chosen.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Models
{
    public class SidebarContent
    {
        public string Text { get; set; }
        public ImageSource Source { get; set; }
        public string DisabledSource { get; set; }
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }
        public string GroupName { get; set; }
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Creates a new command on each read. It first closes the top modal page without
        /// animation, then runs Command only if CanExecute allows it with CommandParameter.
        /// </summary>
        public ICommand PopAndExecuteCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync(false);
                    if (Command.CanExecute(CommandParameter))
                    {
                        Command.Execute(CommandParameter);
                    }
                });
            }
        }
    }
}
