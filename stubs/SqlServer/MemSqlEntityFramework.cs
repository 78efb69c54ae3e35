// Stands in for SQL Server: the EF6 provider of the in-memory database (provider services, manifest,
// DDL script, and the DbConfiguration that registers it so EF never reaches for the real SqlClient).
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.Annotations;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace CALBEREL.Atlas.SqlServer
{
    /// <summary>
    /// Registers the stand-in with EF6. The module's context lives in another assembly, so whoever opens the
    /// first connection calls EnsureSet before the first context is built (ATDataServices does).
    /// </summary>
    public sealed class MemSqlDbConfiguration : DbConfiguration
    {
        private static readonly object s_sync = new object();
        private static bool s_set;

        public MemSqlDbConfiguration()
        {
            SetProviderFactory(MemSqlProviderFactory.InvariantName, MemSqlProviderFactory.Instance);
            SetProviderServices(MemSqlProviderFactory.InvariantName, MemSqlProviderServices.Instance);
            SetTableExistenceChecker(MemSqlProviderFactory.InvariantName, new MemSqlTableExistenceChecker());
        }

        /// <summary>Sets this configuration once per process; later calls do nothing.</summary>
        public static void EnsureSet()
        {
            lock (s_sync)
            {
                if (s_set)
                    return;
                SetConfiguration(new MemSqlDbConfiguration());
                s_set = true;
            }
        }
    }

    /// <summary>
    /// EF takes an open connection's database to exist and then asks this whether the model's tables are
    /// there; when none is, its initializer creates them (the module hands EF an open connection).
    /// </summary>
    public sealed class MemSqlTableExistenceChecker : TableExistenceChecker
    {
        public override bool AnyModelTableExistsInDatabase(ObjectContext a_context, DbConnection a_connection, IEnumerable<EntitySet> a_modelTables, string a_edmMetadataContextTableName)
        {
            MemSqlStore store = MemSqlStore.Get(a_connection.Database);
            return a_modelTables.Any(t => store.HasTable((t.Schema ?? "dbo") + "." + (t.Table ?? t.Name)));
        }
    }

    public sealed class MemSqlProviderServices : DbProviderServices
    {
        public const string ManifestToken = "2008";
        public static readonly MemSqlProviderServices Instance = new MemSqlProviderServices();

        protected override string GetDbProviderManifestToken(DbConnection a_connection)
        {
            return ManifestToken;
        }

        protected override DbProviderManifest GetDbProviderManifest(string a_manifestToken)
        {
            return MemSqlProviderManifest.Instance;
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest a_manifest, DbCommandTree a_tree)
        {
            // The tree itself is the command; EF sets the parameters' values by name.
            var prototype = new MemSqlCommand(a_tree);
            foreach (KeyValuePair<string, TypeUsage> parameter in a_tree.Parameters)
                prototype.Parameters.Add(new MemSqlParameter { ParameterName = parameter.Key });
            return new MemSqlCommandDefinition(prototype);
        }

        protected override bool DbDatabaseExists(DbConnection a_connection, int? a_commandTimeout, StoreItemCollection a_storeItemCollection)
        {
            return ((MemSqlConnection)a_connection).Store.Created;
        }

        protected override void DbCreateDatabase(DbConnection a_connection, int? a_commandTimeout, StoreItemCollection a_storeItemCollection)
        {
            // The same script EF asks for, so that text is known to run.
            ((MemSqlConnection)a_connection).Store.CreateDatabase(DbCreateDatabaseScript(ManifestToken, a_storeItemCollection));
        }

        /// <summary>
        /// One statement a line: CREATE TABLE with its primary key, CREATE UNIQUE INDEX for each unique ':Index'
        /// annotation, then ALTER TABLE ... FOREIGN KEY for each association (ON DELETE CASCADE where the
        /// principal end says Cascade).
        /// </summary>
        protected override string DbCreateDatabaseScript(string a_manifestToken, StoreItemCollection a_storeItemCollection)
        {
            var tables = new StringBuilder();
            var foreignKeys = new StringBuilder();
            foreach (EntityContainer container in a_storeItemCollection.GetItems<EntityContainer>())
            {
                foreach (EntitySet set in container.BaseEntitySets.OfType<EntitySet>())
                {
                    IEnumerable<string> columns = set.ElementType.Properties.Select(p => "[" + p.Name + "] " + StoreTypeText(p.TypeUsage) + (p.Nullable ? " NULL" : " NOT NULL"));
                    tables.AppendLine("CREATE TABLE " + TableName(set) + " (" + string.Join(", ", columns) + ", CONSTRAINT [PK_" + Schema(set) + "." + Table(set) +
                                      "] PRIMARY KEY (" + ColumnList(set.ElementType.KeyMembers.Select(k => k.Name)) + "));");
                    foreach (KeyValuePair<string, List<KeyValuePair<int, string>>> index in UniqueIndexes(set.ElementType))
                        tables.AppendLine("CREATE UNIQUE INDEX [" + index.Key + "] ON " + TableName(set) + " (" + ColumnList(index.Value.OrderBy(c => c.Key).Select(c => c.Value)) + ");");
                }
                foreach (AssociationSet set in container.BaseEntitySets.OfType<AssociationSet>())
                {
                    ReferentialConstraint constraint = set.ElementType.ReferentialConstraints.Single();
                    EntitySet principal = set.AssociationSetEnds[constraint.FromRole.Name].EntitySet;
                    EntitySet dependent = set.AssociationSetEnds[constraint.ToRole.Name].EntitySet;
                    bool cascade = ((AssociationEndMember)constraint.FromRole).DeleteBehavior == OperationAction.Cascade;
                    string name = "FK_" + Schema(dependent) + "." + Table(dependent) + "_" + Schema(principal) + "." + Table(principal) + "_" +
                                  string.Join("_", constraint.ToProperties.Select(p => p.Name));
                    foreignKeys.AppendLine("ALTER TABLE " + TableName(dependent) + " ADD CONSTRAINT [" + name + "] FOREIGN KEY (" + ColumnList(constraint.ToProperties.Select(p => p.Name)) +
                                           ") REFERENCES " + TableName(principal) + " (" + ColumnList(constraint.FromProperties.Select(p => p.Name)) + ")" +
                                           (cascade ? " ON DELETE CASCADE" : "") + ";");
                }
            }
            return tables.ToString() + foreignKeys;
        }

        private static string Schema(EntitySet a_set) { return a_set.Schema ?? "dbo"; }
        private static string Table(EntitySet a_set) { return a_set.Table ?? a_set.Name; }
        private static string TableName(EntitySet a_set) { return "[" + Schema(a_set) + "].[" + Table(a_set) + "]"; }
        private static string ColumnList(IEnumerable<string> a_names) { return string.Join(", ", a_names.Select(n => "[" + n + "]")); }

        /// <summary>The store type's name, with (length) or (max) for strings and binaries.</summary>
        private static string StoreTypeText(TypeUsage a_type)
        {
            string name = a_type.EdmType.Name;
            Facet facet;
            if (a_type.Facets.TryGetValue("MaxLength", false, out facet))
                return name + (facet.IsUnbounded || facet.Value == null || (int)facet.Value >= MemSqlProviderManifest.MaxLength ? "(max)" : "(" + facet.Value + ")");
            return name;
        }

        /// <summary>Unique indexes from the columns' ':Index' annotations: index name to (order, column).</summary>
        private static Dictionary<string, List<KeyValuePair<int, string>>> UniqueIndexes(EntityType a_type)
        {
            var indexes = new Dictionary<string, List<KeyValuePair<int, string>>>();
            foreach (EdmProperty property in a_type.Properties)
            {
                foreach (MetadataProperty annotation in property.MetadataProperties.Where(m => m.Name.EndsWith(":" + IndexAnnotation.AnnotationName, StringComparison.Ordinal)))
                {
                    // Non-unique indexes (EF's foreign key convention adds them) change no result, so only unique ones are made.
                    foreach (IndexAttribute index in ((IndexAnnotation)annotation.Value).Indexes.Where(i => i.IsUnique))
                    {
                        List<KeyValuePair<int, string>> columns;
                        if (!indexes.TryGetValue(index.Name, out columns))
                            indexes[index.Name] = columns = new List<KeyValuePair<int, string>>();
                        columns.Add(new KeyValuePair<int, string>(index.Order, property.Name));
                    }
                }
            }
            return indexes;
        }
    }

    /// <summary>Hands EF a fresh copy of the prototype command for each execution.</summary>
    public sealed class MemSqlCommandDefinition : DbCommandDefinition
    {
        private readonly MemSqlCommand m_prototype;

        public MemSqlCommandDefinition(MemSqlCommand a_prototype)
        {
            m_prototype = a_prototype;
        }

        public override DbCommand CreateCommand()
        {
            return (DbCommand)m_prototype.Clone();
        }
    }

    /// <summary>Store types of the stand-in, named as SQL Server names them.</summary>
    public sealed class MemSqlProviderManifest : DbXmlEnabledProviderManifest
    {
        public const int MaxLength = int.MaxValue;
        public static readonly MemSqlProviderManifest Instance = new MemSqlProviderManifest();

        private const string Xml =
            "<ProviderManifest Namespace=\"MemSql\" xmlns=\"http://schemas.microsoft.com/ado/2006/04/edm/providermanifest\"><Types>" +
            "<Type Name=\"bit\" PrimitiveTypeKind=\"Boolean\" />" +
            "<Type Name=\"int\" PrimitiveTypeKind=\"Int32\" />" +
            "<Type Name=\"uniqueidentifier\" PrimitiveTypeKind=\"Guid\" />" +
            "<Type Name=\"datetime2\" PrimitiveTypeKind=\"DateTime\"><FacetDescriptions><Precision Minimum=\"0\" Maximum=\"7\" DefaultValue=\"7\" Constant=\"false\" /></FacetDescriptions></Type>" +
            "<Type Name=\"nvarchar\" PrimitiveTypeKind=\"String\"><FacetDescriptions><MaxLength Minimum=\"1\" Maximum=\"2147483647\" DefaultValue=\"2147483647\" Constant=\"false\" />" +
            "<Unicode DefaultValue=\"true\" Constant=\"true\" /><FixedLength DefaultValue=\"false\" Constant=\"true\" /></FacetDescriptions></Type>" +
            "<Type Name=\"varbinary\" PrimitiveTypeKind=\"Binary\"><FacetDescriptions><MaxLength Minimum=\"1\" Maximum=\"2147483647\" DefaultValue=\"2147483647\" Constant=\"false\" />" +
            "<FixedLength DefaultValue=\"false\" Constant=\"true\" /></FacetDescriptions></Type>" +
            "</Types></ProviderManifest>";

        private MemSqlProviderManifest()
            : base(XmlReader.Create(new StringReader(Xml)))
        {
        }

        protected override XmlReader GetDbInformation(string a_informationType)
        {
            throw new NotSupportedException("The in-memory SQL Server stand-in has no " + a_informationType + ".");
        }

        /// <summary>Store type for a model type; strings and binaries keep their length, unbounded meaning (max).</summary>
        public override TypeUsage GetStoreType(TypeUsage a_edmType)
        {
            PrimitiveTypeKind kind = ((PrimitiveType)a_edmType.EdmType).PrimitiveTypeKind;
            PrimitiveType store = GetStoreTypes().FirstOrDefault(t => t.PrimitiveTypeKind == kind);
            if (store == null)
                throw new NotSupportedException("The in-memory SQL Server stand-in has no store type for " + kind + ".");
            return Convert(a_edmType, store);
        }

        public override TypeUsage GetEdmType(TypeUsage a_storeType)
        {
            return Convert(a_storeType, PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)a_storeType.EdmType).PrimitiveTypeKind));
        }

        private static TypeUsage Convert(TypeUsage a_from, PrimitiveType a_to)
        {
            Facet facet;
            switch (a_to.PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.String:
                case PrimitiveTypeKind.Binary:
                    {
                        int? length = a_from.Facets.TryGetValue("MaxLength", false, out facet) && !facet.IsUnbounded && facet.Value is int && (int)facet.Value < MaxLength
                            ? (int)facet.Value : (int?)null;
                        if (a_to.PrimitiveTypeKind == PrimitiveTypeKind.Binary)
                            return length.HasValue ? TypeUsage.CreateBinaryTypeUsage(a_to, false, length.Value) : TypeUsage.CreateBinaryTypeUsage(a_to, false);
                        return length.HasValue ? TypeUsage.CreateStringTypeUsage(a_to, true, false, length.Value) : TypeUsage.CreateStringTypeUsage(a_to, true, false);
                    }
                case PrimitiveTypeKind.DateTime:
                    return TypeUsage.CreateDateTimeTypeUsage(a_to, null);   // the model sets no precision
                default:
                    return TypeUsage.CreateDefaultTypeUsage(a_to);
            }
        }
    }
}
