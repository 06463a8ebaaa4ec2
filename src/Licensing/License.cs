using System;

namespace TordaVel.Licensing
{
    public enum LicenseStatus
    {
        NotActivated = 0,
        Valid,
        Invalid,
        Expired
    }

    /// <summary>
    /// What the register popup reads of the licence.
    /// </summary>
    public interface ILicense
    {
        LicenseStatus Status { get; }
    }

    // SKELETON: the licence issue writes this class for real.
    public class License : ILicense
    {
        private static License _this;

        public event Action<bool> ValidateComplete;

        public LicenseStatus Status { get; private set; }
        public string Value { get; private set; }
        public DateTime ExpirationDate { get; private set; }
        public string Type { get; private set; }

        public static License GetInstance()
        {
            return _this ?? (_this = new License());
        }

        public void Validate(string key, bool isUserAction, Action<bool> callback)
        {
        }
    }
}
