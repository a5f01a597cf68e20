namespace BaseServices
{
    /// <summary>
    /// A data-layer result: the value, or the text of what went wrong (empty when nothing did).
    /// </summary>
    public class LanlafenServiceResult<T>
    {
        public LanlafenServiceResult(T result, string exceptionString = "")
        {
            Result = result;
            ExceptionString = exceptionString;
        }

        public T Result { get; set; }
        public string ExceptionString { get; set; }
    }

    /// <summary>The older name of LanlafenServiceResult.</summary>
    public class TadbirServiceResult<T> : LanlafenServiceResult<T>
    {
        public TadbirServiceResult(T result, string exceptionString = "") : base(result, exceptionString) { }
    }
}
