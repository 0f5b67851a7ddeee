/*
 * Receives the selected team as a list of Personal.
 */
using PrisaRo.Data;
using System.Collections.Generic;

namespace PrisaRo.Modules.TeamSelection
{
    public interface ITeamSelectionDelegate
    {
        void TeamSelected(List<Personal> team);
    }
}
