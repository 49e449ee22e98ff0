/*
 * Names a fare and the itinerary ids under it to validate.
 */
using System.Collections.Generic;

public class FlightValidateModel
{
    public string fareId { get; set; }
    public List<string> itineraryIdList { get; set; }
}
