/// <summary>
/// Pairs the booking to look up with flags choosing what to read back.
/// </summary>
public class RetrieveModel
{
    public BookingData bookingData { get; set; }
    public RetrieveOptions retrieveOptions { get; set; }
}
