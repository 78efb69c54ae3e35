using CALBEREL.Atlas.EfDataModel;
using System;
using System.Text;

namespace CALBEREL.Atlas.TeamDesk.Database
{
    /// <summary>
    /// Diese Klasse repräsentiert eine globale Einstellung in der Call-Center-Datenbank. 
    /// Sie kapselt die Eigenschaften und Methoden, die mit einer einzelnen globalen Einstellung verbunden sind.
    /// </summary>
    /// <remarks>
    /// Eine CCMDbGlobalSetting enthält Informationen wie die ID der Einstellung, den Namen der Einstellung und den Wert der Einstellung. 
    /// Zusätzlich bietet die Klasse verschiedene Konstruktoren zur Initialisierung, Methoden zur Aktualisierung und Konvertierung von Daten 
    /// sowie eine Methode zur Darstellung der Einstellung in einem lesbaren Format.
    /// </remarks>
    [Serializable()]
    internal class CCMDbGlobalSetting
    {
        #region Properties
        /// <summary>
        /// Die ID der globalen Einstellung.
        /// </summary>
        public Guid SettingID { get; private set; }

        /// <summary>
        /// Der Name der globalen Einstellung.
        /// </summary>
        public string SettingName { get; set; }

        /// <summary>
        /// Der Wert der globalen Einstellung.
        /// </summary>
        public int SettingValue { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Konstruktor für die Initialisierung einer neuen Instanz von CCMDbGlobalSetting aus einem EfCallCenterGlobalSettings-Objekt.
        /// </summary>
        /// <param name="a_src">Das Quellobjekt, das die globalen Einstellungen enthält.</param>
        internal CCMDbGlobalSetting(EfCallCenterGlobalSettings a_src)
        {
            // Init does the null check, so a null source fails before any property is set. The id
            // is copied as it stands, so an empty GUID from the record is accepted here, unlike in
            // the Guid constructor.
            this.Init(a_src);
        }

        /// <summary>
        /// Konstruktor, der eine CCMDbGlobalSetting mit einer angegebenen gültigen Setting-ID initialisiert.
        /// </summary>
        /// <param name="a_settingId">Die ID der globalen Einstellung.</param>
        public CCMDbGlobalSetting(Guid a_settingId)
        {
            // An empty id is refused so that every instance built from a caller's id has a real
            // key.
            if (a_settingId.Equals(Guid.Empty))
                throw new ArgumentNullException(nameof(a_settingId));

            SettingID = a_settingId;

            // Name and value start as an empty string and zero, matching the defaults that
            // InitOrClear sets.
            SettingName = "";
            SettingValue = 0;
        }

        /// <summary>
        /// Parameterloser Konstruktor, der eine neue CCMDbGlobalSetting-Instanz erstellt und initialisiert.
        /// </summary>
        public CCMDbGlobalSetting()
        {
            // Every parameterless instance gets a fresh random id, so two new settings never share
            // a key, even before they are saved.
            this.InitOrClear();
        }
        #endregion

        #region public methodes
        /// <summary>
        /// Refresht das angegebene Ziel mit der ID, dem Namen und dem Wert der globalen Einstellung.
        /// </summary>
        /// <param name="a_target">Das Ziel für die Aktualisierung.</param>
        public void Refresh(EfCallCenterGlobalSettings a_target)
        {
            // Checked before any write so a null target leaves nothing half-copied.
            if (a_target == null)
                throw new ArgumentNullException(nameof(a_target));

            // The id is also written, so refreshing an existing record with a setting that has a
            // different id changes the key of that record.
            a_target.SettingId = this.SettingID;
            a_target.SettingName = this.SettingName;
            a_target.SettingValue = this.SettingValue;
        }

        /// <summary>
        /// Konvertiert die aktuelle globale Einstellung in ein EfCallCenterGlobalSettings-Objekt und aktualisiert es mit aktuellen ID, Namen und Wert.
        /// </summary>
        /// <returns>Ein neues EfCallCenterGlobalSettings-Objekt mit den aktuellen Informationen.</returns>
        public EfCallCenterGlobalSettings Convert()
        {
            EfCallCenterGlobalSettings dst = new EfCallCenterGlobalSettings();

            // The new record gets all three fields, including the id, so the result matches this
            // setting one to one.
            this.Refresh(dst);

            return (dst);
        }

        /// <summary>
        /// Gibt eine Zeichenfolgenrepräsentation der globalen Einstellung zurück, einschließlich ID, Name und Wert.
        /// </summary>
        /// <returns>Eine Zeichenfolge, die die globalen Einstellungen enthält.</returns>
        public override string ToString()
        {
            StringBuilder finalstring = new StringBuilder();

            finalstring.AppendLine($"SettingID: {this.SettingID}");
            // Concatenation turns a null name into an empty text, so printing never fails on a
            // missing name.
            finalstring.AppendLine("SettingName: " + this.SettingName);
            finalstring.AppendLine($"SettingValue: {this.SettingValue}");
            // Every field ends with a line break, so the text always ends with a new line, e.g.
            // "SettingValue: 0" followed by a line break.
            return (finalstring.ToString());
        }
        #endregion

        #region private methodes
        /// <summary>
        /// Initialisiert die CCMDbGlobalSetting mit einem EfCallCenterGlobalSettings-Objekt.
        /// </summary>
        /// <param name="a_src">Das Quellobjekt.</param>
        private void Init(EfCallCenterGlobalSettings a_src)
        {
            if (a_src == null)
                throw new ArgumentNullException(nameof(a_src));

            this.SettingID = a_src.SettingId;
            this.SettingName = a_src.SettingName;
            this.SettingValue = a_src.SettingValue;
        }

        /// <summary>
        /// Initialisiert oder leert die aktuelle Instanz von CCMDbGlobalSetting, indem eine neue GUID für sie generiert und Name und Wert zurückgesetzt werden.
        /// </summary>
        /// <returns><c>true</c>, wenn die Initialisierung erfolgreich ist.</returns>
        private bool InitOrClear()
        {
            this.SettingID = Guid.NewGuid();
            this.SettingName = "";
            this.SettingValue = 0;

            // Always returns true; the constructor ignores the result.
            return (true);
        }
        #endregion
    }
}
