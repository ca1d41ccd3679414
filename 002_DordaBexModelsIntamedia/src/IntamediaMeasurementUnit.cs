using System.Collections.Generic;

namespace DordaBex.Models.Intamedia
{
    public class IntamediaMeasurementUnit
    {
        /// <summary>
        /// The tax organization's unit code, kept as the string it is written as.
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// The Persian name of the unit.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Built anew on every read, like IntamediaCountry.Countries: read it once into a local
        /// when searching it repeatedly.
        /// </summary>
        public static List<IntamediaMeasurementUnit> Units => new List<IntamediaMeasurementUnit>()
        {
            new IntamediaMeasurementUnit{ Code="164",Name="کیلوگرم"},
            new IntamediaMeasurementUnit{ Code="165",Name="متر"},
            new IntamediaMeasurementUnit{ Code="1613",Name="جعبه"},
            new IntamediaMeasurementUnit{ Code="1624",Name="کارتن"},
            new IntamediaMeasurementUnit{ Code="1627",Name="عدد"}
        };
    }
}
