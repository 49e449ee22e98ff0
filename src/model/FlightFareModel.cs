/// <summary>
/// Carries one fare id, the only input this request needs.
/// </summary>
public class FlightFareModel
{
    public string fareId { get; set; }
}
