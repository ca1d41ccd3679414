namespace DordaBex.Models.Intamedia
{
    public partial class IntamediaCity
    {
        /// <summary>
        /// Code and Name are never checked, so either may be null or empty.
        /// </summary>
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
