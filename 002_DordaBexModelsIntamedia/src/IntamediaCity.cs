using System.Collections.Generic;

namespace DordaBex.Models.Intamedia
{
    public partial class IntamediaCity
    {
        /// <summary>
        /// Explicit empty constructor; other partial parts may declare further members.
        /// </summary>
        public IntamediaCity()
        {
        }

        /// <summary>
        /// Code and Name are never checked, so either may be null or empty.
        /// </summary>
        public string Code { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The tax organization's city table, built anew on every read like
        /// IntamediaCountry.Countries. Only official codes belong here; none has been entered
        /// yet, so lookups find no city and leave the city name unset.
        /// </summary>
        public static List<IntamediaCity> Cities => new List<IntamediaCity>()
        {
        };
    }
}
