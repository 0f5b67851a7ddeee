/*
 * Reads a user's login settings (customer number, Mandant, auth key, request domain, port and
 * package) from a database's settings in one Einstellung.Lesen call and exposes them as read-only
 * properties. Because the setters are private, GetFromDb is the only place that fills them.
 * IsValid and IsFileSharingAllowed are then derived from the loaded values.
 */
using PrisaRo.Data;
using System.Collections.Generic;

namespace PrisaRo.Models
{
    /// <summary>
    /// Anmeldedaten des Benutzers aus den Einstellungen einer Datenbank (z. B. für das Teilen von Dateien ohne laufende App)
    /// </summary>
    public class UserData
    {
        public string Kdnr { get; private set; }
        public string Mandant { get; private set; }
        public string AuthKey { get; private set; }
        public string RequestApi { get; private set; }
        public string Port { get; private set; }
        public Feature.Pakete Paket { get; private set; }

        /// <summary>
        /// Only Kdnr, AuthKey and RequestApi are checked. Mandant is never empty after GetFromDb,
        /// and Port may be empty and still be valid.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(Kdnr) && !string.IsNullOrEmpty(AuthKey) && !string.IsNullOrEmpty(RequestApi);

        /// <summary>
        /// Dateien teilen gehört nicht zum Basis-, Grund- und Foto-Paket
        /// </summary>
        public bool IsFileSharingAllowed => Paket != Feature.Pakete.Undefiniert && Paket != Feature.Pakete.Basis && Paket != Feature.Pakete.Grund && Paket != Feature.Pakete.Foto;

        /// <summary>
        /// With no dbPfad, the settings are read from the database that Einstellung.Lesen uses by
        /// default. The dictionary it returns is indexed directly, so all six keys are expected in
        /// it.
        /// </summary>
        public static UserData GetFromDb(string dbPfad = null)
        {
            var werte = Einstellung.Lesen(new List<Einstellung.Keys.Key>
            {
                Einstellung.Keys.Kdnr, Einstellung.Keys.Mandant, Einstellung.Keys.Authkey,
                Einstellung.Keys.AnfrageDomain, Einstellung.Keys.AnfragePort, Einstellung.Keys.Paket
            }, dbPfad);

            // An empty or missing Mandant becomes "1". Paket comes from the running app's
            // Feature.Paket when App.DbPfad is set and dbPfad is null or equal to it. In every
            // other case the stored Paket setting is converted with Tools.Obj2Int and cast to
            // Feature.Pakete.
            return new UserData
            {
                Kdnr = werte[Einstellung.Keys.Kdnr],
                Mandant = string.IsNullOrEmpty(werte[Einstellung.Keys.Mandant]) ? "1" : werte[Einstellung.Keys.Mandant],
                AuthKey = werte[Einstellung.Keys.Authkey],
                RequestApi = werte[Einstellung.Keys.AnfrageDomain],
                Port = werte[Einstellung.Keys.AnfragePort],
                Paket = App.DbPfad != null && (dbPfad == null || dbPfad == App.DbPfad) ? Feature.Paket : (Feature.Pakete)Tools.Obj2Int(werte[Einstellung.Keys.Paket])
            };
        }
    }
}
