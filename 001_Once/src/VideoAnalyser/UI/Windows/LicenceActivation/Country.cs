/*
 * A plain data holder for a country's name, ISO code and phone dial code.
 */
namespace Once.VideoAnalyser.UI.Windows.LicenceActivation
{
    public class Country
    {
        public string Name { get; set; }
        public string IsoCode { get; set; }
        public string PhoneDialCode { get; set; }
    }
}
