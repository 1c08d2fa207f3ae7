namespace VideoOptimiser.Models;

public enum VideoStatus
{
    Pending,
    Processing,
    Done,
    Error
}
