/*
 * Provides an EF Core context over a SQLite file, with one DbSet per stored type. The database
 * path comes from App.DbPfad or from an explicit argument, and the schema is created when the
 * context is constructed. Raw schema helpers (table, column and constraint checks, a column list
 * and a table drop) run their commands on the context's own connection.
 */
using PrisaRo.Data.Database;
using PrisaRo.Data.FileSystem;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Data.Common;

namespace PrisaRo.Data
{
    // xamarin specific
    public class SqliteDB : DbContext
    {
        /// <summary>
        /// Both constructors must set this path before touching Database, because OnConfiguring
        /// reads it when EF first builds the options.
        /// </summary>
        private string mstr_DbPfad;

        public DbSet<Einstellung> Einstellungen { get; set; }
        public DbSet<Projekt> Projekte { get; set; }

        /// <summary>
        /// Because the Obsolete attribute has error set to true, any code that uses this property
        /// fails to compile.
        /// </summary>
        [System.Obsolete("Bitte die Data.Projekt Klasse benutzen", true)]
        public DbSet<Projektdetails> ProjektDetails { get; set; }

        public DbSet<WeitereAdr> WeitereAdressen { get; set; }
        public DbSet<Folgeprojekt> Folgeprojekte { get; set; }
        public DbSet<Adresse> Adressen { get; set; }
        public DbSet<Adtel> AdTel { get; set; }
        public DbSet<KDStatus> KDStati { get; set; }
        public DbSet<Arbeitsbereich> Arbeitsbereich { get; set; }
        public DbSet<KDAuftr> KDAuftraege { get; set; }
        public DbSet<EntityBackup> EntityBackups { get; set; }
        public DbSet<Prioritaet> Prioritaeten { get; set; }
        public DbSet<Farbe> Farben { get; set; }
        public DbSet<Mandant> Mandanten { get; set; }
        public DbSet<Personal> Monteure { get; set; }
        public DbSet<Personalzeit> Personalzeiten { get; set; }
        public DbSet<Anlage> Anlagen { get; set; }
        public DbSet<Vertrag> Vertraege { get; set; }
        public DbSet<Wartungstermin> Wartungstermine { get; set; }
        public DbSet<Karteieintrag> Karteieintraege { get; set; }
        public DbSet<Arbeitsbereich> Arbeitsbereiche { get; set; }
        public DbSet<Arbeitskategorie> Arbeitskategorien { get; set; }
        public DbSet<Logbucheintrag> Logbucheintraege { get; set; }
        public DbSet<Leistung> Leistungen { get; set; }
        public DbSet<Unterschrift> Unterschriften { get; set; }
        public DbSet<Stundenart> Stundenarten { get; set; }
        public DbSet<DalveliaArt> DalveliaArtikel { get; set; }
        public DbSet<MatDokument> MatDokumente { get; set; }
        public DbSet<MatArt> MatArtikel { get; set; }
        public DbSet<KDCheck> Checklisten { get; set; }
        public DbSet<ZeitmeldungNode> ZeitmeldungNodes { get; set; }
        public DbSet<ZeitmeldungEdge> ZeitmeldungEdges { get; set; }
        public DbSet<Zeitmeldung> Zeitmeldungen { get; set; }
        public DbSet<Zulage> Zulagen { get; set; }
        public DbSet<QRVerweis> QRVerweise { get; set; }
        public DbSet<Katalog> Kataloge { get; set; }
        public DbSet<MarketingSchluessel> MarketingSchluessel { get; set; }
        public DbSet<Checkcomboname> Checkcombonamen { get; set; }
        public DbSet<Checkcomboinhalt> Checkcomboinhalte { get; set; }
        public DbSet<Messwert> Messwerte { get; set; }
        public DbSet<SelectionCriterion> SelectionCriteria { get; set; }
        public DbSet<Team> Teams { get; set; }
        public DbSet<PersTeam> PersTeams { get; set; }
        public DbSet<LocalFile> LocalFiles { get; set; }
        public DbSet<DocumentFile> DocumentFiles { get; set; }
        public DbSet<LMOption> LMOptionen { get; set; }

        /// <summary>
        /// EnsureCreated creates the file and all tables when the database is missing, but does not
        /// change an existing schema.
        /// </summary>
        public SqliteDB()
        {
            this.mstr_DbPfad = App.DbPfad;

            this.Database.EnsureCreated();
        }


        /// <summary>
        /// With ensureDeleted set, the file is deleted first, so the schema is rebuilt from the
        /// current model and all data is lost.
        /// </summary>
        public SqliteDB(string pstr_DbPfad, bool ensureDeleted = false, bool checkDatabase = true)
        {
            mstr_DbPfad = pstr_DbPfad;
            if (ensureDeleted)
            {
                Database.EnsureDeleted();
            }
            Database.EnsureCreated();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // An edge is identified by its pair of node label ids, so only one edge can exist per
            // from/to pair.
            modelBuilder.Entity<ZeitmeldungEdge>().HasKey(e => new
            {
                e.FromNodeLabelId,
                e.ToNodeLabelId
            });

            // Each criterion is unique per Adtel label id and Number.
            modelBuilder.Entity<SelectionCriterion>().HasKey(e => new
            {
                e.AdtelLabelId,
                e.Number
            });

            base.OnModelCreating(modelBuilder);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Connection pooling is turned off for this file.
            optionsBuilder.UseSqlite("Filename=" + mstr_DbPfad + ";Pooling=False");
        }

        /// <summary>
        /// Runs the given SQL text as is and reports whether it returned at least one row;
        /// OpenConnection is needed because the connection from GetDbConnection may still be
        /// closed.
        /// </summary>
        public bool HasRows(string query)
        {
            using (var cmd = this.Database.GetDbConnection().CreateCommand())
            {
                cmd.CommandText = query;

                this.Database.OpenConnection();

                using (var reader = cmd.ExecuteReader())
                {
                    return reader.HasRows;
                }
            }
        }

        /// <summary>
        /// The name is bound as a parameter; a null name becomes DBNull, which matches no row, so
        /// the method returns false.
        /// </summary>
        public bool TableExists(string table)
        {
            using (var cmd = this.Database.GetDbConnection().CreateCommand())
            {
                cmd.CommandText = "SELECT name from sqlite_master WHERE type='table' and name=@name";
                var parameter = cmd.CreateParameter();
                parameter.ParameterName = "@name";
                parameter.Value = (object)table ?? System.DBNull.Value;
                cmd.Parameters.Add(parameter);

                this.Database.OpenConnection();

                using (var reader = cmd.ExecuteReader())
                {
                    return reader.Read();
                }
            }
        }

        public bool ColumnExists(string table, string column)
        {
            using (var cmd = this.Database.GetDbConnection().CreateCommand())
            {
                cmd.CommandText = "pragma table_info('" + (table ?? "").Replace("'", "''") + "')";

                this.Database.OpenConnection();

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader.GetString(1) == column)
                            return true;
                    }
                }
            }
            return false;
        }

        public void DropTable(string tablename)
        {
            // Brackets quote the identifier and any "]" inside is doubled, so a name like a]b
            // becomes [a]]b].
            this.Database.ExecuteSqlRaw("DROP TABLE [" + (tablename ?? "").Replace("]", "]]") + "]");
        }

        /// <summary>
        /// Returns true whenever the given text appears anywhere in the table's stored CREATE
        /// statement, and false when the table is not found.
        /// </summary>
        public bool ConstraintExists(string pstr_TabName, string pstr_ConstName)
        {
            bool blnResult = false;

            using (var cmd = this.Database.GetDbConnection().CreateCommand())
            {
                cmd.CommandText = "SELECT sql from sqlite_master WHERE type='table' and name=@name";
                var parameter = cmd.CreateParameter();
                parameter.ParameterName = "@name";
                parameter.Value = (object)pstr_TabName ?? System.DBNull.Value;
                cmd.Parameters.Add(parameter);

                this.Database.OpenConnection();

                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        blnResult = reader[0].ToString().Contains(pstr_ConstName);
                    }
                    else
                    {
                        blnResult = false;
                    }
                }
            }

            return blnResult;
        }

        /// <summary>
        /// Returns the column names in table order; an unknown table gives an empty list.
        /// </summary>
        public List<string> GetColumns(string table)
        {
            List<string> res = new List<string>();
            using (var cmd = this.Database.GetDbConnection().CreateCommand())
            {
                cmd.CommandText = "pragma table_info('" + (table ?? "").Replace("'", "''") + "')";

                this.Database.OpenConnection();

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        res.Add(reader.GetString(1));
                    }
                }
            }
            return res;
        }
    }
}
