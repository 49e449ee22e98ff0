/// <summary>
/// One leg of the search: endpoints plus departure and arrival dates.
/// </summary>
public class segmentList
{
    public departure departure;
    public destination destination;
    public departureDate departureDate;
    public arrivalDate arrivalDate;
}
