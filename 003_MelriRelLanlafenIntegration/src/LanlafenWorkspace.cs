namespace MelriRel.LanlafenIntegration
{
    /// <summary>
    /// A company of a Lanlafen server, as __Sys__ lists it: its id, its name and the name of its
    /// database.
    /// </summary>
    public class LanlafenWorkspace
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Database { get; set; }
    }
}
