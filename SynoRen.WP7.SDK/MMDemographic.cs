/*
 * Holds what the app knows of its user and copies each value that is set into a request's URL
 * parameters under a short key.
 */
using System.Collections.Generic;

namespace SynoRen.WP7.SDK
{
    /// <summary>
    /// What the app knows of its user, sent with each ad request; a value left null is not sent.
    /// </summary>
    public class MMDemographic
    {
        public string Age { get; set; }
        public string Gender { get; set; }
        public string Zip { get; set; }
        public string Income { get; set; }
        public string Education { get; set; }
        public string Ethnicity { get; set; }
        public string Marital { get; set; }
        public string Orientation { get; set; }
        public string Politics { get; set; }
        public string Children { get; set; }
        public string Keywords { get; set; }

        internal void GetURLParams(Dictionary<string, string> urlParams)
        {
            // Keys and values are paired by index, so both arrays must keep the same order and
            // length; Keywords goes out as kw. Example: with only Age set to "30", one entry,
            // age=30, is added.
            string[] keys = { "age", "gender", "zip", "income", "education", "ethnicity", "marital", "orientation", "politics", "children", "kw" };
            string[] values = { Age, Gender, Zip, Income, Education, Ethnicity, Marital, Orientation, Politics, Children, Keywords };
            for (int i = 0; i < keys.Length; i++)
            {
                // A set value overwrites an entry already in the map under its key; a null value
                // leaves such an entry alone.
                if (values[i] != null)
                    urlParams[keys[i]] = values[i];
            }
        }
    }
}
