/// <summary>
/// Airline given by both ICAO and IATA codes, marked for exclusion.
/// </summary>
public class excludedAirlineList
{
    public string icao;
    public string iata;
}
