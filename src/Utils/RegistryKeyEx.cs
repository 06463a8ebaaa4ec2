using Microsoft.Win32;
using System;
using System.Linq;
using System.Security.AccessControl;

namespace TordaVel.Utils
{
    /// <summary>
    /// Exposes methods and properties of an open Windows registry key.
    /// </summary>
    /// <remarks>
    /// Use this class to read such information as subkeys of registry keys and the
    /// values of registry subkeys.
    /// </remarks>
    public sealed class RegistryKeyEx
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rKey">Associated Registry Key</param>
        /// <param name="name">The name of the key to retrieve; this key must be a subkey of the current key.</param>
        internal RegistryKeyEx ( RegistryKey rKey, string name )
        {
            // If the key or name is null we cannot do anything
            if ( rKey == null ) throw new ArgumentNullException ( "Null registry key" );
            // The name is the full path used to build child paths in OpenSubKey and CreateSubKey,
            // so it must match the key the wrapper holds.
            if ( name == null ) throw new ArgumentNullException ( "Null name" );

            // Keep the reference and the name
            key = rKey;
            Name = name;
        }

        /// <remarks>
        /// The string supplied in the constructor.
        ///</remarks>
        public string Name { get; private set; }

        /// <remarks>
        /// Retrieves a string array that contains all the value names.
        ///</remarks>
        public string[] GetValueNames ()
        {
            // Simply delegate the call
            return key.GetValueNames ();
        }

        /// <remarks>
        /// Retrieves a string array that contains all the subkey names.
        ///</remarks>
        public string[] GetSubKeyNames ()
        {
            // Simply delegate the call
            return key.GetSubKeyNames ();
        }

        /// <remarks>
        /// Retrieves the count of subkeys.
        ///</remarks>
        public int SubKeyCount { get { return key.SubKeyCount; } }

        /// <remarks>
        /// Retrieves the count of values.
        ///</remarks>
        public int ValueCount { get { return key.ValueCount; } }

        /// <remarks>
        ///Retrieves the data type for the value associated with the specified name.
        ///</remarks>
        public RegistryValueKind GetValueKind ( string name )
        {
            // Just ignore null queries
            if ( name == null ) return RegistryValueKind.Unknown;

            // Simply delegate the call
            return key.GetValueKind ( name );
        }

        /// <remarks>
        /// Retrieves the value associated with the specified name.
        ///</remarks>
        public object GetValue ( string name )
        {
            // Nulls make no sense
            if ( name == null ) return null;

            // Simply delegate the call
            return key.GetValue ( name );
        }

        /// <remarks>
        /// Retrieves the value associated with the specified name.
        ///</remarks>
        public object GetValue ( string name, object defValue )
        {
            // Nulls make no sense
            if ( name == null ) return null;

            // Simply delegate the call
            return key.GetValue ( name, defValue );
        }

        /// <remarks>
        /// Sets the specified value.
        ///</remarks>
        public void SetValue ( string name, object value )
        {
            // No nulls again!
            if ( name == null ) return;

            // Simply delegate the call
            key.SetValue ( name, value );
        }

        /// <remarks>
        /// Removes the specified value from this key.
        ///</remarks>
        public void DeleteValue ( string name, bool throwOnMissingValue = true )
        {
            // Nulls make no sense
            if ( name == null ) return;

            // Simply delegate the call
            key.DeleteValue ( name, throwOnMissingValue );
        }

        /// <remarks>
        /// Deletes the specified subkey.
        ///</remarks>
        public void DeleteSubKey ( string subKey )
        {
            // Nulls make no sense
            if ( subKey == null ) return;

            // Simply delegate the call
            key.DeleteSubKey ( subKey );
        }

        /// <remarks>
        /// Recursively deletes the specified subkey and any child subkeys.
        ///</remarks>
        public void DeleteSubKeyTree ( string subKey )
        {
            // Nulls make no sense
            if ( subKey == null ) return;

            // Simply delegate the call
            key.DeleteSubKeyTree ( subKey );
        }

        /// <remarks>
        /// Closes the key, flushing it to disk if necessary.
        ///</remarks>
        public void Close ()
        {
            // Simply delegate the call
            key.Close ();
        }

        /// <remarks>
        /// Retrieves a subkey.
        ///</remarks>
        public RegistryKeyEx OpenSubKey ( string subKey, bool writable = false )
        {
            // Nulls make no sense
            if ( subKey == null ) return null;

            // We need to build the full registry name here
            return Reg64Utils.OpenRegKey ( this.Name, subKey, writable );
        }

        /// <remarks>
        /// Creates a new subkey or opens an existing subkey for write access.
        ///</remarks>
        public RegistryKeyEx CreateSubKey ( string subKey, RegistryKeyPermissionCheck permissionCheck )
        {
            // An empty or null subkey returns null instead of throwing. The child is named
            // "parent\\subKey", for example "Software\\App" plus "Opts" gives
            // "Software\\App\\Opts".
            if ( string.IsNullOrEmpty ( subKey ) ) return null;
            return new RegistryKeyEx ( key.CreateSubKey ( subKey, permissionCheck ), Name + '\\' + subKey );
        }

        /// <remarks>
        /// Creates a new subkey or opens an existing subkey for write access.
        /// </remarks>
        public RegistryKeyEx CreateSubKey ( string subKey, RegistryKeyPermissionCheck permissionCheck, RegistrySecurity registrySecurity )
        {
            if ( string.IsNullOrEmpty ( subKey ) ) return null;
            return new RegistryKeyEx ( key.CreateSubKey ( subKey, permissionCheck, registrySecurity ), Name + '\\' + subKey );
        }

        /// <remarks>
        /// Creates a new subkey, or opens an existing subkey for writing.
        /// </remarks>
        public RegistryKeyEx CreateSubKey ( string subKey )
        {
            if ( string.IsNullOrEmpty ( subKey ) ) return null;
            return new RegistryKeyEx ( key.CreateSubKey ( subKey ), Name + '\\' + subKey );
        }

        //////////////////////////////////////////////////////////////////////////////

        public override string ToString ()
        {
            // Name is an auto-property, so this cannot throw. An empty string is returned only if
            // Name was never set.
            try { return this.Name; }
            catch { }
            return string.Empty;
        }

        //////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The actual registry key object.
        /// </summary>
        RegistryKey key;

        //////////////////////////////////////////////////////////////////////////////
    }
}
