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
    }
}
