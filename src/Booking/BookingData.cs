/// <summary>
/// Wraps the booking locator string used to pick out one booking.
/// </summary>
public class BookingData
{
    public string locator { get; set; }
}
