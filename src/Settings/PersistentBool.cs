/*
 * Wraps a PersistentValue as a bool, keeping an in-memory copy and writing its text form back to
 * the settings store only when the value changes.
 */
using System;
using System.Windows.Forms;
using TordaVel.Utils;
using TordaVel.Utils.Helpers;

namespace TordaVel.Settings
{
    public class PersistentBool
    {
        #region properties
        public bool Value
        {
            get
            {
                return _value;
            }

            set
            {
                // Skipping equal values avoids a write to the settings file on every assignment.
                if (_value != value)
                {
                    _value = value;
                    _setting.Value = _value.ToString();
                }
            }
        }
        #endregion

        #region fields
        private bool _value = true;
        private PersistentValue _setting;
        #endregion

        #region constructors
        public PersistentBool(string id, string group = null, bool defaultValue = true)
        {
            _setting = new PersistentValue(id, group);

            // Only the exact strings that bool.ToString produces, True and False, are recognised;
            // anything else, including a missing entry, takes defaultValue and stores it.
            if (_setting.Value == true.ToString())
            {
                _value = true;
            }
            else if (_setting.Value == false.ToString())
            {
                _value = false;
            }
            else
            {
                _value = defaultValue;
                _setting.Value = Convert.ToString(_value);
            }
        }
        #endregion
    }
}
