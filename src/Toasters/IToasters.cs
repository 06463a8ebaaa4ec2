using System;
using System.Collections.Generic;
using TordaVel.Scanner;

namespace TordaVel.Toasters
{
    /// <summary>
    /// The tray pop-ups offered after a scan; ToastersManager implements it.
    /// </summary>
    public interface IToasters
    {
        void ShowBalloon(string deviceUniqueId);
        void ShowInstallAvailable(Driver driver, Action<Driver> installClickedAction);
        void ShowUpdatesAvailable(List<Driver> drivers, Action<Driver> updateClicked);
    }
}
