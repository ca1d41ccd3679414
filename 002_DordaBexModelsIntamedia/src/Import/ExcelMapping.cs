using System;
using System.Collections.Generic;

namespace DordaBex.Models.Import
{
    /// <summary>
    /// A company's saved way of reading invoices from an Excel sheet: its options and the column
    /// of each field.
    /// </summary>
    public class ExcelMapping
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<ExcelMappingOption> Options { get; set; }
        public List<ExcelColumnMapping> Mappings { get; set; }

        /// <summary>
        /// The mapping list shows each mapping by its name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    public class ExcelMappingOption
    {
        public string OptionName { get; set; }
        public string OptionValue { get; set; }
    }

    /// <summary>
    /// Column is the sheet's column letter name; a non-empty NoExcelValue is used for every row
    /// instead of any column.
    /// </summary>
    public class ExcelColumnMapping
    {
        public string Column { get; set; }
        public string NoExcelValue { get; set; }
        public ImportFieldType Field { get; set; }
    }
}
