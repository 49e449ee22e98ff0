/*
 * Search filters used by Cabinetmodel: cabin classes, stop limits, included airlines, fare cap,
 * baggage need, fare sources and closed user groups.
 */
using System.Collections.Generic;

public class searchOptions
{
    public List<string> cabinClassList;
    public bool nonStopFlightsOnly;
    public bool directFlightsOnly;
    public List<includedAirlineList> includedAirlineList;
    public int maxFares;
    public int maxNumberOfStops;
    public bool needBaggage;
    /// <summary>
    /// These two are auto-properties, unlike the fields above; Newtonsoft's default serializer
    /// handles both alike.
    /// </summary>
    public List<FareSourceList> fareSourceList { get; set; }
    public List<ClosedUserGroupTypeList> closedUserGroupTypeList { get; set; }
    
}
public class FareSourceList
{
    public string id { get; set; }
}
public class ClosedUserGroupTypeList
{
    public string code { get; set; }
    public string name { get; set; }
}
