// Stands in for the enums of WingInterfaceLibrary.Enum (the vCloud V2 interface library, not served by any registry).
namespace WingInterfaceLibrary.Enum
{
    public enum AgeUnitsEnum
    {
        Year,
        YearMonth,
        Month,
        MonthWeekDay,
        Week
    }

    public enum AnimalSpeciesEnum
    {
    }

    public enum GestationalAgeOriginEnum
    {
        None,
        Manual,
        TVLMP,
        FirstCycleTVLMP,
        AID
    }
}
