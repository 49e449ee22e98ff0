/// <summary>
/// Destination point as an IATA code plus its geo object type.
/// </summary>
public class destination
{
    public string iata;
    public string geoObjectType;
}
