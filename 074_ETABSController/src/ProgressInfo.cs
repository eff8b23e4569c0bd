namespace ETABS.Controller
{
    /// <summary>One progress step of a job: percent, message and status ("Processing", "Completed", "Failed").</summary>
    public class ProgressInfo
    {
        public ProgressInfo(int percentage, string message, string status)
        {
            Percentage = percentage;
            Message = message;
            Status = status;
        }

        public int Percentage { get; private set; }
        public string Message { get; private set; }
        public string Status { get; private set; }
    }
}
