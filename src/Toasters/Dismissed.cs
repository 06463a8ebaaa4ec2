using System.Collections.Generic;
using TordaVel.Scanner;
using TordaVel.UserSettings;
using Newtonsoft.Json;

namespace TordaVel.Toasters
{
    /// <summary>
    /// The drivers the user dismissed in a toaster, by hardware id, kept as a JSON list in
    /// GeneralSettings.DismissedDrivers so they are not offered again, across runs too.
    /// </summary>
    public class Dismissed
    {
        public static readonly Dismissed Instance = new Dismissed();

        private Dismissed()
        {
        }

        public bool IsDismissed(Driver driver)
        {
            return GetDismissedDrivers().Contains(driver.WindowsHardwareIdentifier);
        }

        public void Dismiss(Driver driver)
        {
            List<string> dismissedDrivers = GetDismissedDrivers();
            if (dismissedDrivers.Contains(driver.WindowsHardwareIdentifier))
            {
                return;
            }
            dismissedDrivers.Add(driver.WindowsHardwareIdentifier);
            GeneralSettings.GetInstance().DismissedDrivers.Value = JsonConvert.SerializeObject(dismissedDrivers);
        }

        /// <summary>
        /// An unset value (null or empty) is an empty list.
        /// </summary>
        private static List<string> GetDismissedDrivers()
        {
            string value = GeneralSettings.GetInstance().DismissedDrivers.Value;
            if (string.IsNullOrEmpty(value))
            {
                return new List<string>();
            }
            return JsonConvert.DeserializeObject<List<string>>(value);
        }
    }
}
