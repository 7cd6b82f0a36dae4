using System.Globalization;

namespace WarrantyObjectChecker
{
    public class LangCountry
    {
        /// <summary>
        /// The two-letter country of the current user's regional format.
        /// </summary>
        public string GetCountryCodeForCurrentUser()
        {
            // Throws when the current culture is neutral or invariant, having no region.
            return new RegionInfo(CultureInfo.CurrentCulture.Name).TwoLetterISORegionName;
        }
    }
}
