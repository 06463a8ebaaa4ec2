/*
 * Wraps a PersistentValue as an int, writing its text back only on change, and stores 0 when no
 * value is saved yet.
 */
using System;
using System.Windows.Forms;
using TordaVel.Utils;
using TordaVel.Utils.Helpers;

namespace TordaVel.Settings
{
    public class PersistentInt
    {
        #region properties
        public int Value
        {
            get
            {
                return _value;
            }
            
            set
            {
                // Equal values skip the write, so assigning the current number costs nothing.
                if (_value != value)
                {
                    _value = value;
                    _setting.Value = _value.ToString();
                }
            }
        }
        #endregion

        #region fields
        private int _value;
        private PersistentValue _setting;
        #endregion

        #region constructors
        public PersistentInt(string id, string group = null)
        {
            _setting = new PersistentValue(id, group);

            // Non-empty text that is not a number makes Convert.ToInt32 throw out of the
            // constructor; null or empty becomes 0 and is saved.
            if (_setting.Value != null && _setting.Value != "")
            {
                _value = Convert.ToInt32(_setting.Value);
            }
            else
            {
                _value = 0;
                _setting.Value = Convert.ToString(0);
            }
        } 
        #endregion
    }
}
