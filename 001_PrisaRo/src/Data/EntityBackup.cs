using PrisaRo.Interfaces;
using PrisaRo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace PrisaRo.Data
{
    /// <summary>
    /// Entität zur Speicherung von weg am Label geänderten Cols
    /// Vor Ort gespeicherter Eintrag wird so zB beim Abgleich von Aufträgen wieder auf die Labeleigenschaft gesetzt
    /// Dadurch werden Änderungen des Mobile nicht überschrieben
    /// </summary>
    public class EntityBackup
    {
        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public string Typename { get; set; }

        /// <summary>
        /// Key=Propertyname des Labelobjekts Value=Json Value des Propertywertes
        /// Wenn Labelwert geändert wurde, so ist Wert in diesem Backup altern Labelwert
        /// Ist Wert nicht definiert, so wird kein Backup erstellt (wäre der letzte Wert) 
        /// Bsp.: Am Solrira wird "Wirkort" von "null" auf "GW-LK" geändert --> kein Backup, wäre auch der Wert überwirkort
        /// Bsp.: Am Solrira wird "Betriebsart" von "1" auf "2" geändert  und mobil davor auf "3" geändert --> Backup damit bei mobilem Abgleich darauf geachtet wird der von der Firma gewünschte Wert "2" beibehalten wird
        /// </summary>
        [NotMapped]
        private JObject _ChangedProperties;

        [NotMapped]
        public ILabelObject LabelObject { get; private set; }

        public string JsonChangedProperties { get; set; }
        [NotMapped]
        public JObject ChangedProperties {
            get
            {
                // Parsed once and cached. Edits made through the getter change only this cache, so
                // every save below re-serializes into JsonChangedProperties before SaveChanges.
                if (_ChangedProperties == null)
                {
                    if (string.IsNullOrEmpty(JsonChangedProperties))
                    {
                        _ChangedProperties = new JObject();
                    } else
                    {
                        // JSON that is not an object, such as an array or a literal, yields an
                        // empty set of changes instead of an error.
                        if (JsonConvert.DeserializeObject(JsonChangedProperties) is JObject result)
                            _ChangedProperties = result;
                        else
                            _ChangedProperties = new JObject();
                    }
                }
                return _ChangedProperties;
            }
            set
            {
                _ChangedProperties = value;
                // The setter keeps the persisted JSON column in step with the cache.
                JsonChangedProperties = JsonConvert.SerializeObject(_ChangedProperties);
            }
        }

        [NotMapped]
        public bool IsEmpty => ChangedProperties.Count == 0;

        public static List<EntityBackup> GetCustomerOrderBackupsFromDb()
        {
            using (var db = new SqliteDB())
            {
                //Die EntityBackup-Einträge der gl. Objektart holen
                List<EntityBackup> backups = db.EntityBackups.Where(b => b.Typename == "KDAuftr").ToList();
                // Iterates backwards because orphaned entries are removed from the list during the
                // loop.
                for (int i = backups.Count-1; i >= 0; i--)
                {
                    EntityBackup backup = backups[i];
                    KDAuftr order = KDAuftrProperties.GetFromDb(backup.LabelId);
                    // The referenced order no longer exists, so the backup is deleted from the
                    // database and dropped from the result.
                    if (order == null)
                    {
                        //Referenziertes Objekt nicht vorhanden --> Backup löschen
                        backup.DeleteFromDb();
                        backups.Remove(backup);
                    }
                    else
                    {
                        backup.LabelObject = order;
                    }
                }
                return backups;
            }
        }

        public static EntityBackup GetEntityBackupByLabelObject(ILabelObject labelObject)
        {
            // Typename is the runtime class name, so a backup matches only objects of the same
            // concrete type. "KDAuftr" above relies on this.
            string typename = labelObject.GetType().Name;
            using (var db = new SqliteDB())
            {
                EntityBackup output = db.EntityBackups.FirstOrDefault(b => b.Typename == typename && b.LabelId == labelObject.LabelId);
                if (output == null)
                    return null;
                // LabelObject is not stored and must be reattached after every load.
                output.LabelObject = labelObject;
                return output;
            }
        }

        /// <summary>
        /// The new backup has Id 0 and is not written until the first change that saves it.
        /// </summary>
        public static EntityBackup CreateEntityBackupByLabelObject(ILabelObject labelObject)
        {
            return new EntityBackup
            {
                LabelId = labelObject.LabelId,
                Typename = labelObject.GetType().Name,
                LabelObject = labelObject
            };
        }

        public static EntityBackup GetOrCreateEntityBackupByLabelObject(ILabelObject labelObject)
        {
            EntityBackup output = GetEntityBackupByLabelObject(labelObject);
            if (output != null)
                return output;

            return CreateEntityBackupByLabelObject(labelObject);
        }

        public PropertyStateUserSide ChangePropertyUserSide(string propertyname, object newValue)
        {
            var propertyInfo = LabelObject.GetType().GetProperty(propertyname);
            if (propertyInfo == null)
            {
                throw new ArgumentException($"Durch eine Änderung des Benutzers wurde versucht eine Eigenschaft '{propertyname}' an '{LabelObject.GetType().Name}' zu ändern. Diese existiert jedoch nicht.");
            }

            //Wenn Wert ident, so Methode beenden
            var currentValue = propertyInfo.GetValue(LabelObject);
            // Null-safe equality. Setting the same value leaves the object and the backup
            // untouched.
            if(currentValue != null ? currentValue.Equals(newValue) : newValue == null)
            {
                return PropertyStateUserSide.NoChange;
            }

            //Labelobjekt Wert setzen
            propertyInfo.SetValue(LabelObject, newValue);

            //Wenn noch nicht in ChangedProperties Liste, so aktuellen LabelObject Wert übernehmen (Backup Wert falls User wieder zurückändert)
            if (!ChangedProperties.ContainsKey(propertyname))
            {
                var jobject = ChangedProperties;
                // Stores the value from before the user's change. Example: Betriebsart is 1 and
                // the user sets 3, so the backup holds {"Betriebsart":1}.
                jobject[propertyname] = currentValue is null ? JValue.CreateNull() : JToken.FromObject(currentValue);

                // Each save uses a fresh context. Attach is needed because the entity came from a
                // disposed one. With Id 0 it is inserted, otherwise updated.
                using var db = new SqliteDB();
                db.Attach(this);
                JsonChangedProperties = JsonConvert.SerializeObject(ChangedProperties);
                db.SaveChanges();

                return PropertyStateUserSide.BackupOfCurrentValueAndNewValueAssigned;
            }

            //Wenn in ChangedProperties Liste, so einen noch ungespeicherten JProperty Wert ermitteln
            var backupValue = ChangedProperties[propertyname];


            // Wenn zurück auf altern Wert geändert wurde, so Backup löschen
            if (JToken.DeepEquals(newValue == null ? JValue.CreateNull() : JToken.FromObject(newValue), backupValue))
            {
                ChangedProperties.Remove(propertyname);

                using var db = new SqliteDB();
                db.Attach(this);
                JsonChangedProperties = JsonConvert.SerializeObject(ChangedProperties);
                db.SaveChanges();

                return PropertyStateUserSide.BackupDeletedAndNewValueAssigned;
            }

            // Wenn noch nicht zurück auf alten Wert geändert wurde, so Backup unverändert lassen
            return PropertyStateUserSide.BackupUnchangedAndNewValueAssigned;
        }

        /// <summary>
        /// Änderung einer Label-Objekt-Eigenschaft durch Solrira
        /// (Änderungen von User am Solrira werden in diese Methode userseitig umgelenkt)
        /// <para>Wert wird gesetzt, Backup wird nachgezogen bzw. gelöscht</para>
        /// </summary>
        public PropertyStateSolriraSide ChangePropertySolriraSide(string propertyname, object solriraValue)
        {
            var propertyInfo = LabelObject.GetType().GetProperty(propertyname);
            if (propertyInfo == null)
            {
                throw new ArgumentException($"Durch eine Änderung im Solrira wurde versucht eine Eigenschaft '{propertyname}' an '{LabelObject.GetType().Name}' zu ändern. Diese existiert jedoch nicht.");
            }

            // Wenn noch nicht in ChangedProperties Liste, so neuen Wert übernehmen ohne Backup nachzuziehen
            if (!ChangedProperties.ContainsKey(propertyname))
            {
                // There is no user change for this property, so the Solrira value is applied
                // directly.
                propertyInfo.SetValue(LabelObject, solriraValue, null);
                return PropertyStateSolriraSide.NewValueAssigned;
            }

            //Wenn ident, so Backup löschen
            var currentValue = propertyInfo.GetValue(LabelObject);
            // Solrira now agrees with the current value, so no divergence remains and the entry is
            // dropped. The property needs no set.
            if(currentValue != null ? currentValue.Equals(solriraValue) : solriraValue == null)
            {
                ChangedProperties.Remove(propertyname);

                using var db = new SqliteDB();
                db.Attach(this);
                JsonChangedProperties = JsonConvert.SerializeObject(ChangedProperties);
                db.SaveChanges();

                return PropertyStateSolriraSide.BackupDeleted;
            }

            //Wenn in ChangedProperties Liste, so einen noch ungespeicherten JProperty Wert ermitteln
            var backupValue = ChangedProperties[propertyname];

            //Wenn bisherigen Wert im Backup ident ist, so Methode beenden (da bisherigen Wert nicht überschreiben)
            if (JToken.DeepEquals(solriraValue == null ? JValue.CreateNull() : JToken.FromObject(solriraValue), backupValue))
            {
                return PropertyStateSolriraSide.NoChange;
            }

            //Wenn nicht ident, so Backup updaten
            var jobject = ChangedProperties;
            // Solrira changed a property the user also changed. Only the backup takes the new
            // value. Example: backup 1, object 3, Solrira 2 gives backup 2 with the object still
            // 3.
            jobject[propertyname] = solriraValue == null ? JValue.CreateNull() : JToken.FromObject(solriraValue);

            using var db2 = new SqliteDB();
            db2.Attach(this);
            JsonChangedProperties = JsonConvert.SerializeObject(ChangedProperties);
            db2.SaveChanges();

            return PropertyStateSolriraSide.BackupUpdated;
        }

        public void DeleteFromDb()
        {
            // An Id of 0 means the row was never saved.
            if (Id == 0) //Existiert nicht in db
                return;
            using (var db = new SqliteDB())
            {
                db.Remove(this);
                db.SaveChanges();
            }
            // Resetting to 0 makes a later save insert the row again instead of updating a removed
            // one.
            Id = 0;
        }
    }
}
