/// <summary>
/// Airline given by both ICAO and IATA codes, marked for inclusion.
/// </summary>
public class includedAirlineList
{
    public string icao;
    public string iata;
}
