/// <summary>
/// Arrival day as separate year, month and day ints.
/// </summary>
public class arrivalDate
{
    public int year;
    public int month;
    public int day;
}
