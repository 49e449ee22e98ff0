/// <summary>
/// Three flags, each false by default, choosing which booking details are read.
/// </summary>
public class RetrieveOptions
{
    public bool readFlightInfo { get; set; }
    public bool readTicketNumbers { get; set; }
    public bool readStoredAncillaries { get; set; }
}
