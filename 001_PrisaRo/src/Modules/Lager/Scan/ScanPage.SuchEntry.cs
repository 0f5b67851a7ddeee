/*
 * Pressing return in the search entry runs the bound view model's search command, but only when
 * that command reports it can execute.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Mobile;

namespace PrisaRo.Modules.Lager.Scan
{
    public partial class ScanPage : ModulePage
    {
        public ScanPage()
        {
            InitializeComponent();
            // This subscribes after InitializeComponent, because suchEntry is created there.
            suchEntry.entry.Completed += SuchEntry_Completed;
        }

        private void SuchEntry_Completed(object sender, EventArgs e)
        {
            // The as-cast yields null when the binding context is not a ScanViewModel, and the
            // check below then skips the search.
            var vm = this.BindingContext as ScanViewModel;

            if (vm!=null && vm.SearchCommand.CanExecute(null))
                vm.SearchCommand?.Execute(null);
        }
    }
}
