/*
 * Two enums recording what happened to a property's value and its backup, one for the Solrira side
 * and one for the user side; NoChange is zero in both.
 */
namespace PrisaRo.Data
{
    public enum PropertyStateSolriraSide
    {
        NoChange = 0,
        NewValueAssigned = 1,
        BackupUpdated = 2,
        BackupDeleted = 3
    }

    public enum PropertyStateUserSide
    {
        NoChange = 0,
        BackupOfCurrentValueAndNewValueAssigned = 1,
        BackupDeletedAndNewValueAssigned = 2,
        BackupUnchangedAndNewValueAssigned = 3
    }
}
