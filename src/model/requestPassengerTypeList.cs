/// <summary>
/// How many passengers of one passenger type code the search covers.
/// </summary>
public class requestPassengerTypeList
{
    public string passengerTypeCode;
    public int count;
}
