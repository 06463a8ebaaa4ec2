/*
 * Pop-up listing several drivers that have updates. The page reports a button index plus the
 * driver's position in the list as text; install and dismiss act on that driver. Dismissing a
 * driver or calling HideDriver shortens the list, and the pop-up closes once the list is empty.
 * The list is the same object that was passed in, so removals also change the caller's list.
 */
using System;
using System.Collections.Generic;
using TordaVel.Scanner;
using TordaVel.Utils;
using Newtonsoft.Json;

namespace TordaVel.Toasters
{
    class UpdatesAvailable : BaseToaster
    {
        private enum Buttons
        {
            InstallNow = 0,
            NotNow = 1,
            Dismiss = 2,
        }

        public event Action<Driver> InstallNowClicked;
        public event Action<Driver> DismissClicked;

        private Action<BaseToaster> _onShow;
        private Action _onHide;
        private readonly List<Driver> _currList;

        public class ModelData
        {
            public string DeviceName;
            public string DeviceImage;
        }

        public UpdatesAvailable(List<Driver> drivers, Action<BaseToaster> onShow, Action onHide) : base(Toasters.UpdatesAvailable, 350, 250)
        {
            JsonData = JsonConvert.SerializeObject(drivers);
            ObjectName = "UpdatesAvailableModel";
            _currList = drivers;
            _onShow = onShow;
            _onHide = onHide;
            _onShow(this);
        }

        protected override void ButtonClicked(int button, string jsonData)
        {
            try
            {
                // jsonData carries the list position, so "2" selects the third driver; non-numeric
                // text or an out-of-range position throws and is logged. Parsing happens before
                // the switch, so Not now also needs a valid position.
                int i = Convert.ToInt16(jsonData);
                Driver driver = _currList[i];
                var buttonClicked = (Buttons) button;
                switch (buttonClicked)
                {
                    case Buttons.InstallNow:
                        InstallNowClicked?.Invoke(driver);
                        break;
                    case Buttons.NotNow:
                        Hide();
                        _onHide();
                        break;
                    case Buttons.Dismiss:
                        DismissClicked?.Invoke(driver);
                        // Later drivers move down one place, so positions the page sends
                        // afterwards must match the shortened list.
                        _currList.RemoveAt(i);
                        HideToasterIfNoMoreUpdatesAvailable();
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "Toasters.UpdatesAvailable.ButtonClicked");
            }
        }

        private void HideToasterIfNoMoreUpdatesAvailable()
        {
            if (_currList.Count == 0)
            {
                Hide();
                _onHide();
            }
        }

        public void HideDriver(Driver driver)
        {
            // List.Remove matches by Equals; if the driver is not in the list, nothing is removed.
            InvokeJsMethod("hideDriver",JsonConvert.SerializeObject(driver));
            _currList.Remove(driver);
            HideToasterIfNoMoreUpdatesAvailable();
        }
    }
}
