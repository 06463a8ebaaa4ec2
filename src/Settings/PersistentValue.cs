/*
 * Holds one string setting, named by Id and Group, backed by a settings.xml file in the startup
 * folder. All instances share a single XmlHelper. The constructor reads the element once, and each
 * assignment to Value updates the cached text and writes it to the file at once.
 */
using System;
using System.Windows.Forms;
using TordaVel.Utils;
using TordaVel.Utils.Helpers;

namespace TordaVel.Settings
{
    public class PersistentValue
    {
        #region properties
        public string Id
        {
            get;
            private set;
        }

        public string Group
        {
            get;
            private set;
        }

        public string Value
        {
            get
            {
                return _value;
            }

            set
            {
                // A failed write is logged, not thrown, and the cached value has already changed,
                // so memory and file can differ afterwards.
                try
                {
                    _value = value;
                    _xmlHelper.SetElement(Id, Group, _value);
                }
                catch (Exception e)
                {
                    Logger.Report_Error(e, "PersistentValue \nValue set");
                }
            }
        }
        #endregion

        #region fields
        private String _value = "";
        #endregion

        #region statics
        /// <summary>
        /// Static, so the path is fixed from the startup folder when the type is first used.
        /// </summary>
        private static String _settingsxml = System.Windows.Forms.Application.StartupPath + @"\settings.xml";
        private static XmlHelper _xmlHelper = new XmlHelper(_settingsxml);
        #endregion

        #region constructors
        /// <summary>
        /// Errors while reading are logged and swallowed, leaving the instance with whatever fields
        /// were set before the failure.
        /// </summary>
        public PersistentValue(string identifier, string group = null, string defaultValue = null)
        {
            try
            {
                Id = identifier;
                Group = group == null ? "UserSettings" : group;
                _value = _xmlHelper.GetElement(identifier, group);

                // A default is written only when the element is missing and one was given;
                // otherwise Value can stay null.
                if (_value == null && defaultValue != null)
                {
                    _value = defaultValue;
                    _xmlHelper.SetElement(identifier, group, _value);
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "PersistentValue \nPersistentValue");
            }
        }
        #endregion
    }
}
