namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// An error message with the number of logons that failed with it.
    /// </summary>
    public class ErrorsToCount
    {
        public int Count { get; set; }

        public string ErrorMessage { get; set; }

        public int? DisplayErrorCode { get; set; }
    }
}
