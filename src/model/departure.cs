/// <summary>
/// Departure point as an IATA code plus its geo object type.
/// </summary>
public class departure
{
    public string iata;
    public string geoObjectType;
}
