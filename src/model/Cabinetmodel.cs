using System.Collections.Generic;

/// <summary>
/// Flight search request: legs to fly, passenger counts and search filters.
/// </summary>
public class Cabinetmodel
{
    public List<segmentList> segmentList;
    public List<requestPassengerTypeList> requestPassengerTypeList;
    public searchOptions searchOptions;
}
