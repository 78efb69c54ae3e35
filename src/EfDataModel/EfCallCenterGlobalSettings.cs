using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace CALBEREL.Atlas.EfDataModel
{
    /// <summary>
    /// A global TeamDesk setting (name and integer value), table dbo.EfCallCenterGlobalSettings.
    /// </summary>
    public class EfCallCenterGlobalSettings
    {
        #region Constructor

        /// <summary>
        /// Creates an empty setting.
        /// </summary>
        public EfCallCenterGlobalSettings()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Key. The id alone, because GetGlobalSetting looks a setting up by id; AddOrUpdate also
        /// compares the name, which the manager never changes for an existing id.
        /// </summary>
        public Guid SettingId { get; set; }

        /// <summary>Name of the setting.</summary>
        public string SettingName { get; set; }

        /// <summary>Value of the setting.</summary>
        public int SettingValue { get; set; }

        #endregion

        #region Model

        /// <summary>
        /// Maps the setting.
        /// </summary>
        /// <param name="a_modelBuilder">The builder of CCMDbContext.</param>
        public static void OnModelCreating(DbModelBuilder a_modelBuilder)
        {
            if (a_modelBuilder == null)
                throw new ArgumentNullException(nameof(a_modelBuilder));

            var entity = a_modelBuilder.Entity<EfCallCenterGlobalSettings>();
            entity.ToTable("EfCallCenterGlobalSettings", "dbo");
            entity.HasKey(s => s.SettingId);
            entity.Property(s => s.SettingId).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }

        #endregion
    }
}
