/*
 * Wraps an API reply: success flag, error message and code, and typed payload.
 */
namespace BravaDex.Common.BO.Objects
{
    public class Result<T> where T:class
    {
        public bool success { get; set; }
        public string error { get; set; }
        public int error_code { get; set; }
        public T result { get; set; }
    }
}
