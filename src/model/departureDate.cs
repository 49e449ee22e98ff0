/// <summary>
/// Departure day as separate year, month and day ints.
/// </summary>
public class departureDate
{
    public int year;
    public int month;
    public int day;
}
