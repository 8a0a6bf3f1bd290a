namespace IxriVia;

/// <summary>
/// Outcome of an IxdetecKioskMainService call; Message holds the reason of a failure, in Persian.
/// </summary>
public class IxdetecKioskResult
{
    public bool IsSuccess { get; set; }
    public string? Message { get; set; }
}

public class IxdetecKioskResult<T> : IxdetecKioskResult
{
    public T? Data { get; set; }
}
