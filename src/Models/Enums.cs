/*
 * Two plain enumerations; TileUnit lists time units from years to seconds.
 */
namespace Until.Models;

public enum Category { Other, Birthday, Anniversary, Holiday, Travel, Work, School, Personal, Sport }

public enum TileUnit { Years, Months, Weeks, Days, Hours, Minutes, Seconds }
