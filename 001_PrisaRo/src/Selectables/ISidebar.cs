/*
 * Sidebar configuration: visibility queries for the home button, stamp button and KI chat, a
 * settable home action, a message object and extra content groups.
 */
using PrisaRo.Models;
using System;
using System.Collections.Generic;

namespace PrisaRo.Selectables
{
    public interface ISidebar
    {
        bool IsHomebuttonVisible();
        Action HomebuttonAction { get; set; }
        bool IsStampButtonVisible();
        Object GetNachrichtObjekt();
        bool IsKIChatVisible();
        List<SidebarContentGroup> GetAdditionalSidebarContent();
    }
}
