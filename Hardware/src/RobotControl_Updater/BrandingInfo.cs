namespace RobotControl_Updater
{
    /// <summary>
    /// Branding of the updater, chosen on the command line (BELBEFEN by default).
    /// </summary>
    class BrandingInfo
    {
        public static BrandingInfo Instance { get; } = new BrandingInfo();

        public Brand Brand { get; private set; } = Brand.BELBEFEN;

        public void SetBranding(Brand brand)
        {
            Brand = brand;
        }
    }
}
