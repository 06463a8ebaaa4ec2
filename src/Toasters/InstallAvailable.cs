/*
 * Pop-up offering one driver for installation. The driver is serialized as the page model, and
 * button indexes from the page are mapped to install, not-now and dismiss actions. The constructor
 * reports itself through onShow, so the owner can close any other pop-up before this one appears.
 */
using System;
using TordaVel.Scanner;
using TordaVel.Utils;
using Newtonsoft.Json;

namespace TordaVel.Toasters
{
    class InstallAvailable : BaseToaster
    {
        /// <summary>
        /// These values must match the integers the page sends; an index with no matching case does
        /// nothing.
        /// </summary>
        private enum Buttons
        {
            InstallNow = 0,
            NotNow = 1,
            Dismiss = 2,
        }

        public event Action<Driver> InstallNowClicked;
        public event Action<Driver> DismissClicked;

        private readonly Driver _currDriver;
        private Action<BaseToaster> _onShow;
        private Action _onHide;

        public InstallAvailable(Driver driver, Action<BaseToaster> onShow, Action onHide) : base(Toasters.InstallAvailable, 300, 250)
        {
            JsonData = JsonConvert.SerializeObject(driver);
            ObjectName = "InstallAvailableModel";
            _currDriver = driver;
            _onShow = onShow;
            _onHide = onHide;
            _onShow(this);
        }

        protected override void ButtonClicked(int button, string jsonData)
        {
            try
            {
                var buttonClicked = (Buttons) button;
                switch (buttonClicked)
                {
                    // Installing leaves the pop-up open; the event handler decides what happens
                    // next.
                    case Buttons.InstallNow:
                        InstallNowClicked?.Invoke(_currDriver);
                        break;
                    case Buttons.NotNow:
                        Hide();
                        _onHide();
                        break;
                    // Subscribers see the dismissal before the pop-up hides and the owner forgets
                    // it through onHide.
                    case Buttons.Dismiss:
                        DismissClicked?.Invoke(_currDriver);
                        Hide();
                        _onHide();
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "Toasters.InstallAvailable.ButtonClicked");
            }
        }
    }
}
