// Stand-in for RSecurityBackend's RServiceResult<T> (the security library can't be had here):
// only the members the suite calls.
namespace RSecurityBackend.Models.Generic
{
    /// <summary>
    /// A service call's result together with the text of what went wrong, empty on success.
    /// </summary>
    public class RServiceResult<T>
    {
        public RServiceResult(T result, string exceptionString = "")
        {
            Result = result;
            ExceptionString = exceptionString;
        }

        public T Result { get; set; }

        public string ExceptionString { get; set; }
    }
}
