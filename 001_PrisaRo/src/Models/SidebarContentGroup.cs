/*
 * A list of sidebar entries under a shared title, which the constructor sets.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace PrisaRo.Models
{
    public class SidebarContentGroup : List<SidebarContent>
    {
        public string Title { get; set; }

        public SidebarContentGroup(string title) : base()
        {
            Title = title;
        }
    }
}
