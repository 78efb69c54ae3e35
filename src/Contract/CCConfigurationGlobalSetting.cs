using System;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// One TeamDesk-wide setting: an id, a name and an integer value. The value is not
    /// interpreted by the configuration module.
    /// </summary>
    public class CCConfigurationGlobalSetting
    {
        #region Constructors

        /// <param name="a_id">The setting's id.</param>
        /// <param name="a_settingName">The setting's name.</param>
        /// <param name="a_settingValue">The setting's value.</param>
        public CCConfigurationGlobalSetting(Guid a_id, string a_settingName, int a_settingValue)
        {
            // The values are taken as they are: rows are mapped unchecked, and the database layer
            // refuses an empty id when a setting is stored.
            ID = a_id;
            SettingName = a_settingName ?? "";
            SettingValue = a_settingValue;
        }

        #endregion

        #region Properties

        public Guid ID { get; }

        public string SettingName { get; }

        public int SettingValue { get; }

        #endregion
    }
}
