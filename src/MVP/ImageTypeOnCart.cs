namespace TordaVel.MVP
{
    /// <summary>
    /// Which image the registration cart shows; Presenter.OpenRegistrationPage turns it into the
    /// imgType parameter of the cart address.
    /// </summary>
    public enum ImageTypeOnCart
    {
        SystemImage = 0,
        DeviceImage,
        LandingPageSystemImage,
        LandingPageDeviceImage
    }
}
